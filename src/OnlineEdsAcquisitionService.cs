/*
 * Acquires EDS data one tile at a time through an acquisition service it creates and owns.
 * StartEdsAcquisition prepares a tile acquisition and holds it as the single current one.
 * FinishEdsAcquisition updates statistics, saves the data to the tile's storage folder and
 * disposes it, while CancelAcquisition disposes it without saving. Start raises
 * AcquisitionInProgressChnged with true, and both ends clear the current acquisition and raise it
 * with false. The asynchronous library calls run on the thread pool and block the caller until
 * they finish.
 */
using System;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using ChemiSemSal.EdsAcquisition.Interface;
using System.Threading.Tasks;

namespace Maps.Plugin.ChemiSem.Manager
{
	public sealed class OnlineEdsAcquisitionService : IEdsAcquisitionService
	{
		private readonly IMixedLoggingService loggingService;
		private readonly IEdsDataStorageService edsDataStorageService;
		private readonly IAcquisitionService acquisitionService;
		private readonly IEdsStatisticsService edsStatisticsService;
		private ITileAcquisition currentTileEdsAcquisition;

		private bool disposed;

		public event EventHandler<bool> AcquisitionInProgressChnged;

		/// <summary>
		/// True only when the owned service reports IsEnabled.
		/// </summary>
		public bool EdsAvailable => this.acquisitionService?.IsEnabled == true;

		public OnlineEdsAcquisitionService(
			IEdsDataStorageService edsDataStorageService,
			IMixedLoggingService loggingService,
			IEdsStatisticsService edsStatisticsService)
		{
			this.edsStatisticsService = edsStatisticsService;
			this.edsDataStorageService = edsDataStorageService;
			this.loggingService = loggingService;
			this.acquisitionService = new ChemiSemSal.EdsAcquisition.Interface.AcquisitionService();
		}

		/// <summary>
		/// 0 while no acquisition is in progress.
		/// </summary>
		public long AcquiredCounts => this.currentTileEdsAcquisition?.AcquiredData.TotalCounts ?? 0;

		/// <summary>
		/// The rate is truncated to int, for example 12.7 becomes 12, then passed through uint to
		/// double; 0 with no acquisition.
		/// </summary>
		public double CountRate => (uint)(int)(this.currentTileEdsAcquisition?.AcquiredData.CountRate ?? 0);

		public bool AcquisitionInProgress => this.currentTileEdsAcquisition != null;

		public void StartEdsAcquisition(
			ITileLayer tileLayer,
			ITile tile)
		{
			// GetAwaiter().GetResult() blocks until Prepare completes and rethrows its exception
			// directly rather than as an AggregateException.
			this.currentTileEdsAcquisition =
				Task<ITileAcquisition>.Run(() => this.acquisitionService.Prepare()).GetAwaiter().GetResult();
			this.AcquisitionInProgressChnged?.Invoke(this, true);
		}

		public void FinishEdsAcquisition(
			ITileLayer tileLayer,
			ITile tile)
		{
			// Finishing needs a prior StartEdsAcquisition.
			if (this.currentTileEdsAcquisition == null)
			{
				throw new EdsAcquisitionException("Could not finish EDS acquisition. No acquisition in progress.");
			}

			// If Save throws, the acquisition stays current and undisposed, so CancelAcquisition
			// can still release it.
			this.Save(tileLayer, tile);
			this.currentTileEdsAcquisition.Dispose();
			this.currentTileEdsAcquisition = null;

			this.AcquisitionInProgressChnged?.Invoke(this, false);
		}

		public void CancelAcquisition()
		{
			this.currentTileEdsAcquisition?.Dispose();
			this.currentTileEdsAcquisition = null;

			this.AcquisitionInProgressChnged?.Invoke(this, false);
		}

		/// <summary>
		/// The folder path is resolved, statistics are updated with the total counts, then the data
		/// is written; a failure after the statistics step leaves them updated. Every failure is
		/// logged and rethrown wrapped in EdsAcquisitionException.
		/// </summary>
		private void Save(ITileLayer tileLayer, ITile tile)
		{
			string path;

			try
			{
				this.Trace($"{tileLayer.IdentifyTileLayerAndTile(tile)} Saving EDS data");
				path = this.edsDataStorageService.GetOrCreateTileEdsDataFolderPath(tileLayer, tile);

				Trace($"Save path: '{path}', TotalCounts: {currentTileEdsAcquisition.AcquiredData.TotalCounts}");
				this.edsStatisticsService.WriteAndUpdateStats(tileLayer, tile, currentTileEdsAcquisition.AcquiredData.TotalCounts);
				Task.Run(() => this.currentTileEdsAcquisition.Save(path)).GetAwaiter().GetResult();
			}
			catch (Exception e)
			{
				this.loggingService.LogError(this.GetType(), "Error saving EDS data", e);
				throw new EdsAcquisitionException(e);
			}
		}

		public void Dispose()
		{
			// Repeat calls do nothing; only the owned acquisition service is disposed here.
			if (!this.disposed)
			{
				this.acquisitionService?.Dispose();

				this.disposed = true;
			}
		}

		private void Trace(string message)
		{
			this.loggingService.LogTrace(this.GetType(), "EDS: " + message);
		}
	}
}
