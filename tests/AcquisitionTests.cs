using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Fei.Applications.Perseus.Plugin.SEM.Interoperability;
using Fei.SharedProjects.Contracts.ChemiSem.General;
using Fei.Types;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Interfaces;
using Xunit;
using ScanResolution = Fei.Applications.Perseus.Base.Types.ScanResolution;

namespace Maps.Plugin.ChemiSem.Manager.Tests
{
    public class AcquisitionTests
    {
        /// <summary>
        /// Row and column are written one-based with three digits, so the tile at row 0, column 1
        /// lives in "Tile_001_002" under the layer's data folder.
        /// </summary>
        internal static string TileFolder(TestHost test, ITileLayer layer, ITile tile) =>
            Path.Combine(test.Host.Configuration.GetTileLayerDataFolder(layer), "ChemiSEM", $"Tile_{tile.Row + 1:D3}_{tile.Column + 1:D3}");

        /// <summary>
        /// For each tile, this returns the stored image path of the channel holding the element's
        /// map of that type. The element argument is an atomic-number key into the map's channel
        /// dictionary, and that channel's position in ChannelDefinitions is the channel index
        /// passed to GetTileFilePath.
        /// </summary>
        static string[] ChannelImages(TestHost test, ITileLayer layer, EdsMapType mapType, int element) =>
            layer.Tiles.Select(t => test.Host.ImageData.GetTileFilePath(layer.Guid, t.Row, t.Column,
                layer.ChannelDefinitions.IndexOf(test.Plugin.ChannelsManager.GetElementChannelsForMap(layer, mapType)[element]))).ToArray();

        /// <summary>
        /// Both files are read with their own bit depth and channels, and an L1 norm of zero means
        /// the sum of absolute pixel differences is zero, so every pixel matches.
        /// </summary>
        static bool SamePixels(string a, string b)
        {
            using var x = OpenCvSharp.Cv2.ImRead(a, OpenCvSharp.ImreadModes.Unchanged);
            using var y = OpenCvSharp.Cv2.ImRead(b, OpenCvSharp.ImreadModes.Unchanged);
            return OpenCvSharp.Cv2.Norm(x, y, OpenCvSharp.NormTypes.L1) == 0;
        }

        [Fact]
        public void Start_RegistersEveryServiceAndJoinsThem()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 1, 26);
            Assert.True(test.Injectable<IExternalAcquisitionActions>().ForTileSet(layer.Guid));
            Assert.All(new object[]
            {
                test.Injectable<IExternalTileSetCopyHandler>(), test.Injectable<IExternalTileTimeEstimation>(), test.Injectable<IExternalTileSetValidation>(),
                test.Injectable<IExternalAcquisitionInfo>(), test.Injectable<IExternalDiskSpaceEstimation>(), test.Injectable<IExternalTileSetTemplateManager>()
            }, Assert.NotNull);

