/*
 * Builds the ChemiSem EDS plug-in on the host's services and hooks it into the SEM plug-in and the
 * job director. The constructor creates each service after the services it takes as arguments. The
 * storage service, channels manager, normalization data service and statistics service are each
 * created once and shared by every consumer. A flag picks either online or simulated acquisition
 * and analysis services. The plug-in then registers its injectables with the SEM plug-in and its
 * reprocessing engine and manager with the job director. Dispose releases only the chosen
 * acquisition and analysis services.
 */
using System;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.ChemiSem.Manager.SemAPI_injectables;
using Maps.Plugin.ChemiSem.Manager.Templates;
using Maps.Plugin.ChemiSem.Manager.Utils;
using Maps.Plugin.SEM.API;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using SystemWrapper.IO;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// The class the host creates: builds the plug-in's services on the host's services, registers
    /// its injectables with the SEM plug-in and its job engine and manager with the job director.
    /// </summary>
    public sealed class ChemiSemManagerPlugin : IDisposable
    {
        /// <summary>
        /// Highest count rate of the detector in counts per second, for the raw data estimates.
        /// </summary>
        public const long DetectorThroughput = 100000;

        /// <summary>
        /// These hold whichever online or simulated pair the constructor picked; outside the
        /// constructor they are read only by Dispose.
        /// </summary>
        private readonly IEdsAcquisitionService edsAcquisitionService;
        private readonly IEdsAnalysisService edsAnalysisService;

        public ChemiSemManagerPlugin(
            IMixedLoggingService loggingService,
            IApplicationService applicationService,
            ILayersManagerService layersManagerService,
            IConfigurationProvider configurationProvider,
            IImageDataService imageDataService,
            ISelectionService selectionService,
            ITileSetTemplatesService tileSetTemplatesService,
            ITileLayerDataCache<EdsParameters> tileLayerDataCache,
            IProcessingJobDirector jobDirector,
            ISemPluginApi semPlugin,
            bool microscopeConnected,
            bool diagnosticLogging)
        {
            // Logging is set up before any service is built, with the diagnostic flag passed
            // through unchanged.
            ChemiSemSalLogger.InitializeLogging(loggingService, diagnosticLogging);

            // One set of path, directory and file wrappers is shared by storage, normalization
            // data, tile processing and the tile layer manager.
            var pathWrap = new PathWrap();
            var directoryWrap = new DirectoryWrap();
            var fileWrap = new FileWrap();

            // Order matters because constructor arguments must already exist. For example, the
            // statistics service needs the storage service, and the space estimator in turn needs
            // the statistics service.
            var edsDataStorageService = new EdsDataStorageService(configurationProvider, pathWrap, directoryWrap, fileWrap, loggingService, layersManagerService);
            ColorProvider = new ElementColorProvider();
            ChannelsManager = new EdsChannelsManager(ColorProvider, layersManagerService, loggingService);
            var normalizationDataService = new TileSetNormalizationDataService(edsDataStorageService, fileWrap, pathWrap, ChannelsManager);
            StatisticsService = new EdsStatisticsService(edsDataStorageService, tileLayerDataCache);
            // The space estimator gets the statistics service, a new pyramid estimator and the
            // detector throughput of 100000 counts per second.
            var spaceEstimator = new EdsSpaceEstimator(StatisticsService, new EdsPyramidEstimator(), DetectorThroughput);

            // The example host passes true here only when it is given "--online". Both branches
            // hand the same storage, logging and statistics objects to the acquisition service.
            if (microscopeConnected)
            {
                edsAcquisitionService = new OnlineEdsAcquisitionService(edsDataStorageService, loggingService, StatisticsService);
                edsAnalysisService = new OnlineEdsAnalysisService(loggingService);
            }
            else
            {
                edsAcquisitionService = new SimulatedEdsAcquisitionService(edsDataStorageService, loggingService, StatisticsService);
                edsAnalysisService = new SimulatedEdsAnalysisService(loggingService);
            }

            // This single tile-processing object is shared by the acquisition path (through
            // processingService) and by the reprocessing job engine, so both produce maps the same
            // way.
            var edsTileProcessing = new EdsTileProcessing(edsDataStorageService, normalizationDataService, edsAnalysisService, ChannelsManager,
                imageDataService, new OpenCVUtils(), StatisticsService, pathWrap, fileWrap, loggingService);
            var processingService = new SimpleAcquisitionEdsProcessingService(edsTileProcessing, ChannelsManager, normalizationDataService, loggingService);

            TileLayerManager = new ChemiSemTileLayerManager(tileLayerDataCache, layersManagerService, edsAcquisitionService, ChannelsManager,
                edsDataStorageService, directoryWrap, pathWrap, loggingService, spaceEstimator);
            // The plug-in's limits wrap the SEM plug-in's own tile layer limits rather than
            // defining separate ones.
            TileLayerLimits = new ChemiSemTileLayerLimits(semPlugin.TileLayerLimits);
            ConcentrationService = new ElementConcentrationService(normalizationDataService, ChannelsManager, loggingService);
            ProjectSettingsHolder = new ChemiSemProjectSettingsHolder(applicationService, configurationProvider);

            // Registering these gives the SEM plug-in its EDS hooks for acquisition, copying, time
            // and disk-space estimation, validation, acquisition info and templates. The
            // acquisition actions also receive the SEM manager and the job director.
            semPlugin.Register(new EdsAcquisitionActions(edsAcquisitionService, processingService, semPlugin.SemManager, jobDirector,
                edsDataStorageService, normalizationDataService, tileLayerDataCache, layersManagerService, loggingService, StatisticsService));
            semPlugin.Register(new ChemiSemTileLayerCopyHandler(TileLayerManager));
            semPlugin.Register(new ChemiSemTileTimeEstimation(TileLayerManager, tileLayerDataCache, selectionService));
            semPlugin.Register(new ChemiSemTileLayerValidation(TileLayerManager));
            semPlugin.Register(new ChemiSemAcquisitionInfo(tileLayerDataCache));
            semPlugin.Register(new ChemiSemDiscSpaceEstimation(spaceEstimator, tileLayerDataCache, jobDirector, layersManagerService));
            semPlugin.Register(new ChemiSemExternalTemplateManager(loggingService, tileSetTemplatesService, tileLayerDataCache));

            // The reprocessing engine uses the same tile processing, storage, normalization,
            // channels and statistics objects as acquisition, so reprocessed results land in the
            // same stored data.
            jobDirector.RegisterEngine(new EdsReprocessingJobEngine(edsTileProcessing, edsDataStorageService, normalizationDataService,
                ChannelsManager, ColorProvider, tileLayerDataCache, layersManagerService, loggingService, StatisticsService));
            jobDirector.RegisterJobManager(new EdsReprocessingJobManager(configurationProvider, layersManagerService));
        }

        public ChemiSemTileLayerManager TileLayerManager { get; }

        public IChemiSemTileLayerLimits TileLayerLimits { get; }

        public IEdsChannelsManager ChannelsManager { get; }

        public IElementColorProvider ColorProvider { get; }

        public IElementConcentrationService ConcentrationService { get; }

        public IEdsStatisticsService StatisticsService { get; }

        public ChemiSemProjectSettingsHolder ProjectSettingsHolder { get; }

        public void Dispose()
        {
            edsAcquisitionService.Dispose();
            edsAnalysisService.Dispose();
        }
    }
}
