/*
 * Manages EDS parameters attached to SEM tile layers. The parameters are kept per layer in a data
 * cache, reached either directly by layer or by guid through the layers manager. The class
 * estimates per-tile acquisition time, processing time and disk space, and copies or creates
 * parameters for layers. It also handles two layers-manager events subscribed in the constructor.
 * On a reset it clears processing status, channels and stored EDS data. On a resize it renames,
 * moves or deletes the per-tile EDS data directories to fit the new grid. Both handlers act only
 * on layers whose plugin guid is the SEM plugin guid.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.SEM.API.Services.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using SystemInterface.IO;
using SystemWrapper.IO;

namespace Maps.Plugin.ChemiSem.Manager
{
    public class ChemiSemTileLayerManager : IChemiSemTileLayerManager
    {
        private readonly IMixedLoggingService loggingService;
        private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
        private readonly ILayersManagerService layersManagerService;
        private readonly IEdsAcquisitionService edsAcquisitionManager;
        private readonly IEdsDataStorageService edsDataStorageService;
        private readonly IEdsChannelsManager edsChannelsManager;
        private readonly IDirectory directoryWrap;
        private readonly IPath pathWrap;
        private readonly IEdsSpaceEstimator spaceEstimator;

        public ChemiSemTileLayerManager(ITileLayerDataCache<EdsParameters> tileLayerDataCache,
            ILayersManagerService layersManagerService, 
            IEdsAcquisitionService edsAcquisitionManager,
            IEdsChannelsManager edsChannelsManager,
            IEdsDataStorageService edsDataStorageService,
            IDirectory directoryWrap, IPath pathWrap,
            IMixedLoggingService loggingService, IEdsSpaceEstimator spaceEstimator)
        {
            this.spaceEstimator = spaceEstimator;
            this.loggingService = loggingService;
            this.tileLayerDataCache = tileLayerDataCache;
            this.layersManagerService = layersManagerService;
            this.edsDataStorageService = edsDataStorageService;
            this.edsAcquisitionManager = edsAcquisitionManager;
            this.edsChannelsManager = edsChannelsManager;
            this.directoryWrap = directoryWrap;
            this.pathWrap = pathWrap;

            layersManagerService.TileLayerReset += LayersManagerService_TileLayerReset;
            layersManagerService.TileLayerResized += LayersManagerService_TileLayerResized;
        }


        public bool CanServe(ITileLayer tileLayer)
        {
            // A null layer yields null, which never equals the guid, so the result is false.
            return tileLayer?.PluginGuid == PluginGuidsHolder.SemPluginGuid;
        }


        public bool CanbeAcquired(Guid tileLayerGuid, out string reasonCannotAcquire)
        {
            // Acquisition is refused only when the layer requests EDS and the acquisition service
            // is null or reports EDS unavailable. Layers without parameters, or with EDS off,
            // always pass.
            if (GetEdsParameters(tileLayerGuid)?.PerformEdsAcquisition == true &&
                edsAcquisitionManager?.EdsAvailable != true)
            {
                reasonCannotAcquire = "EDS is not available";
                return false;
            }

            reasonCannotAcquire = null;
            return true;
        }


        public IEdsParameters GetEdsParameters(Guid tileLayerGuid)
        {
            // The as-cast gives null when the guid finds no layer or finds a non-tile layer, and
            // that null is passed on to the cache lookup.
            var tileLayer = layersManagerService.FindLayer(tileLayerGuid) as ITileLayer;
            return tileLayerDataCache.GetParameters(tileLayer);
        }


        public IEdsParameters GetEdsParameters(ITileLayer tileLayer)
        {
            return tileLayerDataCache.GetParameters(tileLayer);
        }


        public double EstimateSingleTileAcquisitionTime(Guid tileLayerGuid)
        {
            var tileLayer = layersManagerService.FindLayer(tileLayerGuid) as ITileLayer;
            return EstimateSingleTileAcquisitionTime(tileLayer);
        }


        public double EstimateSingleTileAcquisitionTime(ITileLayer tileLayer)
        {
            var edsParameters = GetEdsParameters(tileLayer);
            // Layers without EDS parameters, or with EDS acquisition off, add no time.
            if (edsParameters?.PerformEdsAcquisition == true)
            {
                var acqTimeInSeconds = 0.0;
                // When EDS is combined with the BSE acquisition, no separate EDS scan time is
                // counted; only processing time is added.
                if (!edsParameters.CombineWithBseAcquisition)
                {
                    acqTimeInSeconds = edsParameters.CalculateTileAcquisitionTimeInSeconds(tileLayer.TilePixelWidth, tileLayer.TilePixelHeight);
                }

                var processingTimeInSeconds = EstimateSingleTileProcessingTime(tileLayer, edsParameters);

                return acqTimeInSeconds + processingTimeInSeconds;
            }

            return 0.0;
        }


        public double EstimateSingleTileProcessingTime(ITileLayer tileLayer, IEdsParameters edsParameters)
        {
            var analysisParameters = edsParameters.EdsAnalysisParameters;
            // If neither count nor quant maps are processed, there is no processing time.
            if (analysisParameters.ProcessQuantMap || analysisParameters.ProcessCountMap)
            {
                var processingTimeFor500x500Maps = 0.05; // seconds
                var processingTimeFor500x500QuantMaps = 0.05; // seconds

                var scanSize = edsParameters.GetScanResolution(tileLayer.TilePixelWidth, tileLayer.TilePixelHeight);

                // Both times scale with scan width relative to 500 pixels. For example, width 1000
                // gives 2 × 0.05 = 0.1 s each.
                var mapTime = scanSize.Width / 500 * processingTimeFor500x500Maps;
                var quantificationTime = scanSize.Width / 500 * processingTimeFor500x500QuantMaps;

                // The element count is normalised to six. With 12 elements the factor is 2, so the
                // quantification time from the example above becomes 0.2 s.
                var elementsFactor = analysisParameters.Elements.Count / 6.0;
                quantificationTime *= elementsFactor;

                // Continuing the example: both maps give 0.1 + 0.2 × 2.5 = 0.6 s, quant only gives
                // 0.1 + 0.4 = 0.5 s, and count only keeps the unscaled 0.2 s for a total of 0.3 s.
                if (analysisParameters.ProcessCountMap && analysisParameters.ProcessQuantMap)
                {
                    quantificationTime *= 2.5;
                }
                else if (analysisParameters.ProcessQuantMap)
                {
                    quantificationTime *= 2;
                }

                return mapTime + quantificationTime;
            }

            return 0.0;
        }


        public void Copy(ITileLayer originalTileSet, ITileLayer newTileSet)
        {
            var originalAcquisitionParameter = GetEdsParameters(originalTileSet);
            if (originalAcquisitionParameter != null)
            {
                // The target's parameters are created if missing and then overwritten from the
                // source. A source without parameters leaves the target untouched.
                var newAcquisitionParameters = tileLayerDataCache.GetOrCreateParameters(newTileSet);
                newAcquisitionParameters.CopyFrom(originalAcquisitionParameter);
            }
        }


        public void UpdateTileLayerForEds(ITileLayer tileLayer)
        {
            var edsParameters = GetEdsParameters(tileLayer);
            // Parameters are created only when none exist, so existing settings are never replaced
            // here.
            if (edsParameters == null)
            {
                loggingService.LogInfo(typeof(ChemiSemTileLayerManager), $"Creating new EdsParameters for {tileLayer.IdentifyTileLayerAndTile()}.", nameof(UpdateTileLayerForEds));
                tileLayerDataCache.SetParameters(tileLayer, new EdsParameters());
            }
        }


        public void ResetTileLayer(ITileLayer tileLayer)
        { 
            // Reset events for other plugins' layers, or for layers with EDS off, are ignored.
            if (!CanServe(tileLayer))
            {
                return;
            }

            var edsParameters = GetEdsParameters(tileLayer);
            if (edsParameters == null || !edsParameters.PerformEdsAcquisition)
            {
                return;
            }

            loggingService.LogInfo(typeof(ChemiSemTileLayerManager), $"Reset of: {tileLayer.IdentifyTileLayerAndTile()}.", nameof(ResetTileLayer));

            // Reset statuses
            edsParameters.EdsAnalysisParametersProcessed = null;
            edsParameters.ProcessedTiles = 0;
            edsParameters.EdsProcessingCompleted = false;

            // Reset channels
            loggingService.LogInfo(typeof(ChemiSemTileLayerManager), "Reset: Resetting channels.", nameof(ResetTileLayer));
            edsChannelsManager.ResetChannels(tileLayer);

            // Delete EDS data.
            loggingService.LogInfo(typeof(ChemiSemTileLayerManager), "Reset: Deleting EDS data.", nameof(ResetTileLayer));
            edsDataStorageService.DeleteEdsData(tileLayer);
        }

        private void LayersManagerService_TileLayerReset(object sender, TileLayerEventArgs e)
        {
            ResetTileLayer(e.TileLayer);
        }


        private void LayersManagerService_TileLayerResized(object sender, TileLayerResizedEventArgs e)
        {         
            if (!CanServe(e.TileLayer))
            {
                return;
            }

            UpdateIndicesForTileLayer(e);
        }


        private void UpdateIndicesForTileLayer(TileLayerResizedEventArgs e)
        {
            var edsParameters = GetEdsParameters(e.TileLayer);
            if (edsParameters == null || !edsParameters.PerformEdsAcquisition)
            {
                return;
            }

            // if tile layer is not acquired at all, nothing should be done
            if (!e.TileLayer.HasAcquiredTiles)
            {
                return;
            }

            // Compute offset for move or rename
            var xOffset = (int)(e.TileLayer.Columns - e.OldColumns);
            // The offsets are the signed change in grid size. For example, growing from 3 to 5
            // columns gives xOffset 2, and shrinking from 5 to 3 gives -2.
            var yOffset = (int)(e.TileLayer.Rows - e.OldRows);

            // get current eds data directories
            var edsDataPath = edsDataStorageService.GetTileLayerEdsDataFolderPath(e.TileLayer);
            // Each subdirectory of the layer's EDS folder holds one tile's data.
            var currentsEdsDataDirs = directoryWrap.GetDirectories(edsDataPath);

            // Change directory name if needed: Tile_X_Y => Tile_Xmod_Ymod to avoid replacing t he existing one.
            var modDirs = new System.Collections.Generic.List<string>();
            // Growing or shrinking on the left or top shifts every tile's indices. That is why all
            // directories are renamed in a first pass before any is moved to its new name.
            if (e.Left || e.Up)
            {
                foreach (var dir in currentsEdsDataDirs)
                {
                    var modDir = dir + "mod";
                    directoryWrap.Move(dir, modDir);
                    modDirs.Add(modDir);
                }
            }

            foreach (var dir in currentsEdsDataDirs)
            {  
                // Collect current tile indices
                var name = pathWrap.GetFileName(dir);
                // Names carry 1-based indices with the row first. Tile_2_3 becomes tileY 1 and
                // tileX 2 after the subtraction below. Names that don't match are skipped.
                var regex = "Tile_(?<tileY>[\\d]+)_(?<tileX>[\\d]+)";
                var match = Regex.Match(name, regex);
                if (match.Success)
                {
                    var tileX = int.Parse(match.Groups["tileX"].Value) - 1;
                    var tileY = int.Parse(match.Groups["tileY"].Value) - 1;

                    if (e.Left || e.Up)
                    {
                        // Compute new tile indixes: Tiles in row/col beyond are removed, others are moved.
                        int newTileX = e.Left ? tileX + xOffset : tileX;
                        // Only the side that changed shifts its axis. Adding two columns on the
                        // left moves x index 0 to 2; removing one moves it to -1, and that tile is
                        // deleted.
                        int newTileY = e.Up ? tileY + yOffset : tileY;

                        // This rebuilds the renamed path from the first pass, since the original
                        // directory name no longer exists.
                        var tileDirMod = dir + "mod";

                        // remove if needed
                        if (newTileX < 0 || newTileY < 0)
                        {
                            directoryWrap.Delete(tileDirMod, true);
                        }
                        else
                        {
                            // Both indices are non-negative here, so the unsigned casts keep their
                            // values.
                            edsDataStorageService.MoveEdsData(e.TileLayer, tileDirMod,
                                (uint)newTileX, (uint)newTileY);
                        }
                    }
                    else
                    {
                        // A change on the right or bottom keeps indices unchanged. Only tiles at
                        // or beyond the new column or row count are dropped; for example,
                        // shrinking to 3 columns deletes x index 3, that is Tile_y_4.
                        if (tileX >= e.TileLayer.Columns || tileY >= e.TileLayer.Rows)
                        {
                            // Delete EDS data for tiles outside of the new matrix
                            if (directoryWrap.Exists(dir))
                            {
                                directoryWrap.Delete(dir, true);
                            }
                        }
                    }
                }                
            }
        }

        public async Task<IEdsMapsSizes> GetTotalSpaceEstimationForEdsMaps(ITileLayer tileLayer, IEdsParameters edsParameters, bool reprocessingRequired)
        {
            // The estimate is delegated to the space estimator, along with whether reprocessing is
            // required.
            return await spaceEstimator.EstimateSpaceNeededForEdsMaps(tileLayer, edsParameters, reprocessingRequired);
        }

        /// <summary>
        /// The raw-data estimate is computed synchronously and wrapped in an already completed task
        /// to fit the asynchronous signature.
        /// </summary>
        public async Task<long?> GetRawEdsDataSpaceEstimation(ITileLayer tileLayer, IEdsParameters edsParameters)
        {
            // DataSize in Bytes
            return await Task.FromResult((long?)spaceEstimator.EstimateSpaceForRawEdsData(tileLayer, edsParameters));
        }
    }
}
