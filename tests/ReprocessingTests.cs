using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.JobEngine;
using SystemWrapper.IO;
using Xunit;

namespace Maps.Plugin.ChemiSem.Manager.Tests
{
    public class ReprocessingTests
    {
        /// <summary>
        /// Builds the expected tile data folder without the storage service: row first, then
        /// column, each one-based and padded to three digits, so column 0, row 1 gives
        /// Tile_002_001.
        /// </summary>
        private static string TileFolder(TestHost test, ITileLayer layer, int column, int row) =>
            Path.Combine(test.Host.Configuration.GetTileLayerDataFolder(layer), "ChemiSEM", $"Tile_{row + 1:D3}_{column + 1:D3}");

        // An acquired layer whose raw data is kept; acquired with count maps or with no maps at all (no analysis wait).
        private static IEdsAnalysisParameters Acquire(TestHost test, ITileLayer layer, bool countMaps)
        {
            var analysis = test.Parameters(layer).EdsAnalysisParameters;
            // Keeping raw data leaves stream.ced in the tile folder; the first test checks it is
            // there before reprocessing and gone afterwards.
            analysis.StoreEdsData = true;
            analysis.ProcessCountMap = countMaps;
            // Every tile must be reported acquired, so the reprocessing assertions start from a
            // complete layer.
            Assert.Equal(SemAcquisitionResult.AllAcquired, test.Sem.AcquireTileSet(layer, CancellationToken.None));
            return analysis;
        }

        [Fact]
        public void Reprocessing_AfterMapTypeAdded_MakesOnlyMissingMapsAndDeletesRawData()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 1, 26);
            var analysis = Acquire(test, layer, true);
            var tile = TileFolder(test, layer, 0, 0);
            // A stray file in the count-map folder; if it survives, the existing count maps were
            // left alone rather than the folder being rebuilt.
            var kept = Path.Combine(tile, "CountMaps", "kept");
            File.WriteAllText(kept, "");
            Assert.True(File.Exists(Path.Combine(tile, "stream.ced")));
            // Turning on quant maps while dropping raw-data storage asks for one new map type and
            // for stream.ced to be deleted once processing is done.
            analysis.ProcessQuantMap = true;
            analysis.StoreEdsData = false;
            IJob completed = null;
            // Captures the job passed to JobCompleted so the test can check the event fired for
            // this very job.
            test.Host.Jobs.JobCompleted += (s, e) => completed = e.Job;
            var job = new EdsReprocessingJob(layer);

            test.Host.Jobs.QueueJob(job);
            // RunQueuedJobs returns the number of jobs it ran; exactly one is expected.
            Assert.Equal(1, test.Host.Jobs.RunQueuedJobs());

