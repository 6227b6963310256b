/*
 * Hooks EDS acquisition and processing into a host's tile acquisition by supplying tile-set and
 * per-tile pre- and post-acquisition actions. Each pre-action finds the tile layer and its EDS
 * parameters and stores them in fields, and the matching post-action reads those fields, so a pre
 * call must come before its post call. When EDS is combined with BSE, EDS starts before the host's
 * own scan and finishes after it. Otherwise the post-action runs a separate SEM scan with EDS scan
 * settings and then restores the earlier settings. After a full tile set, the code either queues a
 * reprocessing job when normalization must change or finishes tile-layer processing.
 */
using System;
using System.Threading;
using System.Xml.Serialization;
using Fei.Applications.Perseus.Plugin.SEM.Interoperability;
using Fei.Applications.SAL;
using Fei.Common.Quantities;
using Fei.Types;
using Maps.LoggingService;
using Maps.Plugins.Data;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Common.PerseusBase;
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using ChemiSemSal;
using ScanSettings = Fei.Applications.SAL.ScanSettings;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// The current* fields carry state from a pre-action to the later post-actions, so one instance
    /// tracks only one tile layer at a time.
    /// </summary>
    public class EdsAcquisitionActions : IExternalAcquisitionActions
    {
        readonly IEdsStatisticsService edsStatisticsService;
        readonly ISemManager semManager;
        readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
        readonly ILayersManagerService layersManagerService;
        readonly IMixedLoggingService loggingService;
        readonly IEdsAcquisitionService edsAcquisitionService;
        readonly IEdsAcquisitionProcessingService edsAcquisitionProcessingService;
        readonly IProcessingJobDirector processingJobDirector;
        readonly IEdsDataStorageService edsDataStorageService;
        readonly ITileSetNormalizationDataService tileSetNormalizationDataService;

        /// <summary>
        /// Set only by the two pre-actions through GetTileLayerData; the post-actions read it
        /// without looking the layer up again.
        /// </summary>
        ITileLayer currentTileLayer;
        IEdsParameters currentEdsParameters;
        /// <summary>
        /// Replaced on every action call; PrepareEdsTileSetAcquisition and ProcessTile check it
        /// before doing work.
        /// </summary>
        CancellationToken currentCancellationToken;
        /// <summary>
        /// Starts as a default registration, and disposing a default registration does nothing, so
        /// the first Dispose call in a pre-action is harmless.
        /// </summary>
        CancellationTokenRegistration cancellationRegistration;

        public EdsAcquisitionActions(IEdsAcquisitionService edsAcquisitionService,
                                     IEdsAcquisitionProcessingService edsProcessingService,
                                     ISemManager semManager,
                                     IProcessingJobDirector processingJobDirector,
                                     IEdsDataStorageService edsDataStorageService,
                                     ITileSetNormalizationDataService tileSetNormalizationDataService,
                                     ITileLayerDataCache<EdsParameters> tileLayerDataCache,
                                     ILayersManagerService layersManagerService,
                                     IMixedLoggingService loggingService,
                                     IEdsStatisticsService edsStatisticsService)
        {
            this.edsAcquisitionService = edsAcquisitionService;
            this.edsAcquisitionProcessingService = edsProcessingService;
            this.semManager = semManager;
            this.tileLayerDataCache = tileLayerDataCache;
            this.layersManagerService = layersManagerService;
            this.loggingService = loggingService;
            this.edsStatisticsService = edsStatisticsService;

            this.processingJobDirector = processingJobDirector;
            this.edsDataStorageService = edsDataStorageService;
            this.tileSetNormalizationDataService = tileSetNormalizationDataService;
        }

        /// <summary>
        /// A constant plugin guid, the same for every instance.
        /// </summary>
        public Guid Id => PluginGuidsHolder.EdsTileAcqusitionGuid;

        public event EventHandler<double> ProgressChanged;
        public event EventHandler<string> CurrentActivityDescriptionChanged;

        /// <summary>
        /// Returns true only when parameters were found and PerformEdsAcquisition is set; null
        /// parameters give false, and "N/A" is logged.
        /// </summary>
        public bool ForTileSet(Guid tileLayerGuid)
        {
            GetTileLayerData(tileLayerGuid, out ITileLayer tileLayer, out IEdsParameters edsParameters);

            return ShouldPerformEdsAcquisition(edsParameters);
        }

        public void PerformTileSetPreAcquisitionAction(Guid tileLayerGuid, CancellationToken cancellationToken)
        {
            // that is: TileSet is the top level tile layer, so, Layer = Tile Layer.

            currentCancellationToken = cancellationToken;
            // A callback is registered on every tileset call, replacing the earlier one. Cancelling
            // the token stops the EDS acquisition even while a scan is running.
            cancellationRegistration.Dispose();
            cancellationRegistration = cancellationToken.Register(() => { OnCancel(); });

            // The fields are overwritten even when EDS is not set up, so the later post-action
            // sees null or disabled parameters and returns early.
            GetTileLayerData(tileLayerGuid, out currentTileLayer, out currentEdsParameters);

            if (currentEdsParameters == null || !currentEdsParameters.PerformEdsAcquisition)
            {
                loggingService.LogWarning(typeof(EdsAcquisitionActions),
                     $"No EDS setup for tile layer {tileLayerGuid}.\r\n EDS parameters:\r\n{currentEdsParameters?.GetParametersLog() ?? "N/A"}");
                return;
            }

            loggingService.LogTrace(typeof(EdsAcquisitionActions),
                                           "Tile EDS setup params:\r\n" + (currentEdsParameters?.GetParametersLog() ?? "N/A"));

            // Only reached with enabled parameters, so preparation never runs for a layer without
            // EDS.
            PrepareEdsTileSetAcquisition(currentTileLayer, currentEdsParameters);
        }

        public void PerformTileSetPostAcquisitionAction(Guid tileLayerGuid,
                                                        SemAcquisitionResult semAcquisitionResult,
                                                        CancellationToken cancellationToken)
        {
            // that is: TileSet is the top level tile layer, so, Layer = Tile Layer.

            if (currentEdsParameters == null || !currentEdsParameters.PerformEdsAcquisition)
            {
                loggingService.LogWarning(typeof(EdsAcquisitionActions),
                     $"No EDS setup for tile layer {tileLayerGuid}.\r\n EDS parameters:\r\n{currentEdsParameters?.GetParametersLog() ?? "N/A"}");
                return;
            }

            currentCancellationToken = cancellationToken;

            // The && chain short-circuits, so StartReProcessingIfNeeded runs only when the SEM
            // result is AllAcquired and every tile is acquired. When it queues a reprocessing job
            // it returns true, and FinishTileLayerProcessing is skipped.
            if (semAcquisitionResult == SemAcquisitionResult.AllAcquired
                && currentTileLayer.AllTilesAreAcquired
                && !StartReProcessingIfNeeded(currentTileLayer, currentEdsParameters))
            {
                edsAcquisitionProcessingService.FinishTileLayerProcessing(currentTileLayer, currentEdsParameters);
            }
        }

        public void PerformTilePreAcquisitionAction(Guid tileLayerGuid,
            int column,
            int row,
            CancellationToken cancellationToken)
        {
            // that is: Tile is the top level tile layer, so, Layer = Tile Layer.

            currentCancellationToken = cancellationToken;
            // A callback is also registered for each tile, replacing the earlier one, so one token
            // reused across many tiles holds one callback that calls CancelAcquisition.
            cancellationRegistration.Dispose();
            cancellationRegistration = cancellationToken.Register(() => { OnCancel(); });

            GetTileLayerData(tileLayerGuid, out currentTileLayer, out currentEdsParameters);

            if (currentEdsParameters == null || !currentEdsParameters.PerformEdsAcquisition)
            {
                loggingService.LogWarning(typeof(EdsAcquisitionActions),
                    $"No EDS setup for tile layer {tileLayerGuid}.\r\n EDS parameters:\r\n{currentEdsParameters?.GetParametersLog() ?? "N/A"}");
                return;
            }

            loggingService.LogTrace(typeof(EdsAcquisitionActions),
                                           "Tile EDS setup params:\r\n" + (currentEdsParameters?.GetParametersLog() ?? "N/A"));

            try
            {
                // Tiles is indexed by column first, then row.
                var tile = currentTileLayer.Tiles[column, row];
                // In combined mode EDS starts here, before the host's BSE scan, so it collects
                // during that scan. Otherwise nothing starts now, and the post-action runs its own
                // scan.
                if (currentEdsParameters.CombineWithBseAcquisition)
                {
                    StartEdsAcquisition(currentTileLayer, tile, currentEdsParameters);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the scan-settings calls, reaches the caller as
                // an EdsAcquisitionException.
                throw new EdsAcquisitionException(ex);
            }
        }

        public void PerformTilePostAcquisitionAction(Guid tileLayerGuid,
                                                     int column,
                                                     int row,
                                                     SemAcquisitionResult semAcquisitionResult,
                                                     CancellationToken cancellationToken)
        {
            if (currentEdsParameters == null || !currentEdsParameters.PerformEdsAcquisition)
            {
                loggingService.LogWarning(typeof(EdsAcquisitionActions),
                                          $"No EDS setup for tile layer {tileLayerGuid}.\r\n EDS parameters:\r\n{currentEdsParameters?.GetParametersLog() ?? "N/A"}");
                return;
            }

            currentCancellationToken = cancellationToken;

            try
            {
                // Only a fully acquired SEM result leads to EDS finishing and processing. Any
                // other result cancels EDS and leaves the tile unprocessed.
                if (semAcquisitionResult == SemAcquisitionResult.AllAcquired)
                {
                    var tile = currentTileLayer.Tiles[column, row];
                    if (!currentEdsParameters.CombineWithBseAcquisition)
                    {
                        // Not combined, so no EDS acquisition is running yet; this starts one,
                        // scans, and finishes it.
                        ScanAndFinishEdsAcquisition(currentTileLayer, tile, currentEdsParameters);
                    }
                    else
                    {
                        // Combined mode: the acquisition started in the pre-action is only
                        // finished here.
                        FinishEdsAcquisition(currentTileLayer, tile, currentEdsParameters);
                    }

                    // ProcessTile first checks the token, so a cancellation after acquiring throws
                    // before processing, and the catch below wraps that exception.
                    ProcessTile(currentTileLayer, tile, currentEdsParameters);
                }
                else
                {
                    loggingService.LogInfo(typeof(EdsAcquisitionActions),
                        $"EDS cancelled due to BSE acquisition result = {semAcquisitionResult}.");
                    OnCancel();
                }
            }
            catch (Exception ex)
            {
                throw new EdsAcquisitionException(ex);
            }
        }

        /// <summary>
        /// Throws OperationCanceledException if the token is already cancelled, before any
        /// preparation. It then prepares layer processing and statistics estimation; no tile is
        /// passed, so the null argument stands for the whole layer.
        /// </summary>
        void PrepareEdsTileSetAcquisition(ITileLayer tileLayer, IEdsParameters edsParameters)
        {
            currentCancellationToken.ThrowIfCancellationRequested();

            loggingService.LogTrace(typeof(EdsAcquisitionActions), "EDS acqusisition " + tileLayer.IdentifyTileLayerAndTile(null) + ": Preparing EDS acquisition.");
            OnCurrentActivityDescriptionChanged("Preparing EDS acquisiiton...");

            edsAcquisitionProcessingService.PrepareTileLayerProcessing(tileLayer, edsParameters);
            edsStatisticsService.PrepareForEstimations(tileLayer, edsParameters, null);
        }

        /// <summary>
        /// Returns true only when a reprocessing job was queued. The caller uses that to skip
        /// finishing the layer, because the job takes over.
        /// </summary>
        private bool StartReProcessingIfNeeded(ITileLayer tileLayer, IEdsParameters edsParameters)
        {
            DetermineNormalizationRequired(tileLayer, edsParameters, out NormalizationAction normalizationAction);

            if (normalizationAction != NormalizationAction.None)
            {
                loggingService.LogTrace(typeof(EdsAcquisitionActions), "EDS acqusisition " + tileLayer.IdentifyTileLayerAndTile(null) + ": Starting reprocessing.");

                // Only Normalize clears the stored state; Denormalize keeps it.
                if (normalizationAction == NormalizationAction.Normalize)
                {
                    // In order to be able to re-normalize after reprocessing.
                    tileSetNormalizationDataService.ResetNormalizationState(tileLayer);
                }

                // A queued, startable job already holding this layer is removed before the new one
                // is queued. Repeated calls therefore do not pile up matching queued jobs for the
                // same layer.
                var currentReprocessingJob = processingJobDirector.FindJob<IEdsReprocessingJob>(
                                                            job =>
                                                                job.Contains(tileLayer.Guid) &&
                                                                job.JobState == JobState.Queued &&
                                                                job.CanBeStarted);
                if (currentReprocessingJob != null)
                {
                    processingJobDirector.DequeueJob(currentReprocessingJob);
                }

                processingJobDirector.QueueJob(new EdsReprocessingJob(tileLayer));
                return true;
            }

            return false;
        }

        /// <summary>
        /// The analysis setting takes precedence. With NormalizeMaps off, the tiles are scanned,
        /// and the first acquired tile recorded as normalized ends the scan with Denormalize.
        /// Example: three acquired tiles, only the second normalized, gives Denormalize after two
        /// checks. With no such tile the result is None.
        /// </summary>
        private void DetermineNormalizationRequired(ITileLayer tileLayer, IEdsParameters edsParameters, out NormalizationAction normalizationAction)
        {
            if (edsParameters.GetAcquisitionEdsAnalysisParameters().NormalizeMaps)
            {
                normalizationAction = NormalizationAction.Normalize;
                return;
            }

            // else, check the statistics
            var tileSetNormalizationData = tileSetNormalizationDataService.GetTilSetNormalizationData(tileLayer);

            foreach (ITile tile in tileLayer.Tiles)
            {
                if (tile.Acquired && tileSetNormalizationData.IsNormalized(tile))
                {
                    normalizationAction = NormalizationAction.Denormalize;
                    return;
                }
            }

            normalizationAction = NormalizationAction.None;
        }

        /// <summary>
        /// Runs from the token callback and from a failed SEM result; it only asks the EDS service
        /// to cancel and does not throw.
        /// </summary>
        private void OnCancel() => edsAcquisitionService.CancelAcquisition();

        /// <summary>
        /// Works on a clone of the current electron scan settings and overrides resolution and
        /// dwell. It applies the clone to the microscope, then starts EDS, so EDS starts with the
        /// EDS settings already in place. Nothing here restores the earlier settings;
        /// ScanAndFinishEdsAcquisition does that for the separate-scan path. The settings are
        /// returned so the caller can scan with identical values.
        /// </summary>
        private ScanSettings StartEdsAcquisition(ITileLayer tileLayer, ITile tile, IEdsParameters edsParameters)
        {
            loggingService.LogTrace(typeof(EdsAcquisitionActions), "EDS acqusisition " + tileLayer.IdentifyTileLayerAndTile(tile) + ": Starting EDS acquisition.");

            ScanSettings edsScanSettings = (ScanSettings)semManager.Imaging.GetCurrentScanSettings(BeamType.Electron).Clone();

            // Resolution comes from the parameters given the layer's tile size in pixels,
            // converted to the SAL type.
            edsScanSettings.ScanResolution = edsParameters.GetScanResolution(tileLayer.TilePixelWidth, tileLayer.TilePixelHeight).ToSal();
            // The dwell is built in seconds; for example, 0.00002 gives a 20 microsecond dwell per
            // pixel.
            edsScanSettings.DwellTime = new Dwell(edsParameters.DwellTimeInSeconds, TimeUnit.Seconds);

            semManager.Imaging.SetCurrentScanSettings(BeamType.Electron, edsScanSettings);

            edsAcquisitionService.StartEdsAcquisition(tileLayer, tile);

            return edsScanSettings;
        }

        private void ScanAndFinishEdsAcquisition(ITileLayer tileLayer, ITile tile, IEdsParameters edsParameters)
        {
            OnCurrentActivityDescriptionChanged("Acquiring EDS data...");
            loggingService.LogTrace(typeof(EdsAcquisitionActions), "EDS acqusisition " + tileLayer.IdentifyTileLayerAndTile(tile) + ": ScanAndFinishEdsAcquisition for tile.");

            // Captured before StartEdsAcquisition applies EDS settings, so the finally block can
            // put back what the host had configured.
            var originalSettings = semManager.Imaging.GetCurrentScanSettings(BeamType.Electron).Clone() as ScanSettings;

            try
            {
                var edsScanSettings = StartEdsAcquisition(currentTileLayer, tile, currentEdsParameters);
                loggingService.LogTrace(typeof(EdsAcquisitionActions), "EDS acqusisition: SEM scan start.");
                // The grab uses the same resolution and dwell that were just applied, repeated
                // NumberOfFrames times. EDS collects during this scan, and FinishEdsAcquisition
                // runs only after it returns.
                semManager.Imaging.GrabImage(BeamType.Electron, edsScanSettings.ScanResolution, (Dwell)edsScanSettings.DwellTime, edsParameters.NumberOfFrames);
                loggingService.LogTrace(typeof(EdsAcquisitionActions), "EDS acqusisition: SEM scan done.");

                FinishEdsAcquisition(tileLayer, tile, edsParameters);
            }
            finally
            {
                // Runs on success, failure or cancellation, so later BSE tiles do not inherit the
                // EDS resolution and dwell.
                semManager.Imaging.SetCurrentScanSettings(BeamType.Electron, originalSettings);
            }
        }

        private void FinishEdsAcquisition(ITileLayer tileLayer, ITile tile, IEdsParameters edsParameters)
        {
            loggingService.LogTrace(typeof(EdsAcquisitionActions), "EDS acqusisition " + tileLayer.IdentifyTileLayerAndTile(tile) + ": Finishing EDS acquisition.");
            // Only ends the EDS acquisition for this tile; processing is a separate later step in
            // ProcessTile.
            edsAcquisitionService.FinishEdsAcquisition(tileLayer, tile);
        }

        private void ProcessTile(ITileLayer tileLayer, ITile tile, IEdsParameters edsParameters)
        {
            // Cancellation is checked only at this point, before processing starts, not during it.
            currentCancellationToken.ThrowIfCancellationRequested();

            loggingService.LogTrace(typeof(EdsAcquisitionActions), "EDS acqusisition " + tileLayer.IdentifyTileLayerAndTile(tile) + ": Processing EDS data.");
            OnCurrentActivityDescriptionChanged("Processing EDS data...");

            // Processing runs synchronously in the post-action, so its duration adds to each
            // tile's acquisition time.
            edsAcquisitionProcessingService.ProcessTile(tileLayer, tile, edsParameters);
        }

        private void OnCurrentActivityDescriptionChanged(string activityDescription)
        {
            // Each activity change is also logged at info level, whether or not anyone subscribes
            // to the event.
            loggingService.LogInfo(typeof(EdsAcquisitionActions), activityDescription);
            CurrentActivityDescriptionChanged?.Invoke(this, activityDescription);
        }

        private void OnProgressChanged(double progress)
        {
            // No subscribers means no call, because of the null-conditional invoke.
            ProgressChanged?.Invoke(this, progress);
        }

        private void GetTileLayerData(Guid tileLayerGuid,
                                      out ITileLayer tileLayerResult,
                                      out IEdsParameters edsParametersResult)
        {
            // The result of the `as` cast is null when the guid does not resolve to a tile layer,
            // and the cache is still asked with that null.
            tileLayerResult = layersManagerService.FindLayer(tileLayerGuid) as ITileLayer;
            edsParametersResult = tileLayerDataCache.GetParameters(tileLayerResult);
        }

        private bool ShouldPerformEdsAcquisition(IEdsParameters edsParameters)
        {
            loggingService.LogTrace(typeof(EdsAcquisitionActions),
                                    "Checking if EDS acquisition should be performed: "
                                    + (edsParameters?.PerformEdsAcquisition.ToString() ?? "N/A"));

            // Comparing with true turns a null parameter set into false rather than an exception.
            return edsParameters?.PerformEdsAcquisition == true;
        }
    }
}
