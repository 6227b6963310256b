/*
 * Runs EDS reprocessing jobs on a background task. Start resolves the job's tile layer, sets the
 * state to Processing and launches ReProcessing, which handles all acquired tiles in two passes
 * (processing, then normalization or denormalization) and, if EDS data is not to be kept, then
 * deletes it. State and progress are stored on the job, and the setters here forward to it and
 * raise the engine events. Stop sets a flag that is checked before each tile and cancels the token
 * passed to the normalization calls; a stopped run puts the job back to Unprocessed. Exceptions
 * are logged and reported through Error.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;

namespace Maps.Plugin.ChemiSem.Manager
{
	public class EdsReprocessingJobEngine : IJobEngine
	{
		/// <summary>
		/// Fixed identity of this engine, returned by EngineGuid.
		/// </summary>
		private static readonly Guid enginenGuid = new Guid("{913224FA-C1DC-41E9-9849-2067EE04FC6D}");
		private readonly IEdsStatisticsService edsStatisticsService;
		private readonly IEdsTileProcessing edsTileProcessing;
		private readonly IEdsDataStorageService edsDataStorageService;
		private readonly ITileSetNormalizationDataService tileSetNormalizationDataService;
		private readonly IElementColorProvider elementColorProvider;
		private readonly IEdsChannelsManager edsChannelsManager;
		private readonly ILayersManagerService layersManagerService;
		private readonly IMixedLoggingService loggingService;
		private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
		/// <summary>
		/// Set by Start; State and Progress read and write through this job, so both need Start to
		/// have run.
		/// </summary>
		private IEdsReprocessingJob reprocessingJob;
		private ITileLayer tileLayer;
		/// <summary>
		/// Written by Stop on the caller's thread and read by the worker loops between tiles.
		/// </summary>
		private bool stopRequested;
		private CancellationTokenSource cancellationTokenSource;
		private readonly object cancellationLock = new object();

		private string currentActivityDescription = string.Empty;

		public EdsReprocessingJobEngine(
				IEdsTileProcessing edsTileProcessing,
				IEdsDataStorageService edsDataStorageService,
				ITileSetNormalizationDataService tileSetNormalizationDataService,
				IEdsChannelsManager edsChannelsManager,
				IElementColorProvider elementColorProvider,
				ITileLayerDataCache<EdsParameters> tileLayerDataCache,
				ILayersManagerService layersManagerService,
				IMixedLoggingService loggingService,
				IEdsStatisticsService edsStatisticsService)
		{
			this.edsTileProcessing = edsTileProcessing;
			this.edsDataStorageService = edsDataStorageService;
			this.tileSetNormalizationDataService = tileSetNormalizationDataService;
			this.edsChannelsManager = edsChannelsManager;
			this.elementColorProvider = elementColorProvider;
			this.tileLayerDataCache = tileLayerDataCache;
			this.layersManagerService = layersManagerService;
			this.loggingService = loggingService;
			this.edsStatisticsService = edsStatisticsService;
			// Gives Stop something to cancel before any run; each run replaces it.
			this.cancellationTokenSource = new CancellationTokenSource();
		}

		public Guid EngineGuid => enginenGuid;

		public bool UsesMicroscope => false;

		public event EventHandler CanStartChanged;

		public event EventHandler StateChanged;

		public event EventHandler ProgressChanged;

		public event EventHandler Stopped;

		public event EventHandler Completed;

		public event EventHandler CurrentActivityDescriptionChanged;

		public event EventHandler<WarningEventArgs> Warning;

		public event EventHandler<JobErrorEventArgs> Error;

		public IJob CurrentJob => this.reprocessingJob;

		/// <summary>
		/// There are no extra prerequisites, so errorTuple is always null.
		/// </summary>
		public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
		{
			errorTuple = null;
			return this.CanServeJob(job);
		}

		public bool CanStart => true;

		public bool CanServeJob(IJob job)
		{
			return job is IEdsReprocessingJob;
		}

		public void Start(IJob job)
		{
			this.reprocessingJob = (IEdsReprocessingJob)job;
			// If the Guid does not resolve to an ITileLayer, tileLayer is null and the run fails
			// inside ReProcessing, where the exception goes to Error.
			this.tileLayer = this.layersManagerService.FindLayer(this.reprocessingJob.TileLayerGuid) as ITileLayer;
			this.stopRequested = false;
			// The state is set before the task starts, so observers see Processing at once; it
			// needs reprocessingJob, which was assigned above.
			this.State = JobState.Processing;
			// Not awaited; ReProcessing catches its own exceptions.
			Task.Run(() => { ReProcessing(); });
		}

		/// <summary>
		/// The loops notice the flag only at the next tile; cancelling the token reaches a
		/// normalization call already running. The state then goes Stopping and, through OnStop,
		/// Unprocessed.
		/// </summary>
		public void Stop()
		{
			this.CurrentActivityDescription = "Stopping...";
			this.State = JobState.Stopping;
			this.stopRequested = true;
			lock (this.cancellationLock)
			{
				this.cancellationTokenSource?.Cancel();
			}
		}

		public bool SupportsStop => true;

		public JobState State
		{
			get => this.reprocessingJob.JobState;
			// Does nothing when the value is unchanged, so events fire only on real transitions;
			// Processed also raises Completed after StateChanged.
			private set
			{
				if (this.reprocessingJob.JobState == value)
				{
					return;
				}

				this.reprocessingJob.SetJobState(value);
				StateChanged?.Invoke(this, EventArgs.Empty);

				if (value == JobState.Processed)
				{
					Completed?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public double Progress
		{
			get => this.reprocessingJob.Progress;
			// Unlike State, raises ProgressChanged on every assignment, even with an equal value.
			private set
			{
				this.reprocessingJob.SetProgress(value);
				ProgressChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public string CurrentActivityDescription
		{
			get => this.currentActivityDescription;
			private set
			{
				if (this.currentActivityDescription != value)
				{
					this.currentActivityDescription = value;
					CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		private void ReProcessing()
		{
			try
			{
				// Creates a fresh source for each run, because a source that was cancelled by an
				// earlier Stop cannot be reset. The lock keeps Stop from cancelling the old one
				// after it is disposed.
				lock (this.cancellationLock)
				{
					this.cancellationTokenSource?.Dispose();
					this.cancellationTokenSource = new CancellationTokenSource();
				}

				IEdsParameters edsParameters = this.tileLayerDataCache.GetParameters(this.tileLayer);

				IEdsAnalysisParameters edsAnalysisParameters = edsParameters.EdsAnalysisParameters;

				this.loggingService.LogInfo(
					this.GetType(),
					$"Starting EDS reprocessing.\r\nInitialized:{this.reprocessingJob.ProcessingPrepared}\r\nParameters:" + edsParameters.GetParametersLog(),
					nameof(this.ReProcessing));

				// Cleared before any work, so a stopped or failed run leaves the flag false.
				edsParameters.EdsProcessingCompleted = false;

				this.edsChannelsManager.PrepareTileLayerChannelsIfNeeded(this.tileLayer, edsParameters.EdsAnalysisParameters);
				this.edsChannelsManager.RecolorChannels(this.tileLayer, edsParameters.EdsAnalysisParameters);

				// Runs only on the first start of this job; after a stop, the restart keeps
				// ProcessedTiles and the earlier estimations.
				if (!this.reprocessingJob.ProcessingPrepared)
				{
					edsParameters.ProcessedTiles = 0;
					this.CurrentActivityDescription = "Preparing elements and removing old results...";
					this.Progress = 0.1;
					this.reprocessingJob.ProcessingPrepared = true;
					this.edsStatisticsService.PrepareForEstimations(tileLayer, edsParameters);
				}
				// With zero acquired tiles, the steps below divide to infinity, but no loop adds
				// them, and progress goes straight to 1.0.
				var acquiredCount = this.tileLayer.Tiles.Count(t => t.Acquired);

				int processedCount = 0;

				// The progress budget is 0.1 for preparation, 0.6 (or 0.5 without stored data) for
				// pass one and 0.3 for pass two. For example, 4 tiles with data stored give a step
				// of 0.15, reaching 0.7, then 0.075 each to reach 1.0; without stored data they
				// reach 0.6 and 0.9, and deletion ends at 1.0.
				double step = (edsAnalysisParameters.StoreEdsData ? 0.6 : 0.5) / acquiredCount;
				// Starts at 0.1 whether or not preparation ran this time.
				double stepProcessBase = 0.1;

				// Columns are outer and rows inner, matching the Tiles[col, row] indexing.
				for (int col = 0; col < this.tileLayer.Columns; col++)
				{
					for (int row = 0; row < this.tileLayer.Rows; row++)
					{
						if (this.stopRequested)
						{
							this.OnStop();
							return;
						}

						var tile = this.tileLayer.Tiles[col, row];

						if (!tile.Acquired)
						{
							continue;
						}

						processedCount++;

						// Row and column are shown one-based.
						this.CurrentActivityDescription = $"Processing tile ({tile.Row + 1}, {tile.Column + 1})";

						this.edsTileProcessing.ProcessTile(this.tileLayer, tile, edsParameters, edsAnalysisParameters, false);
						stepProcessBase += step;

						// Taking the maximum keeps progress from falling when a restarted run
						// begins again at 0.1 under the value the job kept from its earlier run.
						this.Progress = stepProcessBase > this.Progress ? stepProcessBase : this.Progress;
					}
				}

				step = 0.3 / acquiredCount;

				// Fetched once, after the first pass has processed every acquired tile, and shared
				// by every call in the second pass.
				var data = this.tileSetNormalizationDataService.GetTilSetNormalizationData(tileLayer);

				for (int col = 0; col < this.tileLayer.Columns; col++)
				{
					for (int row = 0; row < this.tileLayer.Rows; row++)
					{
						if (this.stopRequested)
						{
							this.OnStop();
							return;
						}

						var tile = this.tileLayer.Tiles[col, row];

						if (!tile.Acquired)
						{
							continue;
						}

						this.CurrentActivityDescription = $"Finalizing tile ({tile.Row + 1}, {tile.Column + 1})";

						// NormalizeMaps picks between Normalize and Denormalize; the token is the
						// one created at the start of this run.
						this.edsTileProcessing.NormalizeAndProcessTile(
							this.tileLayer,
							tile,
							edsParameters,
							data,
							edsAnalysisParameters.NormalizeMaps ? NormalizationAction.Normalize : NormalizationAction.Denormalize,
							this.cancellationTokenSource.Token);
						stepProcessBase += step;

						this.Progress = stepProcessBase > this.Progress ? stepProcessBase : this.Progress;
					}
				}

				// This loop covers every tile, acquired or not, and does not check for a stop
				// request.
				if (!edsAnalysisParameters.StoreEdsData)
				{
					// Shows only briefly, since the loop overwrites it per tile unless the layer
					// has no tiles.
					this.CurrentActivityDescription = "Deleting EDS data...";
					foreach (var tile in this.tileLayer.Tiles)
					{
						this.CurrentActivityDescription = $"Deleting EDS data for tile ({tile.Row + 1}, {tile.Column + 1})";
						this.edsDataStorageService.DeleteTileEdsData(this.tileLayer, tile);
					}
				}

				this.loggingService.LogInfo(this.GetType(), "EDS reprocessing completed.", nameof(this.ReProcessing));

				edsParameters.EdsProcessingCompleted = true;

				// A new object filled by CopyFrom records the parameters this run used, next to
				// the completed flag.
				var edsAnalysisParametersProcessed = new EdsAnalysisParameters();
				edsAnalysisParametersProcessed.CopyFrom(edsAnalysisParameters);
				edsParameters.EdsAnalysisParametersProcessed = edsAnalysisParametersProcessed;

				this.Progress = 1.0;

				// Raises StateChanged and then Completed.
				this.State = JobState.Processed;
			}
			catch (Exception exc)
			{
				// The state is left as it was, and ProcessingPrepared stays set if preparation
				// ran.
				this.loggingService.LogError(this.GetType(), "Error during EDS reprocessing.", exc, nameof(this.ReProcessing));
				this.Error?.Invoke(this, new JobErrorEventArgs(exc));
			}
		}

		/// <summary>
		/// Returning to Unprocessed lets the job be started again; StateChanged fires before
		/// Stopped.
		/// </summary>
		private void OnStop()
		{
			this.loggingService.LogInfo(this.GetType(), "EDS reprocessing stopped by user.", nameof(this.OnStop));
			this.State = JobState.Unprocessed;
			this.Stopped?.Invoke(this, EventArgs.Empty);
		}
	}
}