            // The job engine serves a queued job.
            test.Host.Jobs.QueueJob(new EdsReprocessingJob(layer));
            // Exactly one job runs, and the queue is left empty once it has been served.
            Assert.Equal(1, test.Host.Jobs.RunQueuedJobs());
            Assert.Empty(test.Host.Jobs.Jobs);
            Assert.True(test.Parameters(layer).EdsProcessingCompleted);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StandaloneAcquisition_ScansStoresAndProcessesTheTile(bool storeEdsData)
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 1, 26, 29);
            var p = test.Parameters(layer);
            p.ScanResolution = new ScanResolution(8, 8);
            p.DwellTimeInSeconds = 2e-3;
            p.NumberOfFrames = 2;
            p.EdsAnalysisParameters.ProcessQuantMap = true;
            p.EdsAnalysisParameters.StoreEdsData = storeEdsData;

            Assert.Equal(SemAcquisitionResult.AllAcquired, test.Sem.AcquireTileSet(layer, CancellationToken.None));

            // The tile scan, then the EDS scan with the EDS settings; the tile settings are back afterwards.
            var imaging = test.Sem.SemManager.Imaging;
            Assert.Equal(2, imaging.GrabbedImages.Count);
            var eds = imaging.GrabbedImages[1];
            Assert.Equal((8, 8, 2e-3, 2u), (eds.Resolution.Width, eds.Resolution.Height, eds.Dwell.Seconds, eds.NumberOfFrames));
            var current = imaging.GetCurrentScanSettings(BeamType.Electron);
            Assert.Equal((16, 16, 1e-6), (current.ScanResolution.Width, current.ScanResolution.Height, current.DwellTime.Seconds));

            var tile = layer.Tiles[0, 0];
            var counts = test.Plugin.StatisticsService.GetStatisticsForTile(layer, tile).EdsCounts;
            Assert.True(counts.Tile.AcquiredCounts > 0);
            // With a single tile, the tile set's sum must equal that tile's counts.
            Assert.Equal(counts.Tile.AcquiredCounts, counts.TileSet.CountSum);

            var folder = TileFolder(test, layer, tile);
            Assert.True(File.Exists(Path.Combine(folder, "test_EDS.data_0_0")));
            // The raw stream file is written only when StoreEdsData is set, while the EDS data
            // file is expected either way.
            Assert.Equal(storeEdsData, File.Exists(Path.Combine(folder, "stream.ced")));
            Assert.True(File.Exists(Path.Combine(folder, "tileProcessed.xml")));
            var normalization = new XmlDocument();
            normalization.Load(Path.Combine(folder, "tileNormalization.xml"));
            Assert.Equal(4, normalization.SelectNodes("//Data/Element").Count);

            foreach (var mapType in new[] { EdsMapType.Count, EdsMapType.Quant })
            {
                var channels = test.Plugin.ChannelsManager.GetElementChannelsForMap(layer, mapType);
                Assert.Equal(new[] { 26, 29 }, channels.Keys.OrderBy(k => k));
                Assert.All(channels.Values, c => Assert.Contains("MaxValue", c.Metadata.Keys));
                Assert.All(channels.Keys, z => Assert.True(File.Exists(ChannelImages(test, layer, mapType, z)[0])));
            }

            Assert.True(p.EdsProcessingCompleted);
            Assert.Equal(1, p.ProcessedTiles);
            // The processed parameters are kept as a separate object, so later edits to the live
            // parameters do not alter the record of what was processed.
            Assert.NotSame(p.EdsAnalysisParameters, p.EdsAnalysisParametersProcessed);
            Assert.Equal(new[] { 26, 29 }, p.EdsAnalysisParametersProcessed.Elements);
            Assert.True(p.EdsAnalysisParametersProcessed.ProcessQuantMap);
        }

        [Fact]
        public void CombinedAcquisition_EdsCollectsDuringTheTileScan()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 1, 26);
            var p = test.Parameters(layer);
            p.CombineWithBseAcquisition = true;
            p.ScanResolution = new ScanResolution(8, 8);
            p.DwellTimeInSeconds = 1e-3;
            p.EdsAnalysisParameters.StoreEdsData = true;
            var rawData = Path.Combine(TileFolder(test, layer, layer.Tiles[0, 0]), "stream.ced");
            var imaging = test.Sem.SemManager.Imaging;
            // Left null if ImageGrabbed never fires, which makes the Assert.False below fail
            // rather than pass by default.
            bool? savedDuringScan = null;
            imaging.ImageGrabbed += (s, e) => savedDuringScan = File.Exists(rawData);

            Assert.Equal(SemAcquisitionResult.AllAcquired, test.Sem.AcquireTileSet(layer, CancellationToken.None));

            // One shared scan at the tile's resolution with the EDS dwell: EDS was set up before it.
            var scan = Assert.Single(imaging.GrabbedImages);
            // Combined mode reuses the tile scan. ScanTile grabs one frame, so it takes 1e-3 × 256
            // × 1 = 0.256 s at the tile's 16×16.
            Assert.Equal((16, 16, 1e-3), (scan.Resolution.Width, scan.Resolution.Height, scan.Dwell.Seconds));
            // The raw file did not exist yet when the frame was reported, so it is written after
            // the scan finishes.
            Assert.False(savedDuringScan);
            Assert.True(File.Exists(rawData));
            Assert.True(test.Plugin.StatisticsService.GetStatisticsForTile(layer, layer.Tiles[0, 0]).EdsCounts.Tile.AcquiredCounts > 0);
            Assert.True(File.Exists(ChannelImages(test, layer, EdsMapType.Count, 26)[0]));
            Assert.True(p.EdsProcessingCompleted);
        }

        [Fact]
        public void OnlineAcquisition_AnalyzesDetectorDataAndRefusesPhaseMaps()
        {
            // With a connected microscope, the maps come from analysed detector data rather than
            // the offline path.
            using var test = new TestHost(microscopeConnected: true);
            var layer = test.CreateEdsLayer(1, 1, 14, 26);
            var p = test.Parameters(layer);
            p.EdsAnalysisParameters.ProcessQuantMap = true;
            p.EdsAnalysisParameters.StoreEdsData = true;

            Assert.Equal(SemAcquisitionResult.AllAcquired, test.Sem.AcquireTileSet(layer, CancellationToken.None));

            foreach (var mapType in new[] { EdsMapType.Count, EdsMapType.Quant })
            {
                Assert.All(new[] { 14, 26 }, z => Assert.True(File.Exists(ChannelImages(test, layer, mapType, z)[0])));
            }

            Assert.True(p.EdsProcessingCompleted);

            var phaseLayer = test.CreateEdsLayer(1, 1, 26);
            test.Parameters(phaseLayer).EdsAnalysisParameters.ProcessPhaseMap = true;
            // AcquireTileSet catches exceptions only when the token is cancelled, so the plug-in's
            // error reaches Assert.Throws unchanged.
            var error = Assert.Throws<EdsAcquisitionException>(() => test.Sem.AcquireTileSet(phaseLayer, CancellationToken.None));
            Assert.IsType<NotImplementedException>(error.InnerException);
            Assert.False(File.Exists(Path.Combine(TileFolder(test, phaseLayer, phaseLayer.Tiles[0, 0]), "tileProcessed.xml")));
            Assert.False(test.Parameters(phaseLayer).EdsProcessingCompleted);
        }

        /// <summary>
        /// In standalone mode, grab 1 is the first tile's scan and grab 2 its EDS scan. In combined
        /// mode the first grab is already the shared scan.
        /// </summary>
        [Theory]
        [InlineData(false, 2)] // cancelled during the standalone EDS scan
        [InlineData(true, 1)] // cancelled during the combined tile scan: the tile scan is incomplete
        public void Cancel_DuringAScanStopsEdsAndSkipsProcessing(bool combined, int cancelAtScan)
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 2, 26);
            var p = test.Parameters(layer);
            p.CombineWithBseAcquisition = combined;
            p.ScanResolution = new ScanResolution(8, 8);
            using var cancellation = new CancellationTokenSource();
            var imaging = test.Sem.SemManager.Imaging;
            imaging.ImageGrabbed += (s, e) =>
            {
                // ImageGrabbed fires before GrabImage returns, so the cancellation is seen while
                // that scan is still counted as running.
                if (imaging.GrabbedImages.Count == cancelAtScan)
                {
                    cancellation.Cancel();
                }
            };

            // The layer has two tiles. Stopping partway through the first means the result can
            // never be AllAcquired.
            Assert.NotEqual(SemAcquisitionResult.AllAcquired, test.Sem.AcquireTileSet(layer, cancellation.Token));

            // No further frames are grabbed after cancelling, so the second tile is never scanned.
            Assert.Equal(cancelAtScan, imaging.GrabbedImages.Count);
            // Even after a cancelled EDS scan at 8×8, the tile's 16-pixel width must be current
            // again.
            Assert.Equal(16, imaging.GetCurrentScanSettings(BeamType.Electron).ScanResolution.Width);
            // No raw data saved, no token, no statistics: nothing of the EDS folder exists.
            Assert.False(Directory.Exists(Path.Combine(test.Host.Configuration.GetTileLayerDataFolder(layer), "ChemiSEM")));
            Assert.False(p.EdsProcessingCompleted);
            Assert.Equal(0, p.ProcessedTiles);
        }

        [Fact]
        public void Normalization_QueuesOneJobThatNormalizesAndTurningItOffDenormalizes()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 2, 26);
            var p = test.Parameters(layer);
            p.EdsAnalysisParameters.NormalizeMaps = true;
            // This job is queued before acquisition to check that acquisition replaces it rather
            // than adding a second one.
            var stale = new EdsReprocessingJob(layer);
            test.Host.Jobs.QueueJob(stale);

            test.Sem.AcquireTileSet(layer, CancellationToken.None);

            // Acquisition leaves exactly one job, a new one covering the layer, and processing
            // stays incomplete until it runs.
            var job = Assert.Single(test.Host.Jobs.Jobs);
            Assert.NotSame(stale, job);
            Assert.True(((IEdsReprocessingJob)job).Contains(layer.Guid));
            Assert.False(p.EdsProcessingCompleted);
            var images = ChannelImages(test, layer, EdsMapType.Count, 26);
            // The job rewrites channel images in place, so copies are kept to compare pixels
            // before and after.
            var originals = images.Select(i =>
            {
                var copy = Path.Combine(test.Folder, Guid.NewGuid() + ".tiff");
                File.Copy(i, copy);
                return copy;
            }).ToArray();

            bool[] States() => layer.Tiles.SelectMany(t =>
            {
                var xml = new XmlDocument();
                xml.Load(Path.Combine(TileFolder(test, layer, t), "tileNormalization.xml"));
                return xml.SelectNodes("//Count/State/Element").Cast<XmlElement>().Select(e => bool.Parse(e.GetAttribute("Normalized")));
            }).ToArray();

            // the second tile holds the largest normalization factor, but not the largest intensity
            foreach (var (t, values) in new[] { (0, ("8", "0.5")), (1, ("4", "1")) })
            {
                var path = Path.Combine(TileFolder(test, layer, layer.Tiles[0, t]), "tileNormalization.xml");
                var xml = new XmlDocument();
                xml.Load(path);
                var data = (XmlElement)xml.SelectSingleNode("//Count/Data/Element");
                data.SetAttribute("MaxIntensityValue", values.Item1);
                data.SetAttribute("NormalizationFactor", values.Item2);
                xml.Save(path);
            }

            // The asserts below expect the tile with the largest factor (1) to keep its pixels and
            // the other tile (0.5) to change, even though that tile has the larger
            // MaxIntensityValue (8 against 4).
            Assert.Equal(1, test.Host.Jobs.RunQueuedJobs());
            Assert.Equal(new[] { true, true }, States());
            Assert.False(SamePixels(images[0], originals[0]));
            Assert.True(SamePixels(images[1], originals[1]));
            Assert.True(p.EdsProcessingCompleted);

            p.EdsAnalysisParameters.NormalizeMaps = false;
            test.Host.Jobs.QueueJob(new EdsReprocessingJob(layer));
            Assert.Equal(1, test.Host.Jobs.RunQueuedJobs());
            // Turning normalization off and reprocessing clears each tile's Normalized state and
            // restores every image exactly to its original pixels.
            Assert.Equal(new[] { false, false }, States());
            Assert.All(Enumerable.Range(0, images.Length), i => Assert.True(SamePixels(images[i], originals[i])));
            Assert.False(p.EdsAnalysisParametersProcessed.NormalizeMaps);
        }

        [Fact]
        public void Statistics_ReadBackTileAndTileSetCountsAndDeadTime()
        {
            using var test = new TestHost(microscopeConnected: true);
            var layer = test.CreateEdsLayer(1, 2, 26);
            var p = test.Parameters(layer);
            p.NumberOfFrames = 2;
            p.DwellTimeInSeconds = 2e-5;

            test.Sem.AcquireTileSet(layer, CancellationToken.None);

            var statistics = test.Plugin.StatisticsService;
            long sum = 0;
            foreach (var tile in layer.Tiles)
            {
                var tileStatistics = statistics.GetStatisticsForTile(layer, tile);
                var counts = tileStatistics.EdsCounts.Tile;
                Assert.True(counts.AcquiredCounts > 0);
                // Two frames were scanned, so CountsPerFrame is half the counts in integer
                // division; for example, 1001 counts give 500.
                Assert.Equal(counts.AcquiredCounts / 2, counts.CountsPerFrame);
                sum += counts.AcquiredCounts;
                var yml = File.ReadAllText(Path.Combine(TileFolder(test, layer, tile), "metadata.yml"));
                // Reads the first number after "key: " in the tile's metadata.yml, using invariant
                // culture so the decimal point parses the same everywhere.
                double Value(string key) => double.Parse(Regex.Match(yml, key + @": (\S+)").Groups[1].Value, CultureInfo.InvariantCulture);
                // The dead-time ratio is rounded to four places and then made a percentage. For
                // example, 0.012345 becomes 0.0123 and then 1.23, which is compared to six decimal
                // places.
                Assert.Equal(Math.Round(Value("dead_time") / Value("real_time"), 4) * 100, tileStatistics.DetectorDeadTime, 6);
            }

            var tileSet = statistics.GetCountStatisticsForTileLayer(layer);
            Assert.Equal(layer.Guid, tileSet.TileLayerGuid);
            // Two tiles, so the tile-set average is the sum halved in integer division.
            Assert.Equal((sum, sum / 2), (tileSet.EdsCounts.TileSet.CountSum, tileSet.EdsCounts.TileSet.AverageCountsPerTile));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DetectorLogging_ReachesTheHostLog(bool diagnosticLogging)
        {
            using var test = new TestHost(microscopeConnected: true, diagnosticLogging: diagnosticLogging);
            // Element 1 is requested alongside iron so that the analysis library raises a warning
            // to check for.
            var layer = test.CreateEdsLayer(1, 1, 1, 26); // hydrogen has no X-ray line: the library warns

            test.Sem.AcquireTileSet(layer, CancellationToken.None);

            var entries = test.Host.Logging.Entries.Where(e => e.Source == typeof(ChemiSemSalLogger)).ToList();
            Assert.All(entries, e => Assert.StartsWith("ChemiSemSal: ", e.Message));
            Assert.Contains(entries, e => e.Level == LogLevel.Warning && e.Message.Contains("Element 1 "));
            // Warnings always reach the log, while Debug and Info calls appear only with
            // diagnostic logging on.
            Assert.Equal(diagnosticLogging ? new[] { "Debug", "Info", "Warning" } : new[] { "Warning" }, entries.Select(e => e.MethodName).Distinct().OrderBy(m => m));
            // Debug and Info messages go to the host log at Trace level, not at their own levels.
            Assert.All(entries.Where(e => e.MethodName is "Debug" or "Info"), e => Assert.Equal(LogLevel.Trace, e.Level));
        }
    }
}
