/*
 * Processes EDS data for tiles during acquisition, synchronously and one tile at a time, with the
 * acquisition analysis parameters. PrepareTileLayerProcessing sets up the layer's channels before
 * tiles are processed, and FinishTileLayerProcessing records the parameters used and marks
 * processing complete. ProcessTile passes a one-element array to ProcessTiles, and StopProcessing
 * does nothing because no background work is started.
 */
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager
{
	public class SimpleAcquisitionEdsProcessingService : IEdsAcquisitionProcessingService
	{
		private readonly IEdsTileProcessing edsTileProcessing;
		private readonly IMixedLoggingService loggingService;
		private readonly IEdsChannelsManager edsChannelsManager;
		private readonly ITileSetNormalizationDataService tileSetNormalizationDataService;

		public SimpleAcquisitionEdsProcessingService(
			IEdsTileProcessing edsTileProcessing,
			IEdsChannelsManager edsChannelsManager, 
			ITileSetNormalizationDataService tileSetNormalizationDataService,
			IMixedLoggingService loggingService)
		{
			this.edsTileProcessing = edsTileProcessing;
			this.edsChannelsManager = edsChannelsManager;
			this.tileSetNormalizationDataService = tileSetNormalizationDataService;
			this.loggingService = loggingService;
		}

		public void ProcessTile(
			ITileLayer tileLayer,
			ITile tile,
			IEdsParameters edsParameters)
		{
			this.ProcessTiles(tileLayer, new[] { tile }, edsParameters);
		}

		public void ProcessTiles(ITileLayer tileLayer, ITile[] tiles, IEdsParameters edsParameters)
		{
			foreach (var tile in tiles)
			{
				// The parameters are fetched again for each tile, so each tile uses the values
				// current at that moment.
				var edsAnalysisParameters = edsParameters.GetAcquisitionEdsAnalysisParameters();
				// The last argument is the negation of StoreEdsData, whereas the reprocessing
				// engine always passes false.
				this.edsTileProcessing.ProcessTile(tileLayer, tile, edsParameters, edsAnalysisParameters, !edsAnalysisParameters.StoreEdsData);
			}
		}

		public void StopProcessing(ITileLayer tileLayer)
		{
			// nothing to do
		}

		public void PrepareTileLayerProcessing(ITileLayer tileLayer, IEdsParameters edsParameters)
		{
			var edsAnalysisParameters = edsParameters.GetAcquisitionEdsAnalysisParameters();
			this.edsChannelsManager.PrepareTileLayerChannelsIfNeeded(tileLayer, edsAnalysisParameters);
		}

		/// <summary>
		/// Copies the acquisition parameters into a new object stored as the processed parameters,
		/// then sets the completed flag.
		/// </summary>
		public void FinishTileLayerProcessing(ITileLayer tileLayer, IEdsParameters edsParameters)
		{
			var edsAnalysisParametersProcessed = new EdsAnalysisParameters();
			var edsAnalysisParameters = edsParameters.GetAcquisitionEdsAnalysisParameters();
			edsAnalysisParametersProcessed.CopyFrom(edsAnalysisParameters);
			edsParameters.EdsAnalysisParametersProcessed = edsAnalysisParametersProcessed;
			edsParameters.EdsProcessingCompleted = true;
		}
	}
}
