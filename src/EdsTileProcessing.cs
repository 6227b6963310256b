/*
 * Turns a tile's raw EDS data into per-element count, quant and phase map images, then later
 * rescales those images so tiles compare evenly across a tile set. ProcessTile reads a processing
 * token to skip maps already made, clears stale map folders, runs the analysis service and hands
 * each resulting map to ProcessEdsMap. ProcessEdsMap records the map's tile values with the
 * normalization data service, writes the map as a channel tile through the image data service and
 * tags the channel with tile-set metadata. NormalizeAndProcessTile later walks the stored quant
 * and count maps and rewrites each channel tile, either scaled by its normalization factor or
 * restored unscaled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ChemiSemSal.EdsAnalysis.Interface;
using Fei.Applications.Perseus.Base.Types;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using SystemInterface.IO;
using PixelFormat = ChemiSemSal.EdsAnalysis.Interface.PixelFormat;
using Resolution = ChemiSemSal.EdsAnalysis.Interface.Resolution;

namespace Maps.Plugin.ChemiSem.Manager
{
    public class EdsTileProcessing : IEdsTileProcessing
    {
        /// <summary>
        /// Metadata keys set on each element channel definition; the numeric values stored under
        /// them are formatted with the invariant culture.
        /// </summary>
        private const string MaxValueKey = "MaxValue";
        private const string QuantificationTypeKey = "QuantType";
        private const string MaxNormalizationFactorKey = "MaxNormalizationFactor";

        private readonly IEdsStatisticsService edsStatisticsService;
        private readonly IEdsDataStorageService edsDataStorageService;
        private readonly ITileSetNormalizationDataService tileSetNormalizationDataService;
        private readonly IEdsAnalysisService edsAnalysisService;
        private readonly IImageDataService imageDataService;
        private readonly IEdsChannelsManager edsChannelsManager;
        private readonly IMixedLoggingService loggingService;
        private readonly IOpenCVUtils openCV;
        private readonly IPath pathWrap;
        private readonly IFile fileWrap;

        public EdsTileProcessing(
            IEdsDataStorageService edsDataStorageService,
            ITileSetNormalizationDataService tileSetNormalizationDataService,
            IEdsAnalysisService edsAnalysisService,
            IEdsChannelsManager edsChannelsManager,
            IImageDataService imageDataService,
            IOpenCVUtils openCV,
            IEdsStatisticsService edsStatisticsService,
            IPath pathWrap,
            IFile fileWrap,
            IMixedLoggingService loggingService)
        {
            this.edsStatisticsService = edsStatisticsService;
            this.edsDataStorageService = edsDataStorageService;
            this.tileSetNormalizationDataService = tileSetNormalizationDataService;
            this.edsAnalysisService = edsAnalysisService;
            this.edsChannelsManager = edsChannelsManager;
            this.imageDataService = imageDataService;
            this.openCV = openCV;
            this.pathWrap = pathWrap;
            this.fileWrap = fileWrap;
            this.loggingService = loggingService;
        }

        /// <summary>
        /// Raised once at the end of every ProcessTile call that reaches the end, even when no map
        /// had to be created; NormalizeAndProcessTile never raises it.
        /// </summary>
        public event EventHandler TileProcessingFinished;

        /// <summary>
        /// Creates only the maps that are requested and not already recorded in the processing
        /// token, so calling it again for a finished tile skips the analysis and only redoes the
        /// token, the counter and the event.
        /// </summary>
        public void ProcessTile(
            ITileLayer tileLayer,
            ITile tile,
            IEdsParameters edsParameters,
            IEdsAnalysisParameters edsAnalysisParameters,
            bool deleteEdsData)
        {
            // The token reports which map types were already produced for this tile under these
            // analysis parameters.
            edsDataStorageService.CheckEdsProcessingToken(
                tileLayer, 
                tile, 
                edsAnalysisParameters,
                out var containsCountMap,
                out var containsQuantMap,
                out var containsPhaseMap);

            // For example, with ProcessQuantMap true and containsQuantMap true, createQuantMap is
            // false and the existing quant map is kept as it is.
            var createCountMap = edsAnalysisParameters.ProcessCountMap && !containsCountMap;
            var createQuantMap = edsAnalysisParameters.ProcessQuantMap && !containsQuantMap;
            var createPhaseMap = edsAnalysisParameters.ProcessPhaseMap && !containsPhaseMap;

            loggingService.LogTrace(typeof(EdsTileProcessing),
                $"EDS processing {tileLayer.IdentifyTileLayerAndTile(tile)}: CountMap-{createCountMap}, " +
                $"QuantMap-{createQuantMap}, PhaseMap-{createPhaseMap} ");

            // Each flag is true when the map will be rebuilt or is not requested at all; only a
            // map that is requested and already present keeps its normalization data.
            tileSetNormalizationDataService.SetupNormalizationData(
                tileLayer, 
                tile, 
                createCountMap || !edsAnalysisParameters.ProcessCountMap, 
                createQuantMap || !edsAnalysisParameters.ProcessQuantMap, 
                createPhaseMap || !edsAnalysisParameters.ProcessPhaseMap);

            // The same condition as above clears the folder of a map type that is about to be
            // rebuilt or is no longer requested, so old images never mix with the new ones written
            // by ProcessEdsMap.
            if (createCountMap || !edsAnalysisParameters.ProcessCountMap)
            {
                edsDataStorageService.DeleteTileElementMapFolder(tileLayer, tile, EdsMapType.Count);
            }

            if (createQuantMap || !edsAnalysisParameters.ProcessQuantMap)
            {
                edsDataStorageService.DeleteTileElementMapFolder(tileLayer, tile, EdsMapType.Quant);
            }

            if (createPhaseMap || !edsAnalysisParameters.ProcessPhaseMap)
            {
                edsDataStorageService.DeleteTileElementMapFolder(tileLayer, tile, EdsMapType.Phase);
            }

            // The analysis runs only if at least one map type must be created; otherwise the
            // method goes straight to data deletion and the token.
            if (createCountMap || createQuantMap || createPhaseMap)
            {
                // Throwing here leaves the token unwritten, ProcessedTiles unchanged and the event
                // unraised, so the tile still counts as unprocessed.
                if (!edsDataStorageService.CheckEdsData(tileLayer, tile))
                {
                    throw new EdsProcessingException($"EDS data not found for tile: {tileLayer.IdentifyTileLayerAndTile(tile)}");
                }

                // The EDS scan resolution is derived by the parameters from the tile's pixel size,
                // and every image passed to Quantify must match it.
                var scanResolution = edsParameters.GetEdsResolution(tileLayer.TilePixelWidth, tileLayer.TilePixelHeight);
                var edsFolderPath = edsDataStorageService.GetTileEdsDataFolderPath(tileLayer, tile);
                var elementDefinitions = PrepareElementDefinitions(edsAnalysisParameters);
                var segmentationType = edsAnalysisParameters.SegmentationType;

                Image segmentationImage = null;
                // A segmentation image is only built for quant maps that use object-based
                // segmentation. In every other case null is passed to Quantify.
                if (createQuantMap && segmentationType == SegmentationType.ObjectBased)
                {
                    // Image index 0 of the tile is loaded as grayscale and resized to the scan
                    // resolution, so the segmentation image lines up pixel for pixel with the EDS
                    // data.
                    var overviewImagePath = imageDataService.GetTileFilePath(tileLayer.Guid, tile.Row, tile.Column, 0);
                    var imageData = openCV.LoadGrayscaleImageAndResize(overviewImagePath, scanResolution.Width, scanResolution.Height);
                    segmentationImage = new Image(PixelFormat.Bpp16Grayscale, new Resolution(scanResolution.Width, scanResolution.Height), imageData);
                }

                var edsResult = edsAnalysisService.Quantify(
                    edsFolderPath,
                    scanResolution,
                    elementDefinitions,
                    segmentationImage,
                    createCountMap,
                    createQuantMap, 
                    createPhaseMap,
                    edsAnalysisParameters.CountMapBinning,
                    edsAnalysisParameters.QuantMapsType);

                // Must run before the map loop, because each ProcessEdsMap call updates the size
                // estimates this prepares.
                edsStatisticsService.PrepareForEstimations(tileLayer, edsParameters, edsResult.EdsMaps);

                // The whole map list goes along with each map so the size estimate can use the
                // total number of maps.
                foreach (var map in edsResult.EdsMaps)
                {
                    ProcessEdsMap(map, edsParameters, edsAnalysisParameters, tileLayer, tile, edsChannelsManager, edsResult.EdsMaps);
                }

                edsStatisticsService.UpdateRawEdsDataEstimate(tileLayer, tile, edsParameters);
            }

            // Raw data is deleted here even when no map was created in this call.
            if (deleteEdsData)
            {
                edsDataStorageService.DeleteTileEdsData(tileLayer, tile);
            }

            // The token is written only after every map has been stored, so a later call treats
            // these maps as present only if all of them were handled.
            edsDataStorageService.CreateEdsProcessingToken(tileLayer, tile, edsAnalysisParameters);

            // Incremented once per call, including calls that created no map.
            edsParameters.ProcessedTiles++;
            TileProcessingFinished?.Invoke(this, EventArgs.Empty);

            loggingService.LogTrace(typeof(EdsTileProcessing), "EDS processing: Done");
        }

        /// <summary>
        /// Handles quant maps before count maps and only the map types the tile layer's analysis
        /// parameters request; phase maps are never touched here.
        /// </summary>
        public void NormalizeAndProcessTile(
            ITileLayer tileLayer, 
            ITile tile, 
            IEdsParameters edsParameters, 
            ITileSetNormalizationData tileSetNormalizationData, 
            NormalizationAction normalizationAction, 
            CancellationToken cancellationToken)
        {
            var edsAnalysisParameters = edsParameters.EdsAnalysisParameters;
            if (edsAnalysisParameters.ProcessQuantMap)
            {
                NormalizeAndProcessEdsMap(tileLayer, tile,
                    EdsMapType.Quant, edsAnalysisParameters,
                    tileSetNormalizationData, normalizationAction, cancellationToken);
            }

            if (edsAnalysisParameters.ProcessCountMap)
            {
                NormalizeAndProcessEdsMap(tileLayer, tile,
                    EdsMapType.Count, edsAnalysisParameters,
                    tileSetNormalizationData, normalizationAction, cancellationToken);
            }
        }

        /// <summary>
        /// Order matters: the tile's values are stored first, so the tile-set data read further
        /// down already includes this map.
        /// </summary>
        private void ProcessEdsMap(
            IEdsMap edsMap, 
            IEdsParameters edsParameters,
            IEdsAnalysisParameters edsAnalysisParameters,
            ITileLayer tileLayer, 
            ITile tile,
            IEdsChannelsManager channelManager,
            IList<IEdsMap> edsMaps)
        {
            tileSetNormalizationDataService.StoreTileValues(tileLayer, tile, edsMap.AtomicNumber, edsMap.MapType, edsMap.MaxIntensity, edsMap.NormalizationFactor);
            // Resolves the channel before any file is written, so a missing channel throws without
            // leaving a stored image behind.
            var channelIndex = GetChannelIndexForMap(edsAnalysisParameters, edsMap, tileLayer, channelManager);

            edsDataStorageService.GetOrCreateTileElementMapFolderPath(tileLayer, tile, edsMap.MapType);
            var tileElementMapImagePath = edsDataStorageService.GetTileElementMapImagePath(tileLayer, tile, edsMap.AtomicNumber, edsMap.MapType);

            // A fresh GUID file name in the temp folder keeps concurrent writes from colliding.
            string temporaryImagePath = pathWrap.Combine(pathWrap.GetTempPath(), pathWrap.ChangeExtension(Guid.NewGuid().ToString(), "tiff"));
            // The last argument requests 16-bit output when the tile layer stores 16 bits per
            // pixel; the temporary file is what the image data service then receives as the
            // channel tile.
            openCV.ConvertBgrImageToGrayscaleAndResize(tileElementMapImagePath, temporaryImagePath, edsMap.ImageData, edsMap.ImageWidth, edsMap.ImageHeight, tileLayer.TilePixelWidth, tileLayer.TilePixelHeight, tileLayer.PixelFormat.BitsPerPixel == 16);
            // The 0 here matches the index 0 used for the overview image in ProcessTile; the
            // channel index selects the element's channel.
            imageDataService.TileAcquired(temporaryImagePath, tileLayer.Guid, tile.Row, tile.Column, 0, channelIndex);

            var fileName = imageDataService.GetTileFilename(tile.Row, tile.Column, 0, channelIndex);

            edsStatisticsService.WriteAndUpdateMapsSizeEstimates(edsMap, tileLayer, tile, fileName, edsMaps.Count, edsParameters);

            // The metadata holds the tile-set maximum intensity and maximal normalization factor
            // as read after this tile's values were stored, and is rewritten for every tile that
            // produces this map.
            var channelDefinition = channelManager.GetElementChannel(tileLayer, edsAnalysisParameters, (Element)edsMap.AtomicNumber, edsMap.MapType);
            var tileSetNormalizationData = tileSetNormalizationDataService.GetTilSetNormalizationData(tileLayer);
            channelDefinition.SetMetadata(MaxValueKey,
                tileSetNormalizationData.GetTileSetMaxIntensityValue(edsMap.AtomicNumber, edsMap.MapType).ToString(System.Globalization.CultureInfo.InvariantCulture));
            channelDefinition.SetMetadata(MaxNormalizationFactorKey,
                tileSetNormalizationData.GetMaximalTileSetNormalizationFactor(edsMap.AtomicNumber, edsMap.MapType).ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (edsMap.MapType == EdsMapType.Quant)
            {
                // Only quant maps carry the quantification type, as the enum's string name.
                channelDefinition.SetMetadata(QuantificationTypeKey, edsAnalysisParameters.QuantMapsType.ToString());
            }

            // Metadata changes are committed in one call after all keys are set.
            channelDefinition.ApplyChanges();
        }

        /// <summary>
        /// The element map image at imagePath is always the source and is never overwritten here;
        /// only the displayed channel tile is replaced.
        /// </summary>
        private void NormalizeAndProcessEdsMap(
            ITileLayer tileLayer, 
            ITile tile, 
            EdsMapType edsMap,
            IEdsAnalysisParameters edsAnalysisParameters, 
            ITileSetNormalizationData tileSetNormalizationData, 
            NormalizationAction normalizationAction, 
            CancellationToken cancellationToken)
        {
            foreach (var atomicNumber in edsAnalysisParameters.Elements)
            {
                // Cancelling returns quietly without an exception; elements already handled keep
                // their new state and the rest stay as they were.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var isNormalized = tileSetNormalizationData.IsNormalized(tile, atomicNumber, edsMap);
                // Normalize handles only elements not yet normalized, and the other action handles
                // only normalized ones, so repeating either action on the same tile does nothing
                // the second time.
                if (normalizationAction == NormalizationAction.Normalize ? !isNormalized : isNormalized)
                {
                    var channelIndex = GetChannelIndexForElement(edsAnalysisParameters, atomicNumber, edsMap, tileLayer, edsChannelsManager);
                    var imagePath = edsDataStorageService.GetTileElementMapImagePath(tileLayer, tile, atomicNumber, edsMap);
                    var temporaryImagePath = pathWrap.Combine(pathWrap.GetTempPath(), pathWrap.ChangeExtension(Guid.NewGuid().ToString(), "tiff"));

                    if (normalizationAction == NormalizationAction.Normalize)
                    {
                        // For example, a tile factor of 40 against a tile-set maximal factor of 200
                        // gives a multiplier of 0.2, which dims this tile relative to the brightest one.
                        var maxNormalizationFactor = tileSetNormalizationData.GetMaximalTileSetNormalizationFactor(atomicNumber, edsMap);
                        var normalizationFactor = tileSetNormalizationData.GetTileNormalizationFactor(tile, atomicNumber, edsMap);
                        var brightnessMultiplier = normalizationFactor / maxNormalizationFactor;
                        loggingService.LogTrace(typeof(EdsTileProcessing), $"EDS normalization {tileLayer.IdentifyTileLayerAndTile(tile)}: Element - {(Element)atomicNumber}, " +
                                                           $"Map - {edsMap}, Values[{normalizationFactor} / {maxNormalizationFactor} = {brightnessMultiplier}]");

                        // A multiplier within 0.001 of 1 skips rewriting the tile, e.g. 199.9 /
                        // 200 = 0.9995, yet the element is still marked normalized below.
                        if (Math.Abs(1.0 - brightnessMultiplier) > 0.001)
                        {
                            openCV.AdjustBrightnessAndContrastAndResize(
                                imagePath,
                                temporaryImagePath,
                                brightnessMultiplier,
                                0.0,
                                tileLayer.TilePixelWidth,
                                tileLayer.TilePixelHeight,
                                tileLayer.PixelFormat.BitsPerPixel == 16);

                            imageDataService.TileAcquired(
                                temporaryImagePath,
                                tileLayer.Guid,
                                tile.Row,
                                tile.Column,
                                0,
                                channelIndex);
                        }
                    }
                    else
                    {
                        loggingService.LogTrace(typeof(EdsTileProcessing), $"EDS denormalization {tileLayer.IdentifyTileLayerAndTile(tile)}: Element - {(Element)atomicNumber}, Map - {edsMap}");
                        // Undoing normalization rewrites the channel tile straight from the stored
                        // element map image, with no multiplier.
                        openCV.Convert16GrayscaleImageAndResize(imagePath, temporaryImagePath, tileLayer.TilePixelWidth, tileLayer.TilePixelHeight, tileLayer.PixelFormat.BitsPerPixel == 16);
                        imageDataService.TileAcquired(temporaryImagePath, tileLayer.Guid, tile.Row, tile.Column, 0, channelIndex);
                    }

                    // Recorded even when the rewrite was skipped because the multiplier was close
                    // to 1.
                    tileSetNormalizationDataService.SetNormalized(tileLayer, tile, atomicNumber, edsMap, normalizationAction == NormalizationAction.Normalize);
                }
            }
        }

        private int GetChannelIndexForMap(
            IEdsAnalysisParameters edsAnalysisParameters, 
            IEdsMap edsMap, 
            ITileLayer tileLayer,
            IEdsChannelsManager channelManager)
        {
            return GetChannelIndexForElement(edsAnalysisParameters, edsMap.AtomicNumber, edsMap.MapType, tileLayer, channelManager);
        }

        /// <summary>
        /// Throws when the channel manager has no channel for this element and map type; otherwise
        /// the index is the channel's position in the layer's channel definitions.
        /// </summary>
        private int GetChannelIndexForElement(
            IEdsAnalysisParameters edsAnalysisParameters, 
            int atomicNumber, 
            EdsMapType mapType, 
            ITileLayer tileLayer, 
            IEdsChannelsManager channelManager)
        {
            var channel = channelManager.GetElementChannel(tileLayer, edsAnalysisParameters, (Element)atomicNumber, mapType);
            if (channel is null)
            {
                throw new EdsProcessingException($"No channel found for element {(Element)atomicNumber}");
            }

            return tileLayer.ChannelDefinitions.IndexOf(channel);
        }

        /// <summary>
        /// Builds one definition per requested element, in the same order as Elements, each with
        /// the colour white.
        /// </summary>
        private IList<IElementDefinition> PrepareElementDefinitions(IEdsAnalysisParameters edsAnalysisParameters)
        {
            var elementDefinitions = new List<IElementDefinition>();
            foreach (var atomicNumber in edsAnalysisParameters.Elements)
            {
                elementDefinitions.Add(new ElementDefinition(atomicNumber, System.Windows.Media.Colors.White));
            }
            return elementDefinitions;
        }
    }
}