            Assert.Same(job, completed);
            // A completed job no longer appears in the director's list.
            Assert.Empty(test.Host.Jobs.Jobs);
            Assert.Equal(1.0, job.Progress);
            Assert.True(File.Exists(kept));
            Assert.True(File.Exists(Path.Combine(tile, "QuantMaps", "Quant_Fe_26.tiff")));
            Assert.False(File.Exists(Path.Combine(tile, "stream.ced")));
            // Only Fe (26) should have a quant channel; its position in ChannelDefinitions is the
            // channel index under which the host's image store keeps the tile image.
            var quant = test.Plugin.ChannelsManager.GetElementChannelsForMap(layer, EdsMapType.Quant);
            Assert.Equal(new[] { 26 }, quant.Keys);
            var index = layer.ChannelDefinitions.IndexOf(quant[26]);
            Assert.True(File.Exists(test.Host.ImageData.GetTileFilePath(layer.Guid, 0, 0, index)));
            var parameters = test.Parameters(layer);
            // The processed-parameters snapshot now records quant maps as made.
            Assert.True(parameters.EdsProcessingCompleted);
            Assert.True(parameters.EdsAnalysisParametersProcessed.ProcessQuantMap);
        }

        [Fact]
        public void Reprocessing_RemakesCountMapsWhenElementsChange()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 1, 26);
            var analysis = Acquire(test, layer, true);
            // The marker must vanish, showing the count-map folder is cleared before the maps are
            // remade for the new element list.
            var marker = Path.Combine(TileFolder(test, layer, 0, 0), "CountMaps", "old");
            File.WriteAllText(marker, "");
            analysis.Elements = new List<int> { 26, 29 };

            test.Host.Jobs.QueueJob(new EdsReprocessingJob(layer));
            test.Host.Jobs.RunQueuedJobs();

            Assert.Empty(test.Host.Jobs.Jobs);
            Assert.False(File.Exists(marker));
            Assert.True(File.Exists(Path.Combine(TileFolder(test, layer, 0, 0), "CountMaps", "Count_Fe_26.tiff")));
            // Keys are sorted so dictionary order plays no part; expected 26 then 29.
            Assert.Equal(analysis.Elements, test.Plugin.ChannelsManager.GetElementChannelsForMap(layer, EdsMapType.Count).Keys.OrderBy(k => k));
        }

        [Fact]
        public void Reprocessing_StoppedAndResumed_GoesOnWithoutPreparingAgain()
        {
            using var test = new TestHost();
            // Two tiles, so there is a point between them at which the job can be stopped.
            var layer = test.CreateEdsLayer(1, 2, 26);
            // Acquired with no maps at all, so every count map comes from reprocessing.
            var analysis = Acquire(test, layer, false);
            analysis.ProcessCountMap = true;
            var job = new EdsReprocessingJob(layer);
            var progress = new List<double>();
            job.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(IJob.Progress))
                {
                    progress.Add(job.Progress);
                    // The job is stopped on its second progress report; the assertions below show
                    // this falls after the first tile's map is written and before the second's.
                    if (progress.Count == 2)
                    {
                        test.Host.Jobs.StopCurrentJob();
                    }
                }
            };
            var secondMap = Path.Combine(TileFolder(test, layer, 0, 1), "CountMaps", "Count_Fe_26.tiff");

            test.Host.Jobs.QueueJob(job);
            test.Host.Jobs.RunQueuedJobs();

            // A stopped job returns to Unprocessed and stays in the director's list, and its
            // ProcessingPrepared flag stays set.
            Assert.Equal(JobState.Unprocessed, job.JobState);
            Assert.True(job.ProcessingPrepared);
            Assert.Contains(job, test.Host.Jobs.Jobs);
            Assert.True(File.Exists(Path.Combine(TileFolder(test, layer, 0, 0), "CountMaps", "Count_Fe_26.tiff")));
            Assert.False(File.Exists(secondMap));

            // Queuing the same job object again resumes it where it stopped.
            test.Host.Jobs.QueueJob(job);
            test.Host.Jobs.RunQueuedJobs();

            // Progress values from both runs together must already be in ascending order and end
            // at 1.0.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(1.0, progress.Last());
            Assert.Empty(test.Host.Jobs.Jobs);
            Assert.True(File.Exists(secondMap));
            Assert.True(test.Parameters(layer).EdsProcessingCompleted);
        }

        [Fact]
        public void Reprocessing_OfPartlyAcquiredLayer_SkipsTilesNotAcquired()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 2, 26);
            // With only this tile queued, the acquisition leaves Tiles[0, 0] unacquired, which the
            // missing folder below confirms.
            layer.Tiles[0, 1].Queued = true;
            var analysis = Acquire(test, layer, false);
            analysis.ProcessCountMap = true;
            var job = new EdsReprocessingJob(layer);

            test.Host.Jobs.QueueJob(job);
            test.Host.Jobs.RunQueuedJobs();

            Assert.Equal(JobState.Processed, job.JobState);
            // Progress still reaches 1.0 though one tile is skipped.
            Assert.Equal(1.0, job.Progress);
            Assert.True(File.Exists(Path.Combine(TileFolder(test, layer, 0, 1), "CountMaps", "Count_Fe_26.tiff")));
            Assert.False(Directory.Exists(TileFolder(test, layer, 0, 0)));
        }

        [Fact]
        public void Reprocessing_OfRemovedLayer_FailsTheJob()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 1, 26);
            var job = new EdsReprocessingJob(layer);
            test.Host.Jobs.QueueJob(job);
            // The layer is removed after queuing, so the job only meets the missing layer when it
            // runs.
            test.Host.Layers.RemoveLayer(layer);

            test.Host.Jobs.RunQueuedJobs();

            Assert.Equal(JobState.Failed, job.JobState);
            // The failure must be logged as an error whose source is EdsReprocessingJobEngine.
            Assert.Contains(test.Host.Logging.Entries, e => e.Level == LogLevel.Error && e.Source == typeof(EdsReprocessingJobEngine));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void JobManager_RestoresSavedJobOnlyWhileItsLayerExists(bool layerKept)
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 1, 26);
            // This queued job is what a new plug-in instance should find again.
            test.Host.Jobs.QueueJob(new EdsReprocessingJob(layer));
            if (!layerKept)
            {
                test.Host.Layers.RemoveLayer(layer);
            }

            // The host restarted on the same project: a new job director gets the plug-in's job manager.
            var h = test.Host;
            // A fresh JobDirector starts empty, so any job in it after the plug-in's constructor
            // was restored by the plug-in.
            var jobs = new JobDirector();
            using var plugin = new ChemiSemManagerPlugin(h.Logging, h.Application, h.Layers, h.Configuration, h.ImageData, h.Selection,
                h.Templates, h.GetDataCache<EdsParameters>(), jobs, test.Sem, false, false);

            var restored = jobs.Jobs.OfType<EdsReprocessingJob>().SingleOrDefault();
            // A job is restored exactly when its layer is still there.
            Assert.Equal(layerKept, restored != null);
            if (layerKept)
            {
                Assert.Equal(layer.Guid, restored.TileLayerGuid);
                Assert.Equal(JobState.Queued, restored.JobState);
                // The display name follows a rename made after restoring, so it is built from the
                // layer's current name.
                layer.DisplayName = "Renamed";
                Assert.Equal("Processing EDS for: Renamed", restored.DisplayName);
            }
        }

        [Fact]
        public void NormalizationData_StateResetKeepsValuesAndSetupClearsOnlyFlaggedMaps()
        {
            using var test = new TestHost();
            // Two elements, so one can be flagged normalized while the other is left without the
            // metadata key.
            var layer = test.CreateEdsLayer(1, 1, 26, 29);
            var analysis = test.Parameters(layer).EdsAnalysisParameters;
            analysis.ProcessQuantMap = true;
            // Creates the count and quant channels on which the service writes Normalized
            // metadata.
            test.Plugin.ChannelsManager.PrepareTileLayerChannelsIfNeeded(layer, analysis);
            var tile = layer.Tiles[0, 0];
            tile.Acquired = true;
            Directory.CreateDirectory(TileFolder(test, layer, 0, 0));
            var storage = new EdsDataStorageService(test.Host.Configuration, new PathWrap(), new DirectoryWrap(), new FileWrap(), test.Host.Logging, test.Host.Layers);
            var service = new TileSetNormalizationDataService(storage, new FileWrap(), new PathWrap(), test.Plugin.ChannelsManager);
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as decimal separator, so values such as 2.5 and 0.5 must survive
            // being stored and read back under it.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                service.SetupNormalizationData(layer, tile, true, true, true);
                // Stores a tile-set maximum of 2.5 and a normalization factor of 0.5 for Fe count
                // maps, as the reads below confirm.
                service.StoreTileValues(layer, tile, 26, EdsMapType.Count, 2.5, 0.5);
                service.StoreTileValues(layer, tile, 26, EdsMapType.Quant, 4, 1);
                service.SetNormalized(layer, tile, 26, EdsMapType.Count, true);
                service.SetNormalized(layer, tile, 26, EdsMapType.Quant, true);

                var data = service.GetTilSetNormalizationData(layer);
                Assert.True(data.IsNormalized(tile, 26, EdsMapType.Count));
                Assert.Equal(2.5, data.GetTileSetMaxIntensityValue(26, EdsMapType.Count));
                var quantChannels = test.Plugin.ChannelsManager.GetElementChannelsForMap(layer, EdsMapType.Quant);
                // Flagging Fe quant maps normalized writes "True" into that channel's metadata;
                // Cu's channel gets no key at all.
                Assert.Equal("True", quantChannels[26].Metadata["Normalized"]);
                Assert.DoesNotContain("Normalized", quantChannels[29].Metadata.Keys);

                // The reset clears every normalized flag but keeps stored values: the 0.5 factor
                // is still read back.
                service.ResetNormalizationState(layer);
                data = service.GetTilSetNormalizationData(layer);
                Assert.False(data.IsNormalized(tile));
                Assert.Equal(0.5, data.GetTileNormalizationFactor(tile, 26, EdsMapType.Count));

                // With only the first flag set, setup clears the count-map maximum to 0 while the
                // quant maximum of 4 stays.
                service.SetupNormalizationData(layer, tile, true, false, false);
                data = service.GetTilSetNormalizationData(layer);
                Assert.Equal(0, data.GetTileSetMaxIntensityValue(26, EdsMapType.Count));
                Assert.Equal(4, data.GetTileSetMaxIntensityValue(26, EdsMapType.Quant));
            }
            finally
            {
                // Restores the thread's culture so later tests on this thread are unaffected.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
