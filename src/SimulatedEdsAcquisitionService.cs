/*
 * Simulates EDS acquisition for one tile at a time. StartEdsAcquisition creates an inner
 * acquisition whose 100 ms timer adds 100 to 199 counts per tick, and AcquiredCounts and CountRate
 * read its latest snapshot. FinishEdsAcquisition writes a marker file and a stream.ced file of
 * random length into the tile's folder. It then passes the total counts to the statistics service
 * and disposes the acquisition. Start, finish and cancel each raise AcquisitionInProgressChnged
 * with the new state.
 */
using System;
using System.IO;
using System.Timers;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.LoggingService;

namespace Maps.Plugin.ChemiSem.Manager
{
	public sealed class SimulatedEdsAcquisitionService : IEdsAcquisitionService, IDisposable
	{
		private readonly IEdsStatisticsService edsStatisticsService;
		private readonly IEdsDataStorageService edsDataStorageService;
		private readonly IMixedLoggingService loggingService;

		/// <summary>
		/// A null value means no acquisition is in progress. AcquisitionInProgress and the zero
		/// fallbacks of the count properties depend on this.
		/// </summary>
		private SimulatedEdsTileAcquisition currentTileEdsAcquisition = null;

		private bool disposed = false;
		public bool EdsAvailable => true;
		/// <summary>
		/// Each timer tick replaces the whole snapshot, so the total and the rate read here come
		/// from the same tick.
		/// </summary>
		public long AcquiredCounts => this.currentTileEdsAcquisition?.AcquiredData.TotalCounts ?? 0;
		public double CountRate => this.currentTileEdsAcquisition?.AcquiredData.CountRate ?? 0;
		public bool AcquisitionInProgress => this.currentTileEdsAcquisition != null;
		public event EventHandler<bool> AcquisitionInProgressChnged;

		
		public SimulatedEdsAcquisitionService(IEdsDataStorageService edsDataStorageService, IMixedLoggingService loggingService, IEdsStatisticsService edsStatisticsService)
		{
			this.edsDataStorageService = edsDataStorageService;
			this.loggingService = loggingService;
			this.edsStatisticsService = edsStatisticsService;
		}

		public void StartEdsAcquisition(ITileLayer tileLayer, ITile tile)
		{
			// Any acquisition already in progress is disposed and replaced, so its timer stops.
			this.currentTileEdsAcquisition?.Dispose();
			this.currentTileEdsAcquisition = new SimulatedEdsTileAcquisition();
			this.AcquisitionInProgressChnged?.Invoke(this, true);
		}

		public void FinishEdsAcquisition(ITileLayer tileLayer, ITile tile)
		{
			// Finish must follow Start. A second Finish throws because the first one clears the
			// field.
			if (this.currentTileEdsAcquisition == null)
			{
				throw new EdsAcquisitionException("Could not finish EDS acquisition. No such acquisition in progress.");
			}

			// If Save throws, the statistics, disposal and event below are skipped. The
			// acquisition stays in progress with its timer running until Cancel or another Start.
			this.Save(tileLayer, tile);

			this.edsStatisticsService.WriteAndUpdateStats(tileLayer, tile, currentTileEdsAcquisition.AcquiredData.TotalCounts);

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

		private void Save(ITileLayer tileLayer, ITile tile)
		{
			try
			{
				this.loggingService.LogTrace(typeof(OnlineEdsAcquisitionService), $"EDS: {tileLayer.IdentifyTileLayerAndTile(tile)} - Saving EDS data");
				var saveFolderPath = this.edsDataStorageService.GetOrCreateTileEdsDataFolderPath(tileLayer, tile);
				this.loggingService.LogTrace(typeof(OnlineEdsAcquisitionService), $"EDS: {tileLayer.IdentifyTileLayerAndTile(tile)} - Save path '{saveFolderPath}'");
				this.currentTileEdsAcquisition.Save(saveFolderPath, tile.Column, tile.Row);

				// create fake file:
				this.CreateDummyEdsData(tileLayer, tile);
			}
			catch (Exception ex)
			{
				this.loggingService.LogError(typeof(OnlineEdsAcquisitionService), "Error saving EDS data", ex);
				// A failure in the folder lookup, the marker write or the dummy file is logged and
				// rethrown wrapped in EdsAcquisitionException.
				throw new EdsAcquisitionException(ex);
			}
		}

		private void CreateDummyEdsData(ITileLayer tileLayer, ITile tile)
		{
			// The plain Get lookup is enough here because Save has already called GetOrCreate for
			// the same tile.
			var dataPath = Path.Combine(edsDataStorageService.GetTileEdsDataFolderPath(tileLayer, tile), "stream.ced");

			using (var fileStream = new FileStream(dataPath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				var random = new Random();
				// The upper bound of Next is exclusive, so the file is sized to 800 to 999 bytes.
				// No content is written.
				var length = random.Next(800, 1000);
				fileStream.SetLength(length);
			}
		}

		public void Dispose()
		{
			// The flag makes repeated Dispose calls do nothing. Dispose neither clears the field
			// nor raises the event.
			if (!this.disposed)
			{
				this.currentTileEdsAcquisition?.Dispose();
				this.disposed = true;
			}
		}

		/// <summary>
		/// Holds one tile's simulated counts. The timer starts in the constructor and runs until
		/// Dispose.
		/// </summary>
		private sealed class SimulatedEdsTileAcquisition : IDisposable
		{
			long totalCounts;
			readonly Random rnd = new Random();
			readonly Timer timer;

			public SimulatedAcquiredData AcquiredData { get; private set; }

			public SimulatedEdsTileAcquisition()
			{
				this.totalCounts = 0;
				this.AcquiredData = new SimulatedAcquiredData(this.totalCounts, 0);
				this.timer = new Timer(100);
				this.timer.Elapsed += Timer_Elapsed;
				this.timer.Start();
			}

			public void Save(string path, int column, int row)
			{
				// Column 3, row 5 gives "test_EDS.data_3_5". An existing file with that name is
				// overwritten.
				File.WriteAllText(Path.Combine(path, $"test_EDS.data_{column}_{row}"), "DATA");
			}

			private void Timer_Elapsed(object sender, ElapsedEventArgs e)
			{
				// Ticks of 150 and then 120 give TotalCounts 270 and CountRate 120. The rate is
				// the last tick's increment, not a per-second value.
				uint val = (uint)rnd.Next(100, 200);
				this.totalCounts += val;
				this.AcquiredData = new SimulatedAcquiredData(this.totalCounts, val);
			}

			public void Dispose()
			{
				this.timer.Stop();
				this.timer.Dispose();
			}
		}

		/// <summary>
		/// An immutable total and rate pair, replaced as a whole on each tick.
		/// </summary>
		private sealed class SimulatedAcquiredData
		{
			public long TotalCounts { get; }
			public double CountRate { get; }

			public SimulatedAcquiredData(long totalCount, double rate)
			{
				this.TotalCounts = totalCount;
				this.CountRate = rate;
			}
		}
	}
}
