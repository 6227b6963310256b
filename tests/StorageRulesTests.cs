/*
 * Pins down the storage and parameter rules of the EDS plug-in. These include which maps a tile's
 * processing token still vouches for and what EdsAnalysisParameters.CompareTo reports after a
 * change. Other tests cover how scan resolution, tile time and pixel size are derived, and how
 * dead time and concentrations are read under a decimal-comma culture. The rest cover how count
 * and size statistics are kept and how tile folders are named, emptied and moved. Most tests build
 * a real EdsDataStorageService on a TestHost's temporary project folder and check the files it
 * writes with System.IO directly.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Fei.Applications.Perseus.Base.Types;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager.Eds_statistics_implementations;
using Maps.Plugin.ChemiSem.Manager.Eds_statistics_interfaces;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using SystemWrapper.IO;
using Xunit;

namespace Maps.Plugin.ChemiSem.Manager.Tests
{
    public class StorageRulesTests
    {
        /// <summary>
        /// A storage service over the real file-system wrappers, rooted in the test host's
        /// configuration.
        /// </summary>
        static EdsDataStorageService Storage(TestHost test) =>
            new EdsDataStorageService(test.Host.Configuration, new PathWrap(), new DirectoryWrap(), new FileWrap(), test.Host.Logging, test.Host.Layers);

        /// <summary>
        /// A fully set analysis with every map type on; each call makes a fresh instance, so one
        /// side of a comparison can be changed without touching the other.
        /// </summary>
        static EdsAnalysisParameters Analysis() => new EdsAnalysisParameters
        {
            Elements = new List<int> { 26, 29 },
            ElementColors = new Dictionary<int, Color> { [26] = Colors.White, [29] = Color.FromRgb(255, 0, 0) },
            ProcessCountMap = true,
            ProcessQuantMap = true,
            ProcessPhaseMap = true,
            CountMapBinning = 2,
            QuantMapsType = QuantMapsType.WeightPercentage,
            SegmentationType = SegmentationType.Regular,
            StoreEdsData = true
        };

        /// <summary>
        /// Each row names a change between the parameters a tile was processed with and the current
        /// ones, then the expected validity of its count, quant and phase maps.
        /// </summary>
        [Theory]
        [InlineData("same", true, true, true)]
        [InlineData("no token", false, false, false)]
        [InlineData("unreadable token", false, false, false)]
        [InlineData("element order", false, false, false)]
        [InlineData("binning", false, true, true)]
        [InlineData("quant type", true, false, true)]
        public void ProcessingToken_TellsWhichMapsAreStillValid(string change, bool count, bool quant, bool phase)
        {
            using var test = new TestHost();
            var storage = Storage(test);
            var layer = test.CreateEdsLayer(1, 1, 26);
            var tile = layer.Tiles[0, 0];
            var made = Analysis();
            var current = Analysis();
            switch (change)
            {
                // Swapping element order counts as a change of elements, so no map stays valid.
                case "element order": current.Elements = new List<int> { 29, 26 }; break;
                // Binning only touches count maps, so quant and phase stay valid.
                case "binning": current.CountMapBinning = 4; break;
                // The quant type only touches quant maps.
                case "quant type": current.QuantMapsType = QuantMapsType.AtomicPercentage; break;
                case "segmentation": current.SegmentationType = SegmentationType.ObjectBased; break;
            }

            var folder = storage.GetOrCreateTileEdsDataFolderPath(layer, tile);
            if (change != "no token")
            {
                // The token records the parameters the tile was processed with, as
                // tileProcessed.xml in the tile folder.
                storage.CreateEdsProcessingToken(layer, tile, made);
            }

            if (change == "unreadable token")
            {
                // Overwrites the token with one lacking most fields; such a token vouches for no
                // map.
                File.WriteAllText(Path.Combine(folder, "tileProcessed.xml"), "<Parameters><Elements>26;29</Elements></Parameters>");
            }

            storage.CheckEdsProcessingToken(layer, tile, current, out var countMade, out var quantMade, out var phaseMade);
            // Compared as a tuple, so a failure shows all three flags at once.
            Assert.Equal((count, quant, phase), (countMade, quantMade, phaseMade));
        }

        /// <summary>
        /// Each row: a change to the current parameters, whether CompareTo still reports them
        /// equal, and whether any map needs reprocessing.
        /// </summary>
        [Theory]
        [InlineData("same", true, false)]
        [InlineData("colour", false, false)]
        [InlineData("raw data not stored", false, false)]
        [InlineData("element order", false, true)]
        [InlineData("count map off", false, true)]
        [InlineData("binning", false, true)]
        [InlineData("segmentation", false, true)]
        [InlineData("normalize", false, true)]
        public void CompareTo_TellsWhatNeedsReprocessing(string change, bool equal, bool reprocess)
        {
            var current = Analysis();
            switch (change)
            {
                // A colour change makes the parameters unequal without asking for any map to be
                // made again.
                case "colour": current.ElementColors[26] = Color.FromRgb(1, 1, 1); break;
                // Turning off raw-data storage is no reprocess; it only raises
                // DeleteEdsDataRequested, as the assertion below checks for this row alone.
                case "raw data not stored": current.StoreEdsData = false; break;
                case "element order": current.Elements = new List<int> { 29, 26 }; break;
                case "count map off": current.ProcessCountMap = false; break;
                case "binning": current.CountMapBinning = 1; break;
                case "segmentation": current.SegmentationType = SegmentationType.ObjectBased; break;
                // Switching normalization on does require the maps to be made again.
                case "normalize": current.NormalizeMaps = true; break;
            }

            var result = current.CompareTo(Analysis());
            Assert.Equal((equal, reprocess), (result.Equal, result.AnyReprocessRequested));
            Assert.Equal(change == "raw data not stored", result.DeleteEdsDataRequested);
            Assert.False(result.NotProcessed);
            // Comparing with null means nothing has been processed yet, and that is never reported
            // as equal.
            Assert.True(current.CompareTo(null).NotProcessed);
            Assert.False(current.CompareTo(null).Equal);
        }

        [Theory]
        [InlineData(false, false, 16, 12)] // standalone without one: the tile's
        public void ScanResolutionAndTileTime_FollowTheAcquisitionMode(bool combined, bool ownResolution, int width, int height)
        {
            // With neither combined acquisition nor an own resolution, GetScanResolution falls
            // back to the tile's 16 × 12 passed in.
            var parameters = new EdsParameters
            {
                CombineWithBseAcquisition = combined,
                ScanResolution = ownResolution ? new ScanResolution(8, 6) : null,
                DwellTimeInSeconds = 1e-5,
                NumberOfFrames = 3
            };

            var resolution = parameters.GetScanResolution(16, 12);
            Assert.Equal((width, height), (resolution.Width, resolution.Height));
            // Tile time is dwell × frames × pixels: 1e-5 × 3 × 16 × 12 = 5.76e-3 s.
            Assert.Equal(1e-5 * 3 * width * height, parameters.CalculateTileAcquisitionTimeInSeconds(16, 12), 12);
            // The maps are made at the map resolution, else at the tile's, whatever was scanned.
            Assert.Equal(1e-3 / 16, parameters.CalculateEdsPixelSizeInMeters(1e-3, 16, 12), 15);
            // Pixel size divides 1e-3 m by the map width: 16 pixels without a map resolution give
            // 6.25e-5 m, and 4 pixels with one give 2.5e-4 m.
            parameters.EdsAnalysisParameters.MapResolution = new ScanResolution(4, 3);
            Assert.Equal(1e-3 / 4, parameters.CalculateEdsPixelSizeInMeters(1e-3, 16, 12), 15);
        }

        /// <summary>
        /// Every row expects 0: a spectrum without dead_time, a file with no spectrum section, YAML
        /// that does not parse, and no metadata file.
        /// </summary>
        [Theory]
        [InlineData("spectrum:\n  real_time: 2.0\n", 0)]
        [InlineData("other: 1\n", 0)]
        [InlineData("spectrum: [unclosed\n", 0)]
        [InlineData(null, 0)]
        public void DeadTime_IsPercentOfRealTimeFromTileMetadata(string metadata, double expected)
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 1, 26);
            // The tile folder path comes from AcquisitionTests' helper, and metadata.yml is
            // written there.
            var folder = Directory.CreateDirectory(AcquisitionTests.TileFolder(test, layer, layer.Tiles[0, 0])).FullName;
            if (metadata != null)
            {
                File.WriteAllText(Path.Combine(folder, "metadata.yml"), metadata);
            }

            Assert.Equal(expected, test.Plugin.StatisticsService.GetStatisticsForTile(layer, layer.Tiles[0, 0]).DetectorDeadTime, 6);
        }

        [Fact]
        public async Task Numbers_ReadTheSameUnderADecimalCommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Both the current and the default thread culture are set, so work the awaited call
            // below may run on other threads also sees de-DE.
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                using var test = new TestHost();
                var layer = test.CreateEdsLayer(1, 1, 26);
                var folder = Directory.CreateDirectory(AcquisitionTests.TileFolder(test, layer, layer.Tiles[0, 0])).FullName;
                // Dead time as a percentage of real time is 0.246912 / 2.0 × 100 = 12.3456,
                // expected as 12.35, so the value is rounded to two places.
                File.WriteAllText(Path.Combine(folder, "metadata.yml"), "spectrum:\n  real_time: 2.0\n  dead_time: 0.246912\n");
                Assert.Equal(12.35, test.Plugin.StatisticsService.GetStatisticsForTile(layer, layer.Tiles[0, 0]).DetectorDeadTime, 6);

                var image = test.Host.CreateImageLayer("Image");
                test.Plugin.ChannelsManager.PrepareTileLayerChannelsIfNeeded(image, new EdsAnalysisParameters { Elements = new List<int> { 29 }, ProcessQuantMap = true });
                var channel = test.Plugin.ChannelsManager.GetElementChannelsForMap(image, EdsMapType.Quant)[29];
                // Metadata is kept as strings with a decimal point, which the concentration
                // service must parse the same way under de-DE.
                channel.SetMetadata("MaxValue", "0.04");
                channel.SetMetadata("Normalized", "True");
                channel.SetMetadata("MaxNormalizationFactor", "0.5");
                var list = await test.Plugin.ConcentrationService.ConstructElementListEntries(image, null);
                Assert.Equal(4d, list.Single().TileConcentration);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                // Clears the default culture so threads created later do not inherit de-DE.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void CountStatistics_AReacquiredTileReplacesItsCounts()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 2, 26);
            // Four frames, so counts per frame are a quarter of the acquired counts.
            test.Parameters(layer).NumberOfFrames = 4;
            var (first, second) = (layer.Tiles[0, 0], layer.Tiles[0, 1]);
            Directory.CreateDirectory(AcquisitionTests.TileFolder(test, layer, first));
            Directory.CreateDirectory(AcquisitionTests.TileFolder(test, layer, second));
            var statistics = test.Plugin.StatisticsService;

            first.Acquired = true;
            statistics.WriteAndUpdateStats(layer, first, 1000);
            second.Acquired = true;
            statistics.WriteAndUpdateStats(layer, second, 3000);
            // Writing the first tile again replaces its 1000 counts with 500 instead of adding:
            // the sum is 500 + 3000 = 3500, the average over two tiles 1750, and that tile has 500
            // / 4 = 125 per frame.
            statistics.WriteAndUpdateStats(layer, first, 500);

            var tileSet = statistics.GetCountStatisticsForTileLayer(layer).EdsCounts.TileSet;
            Assert.Equal((3500L, 1750L), (tileSet.CountSum, tileSet.AverageCountsPerTile));
            var tile = statistics.GetStatisticsForTile(layer, first).EdsCounts.Tile;
            Assert.Equal((500L, 125L), (tile.AcquiredCounts, tile.CountsPerFrame));
        }

        [Fact]
        public void SizeEstimates_RoundTripThroughTheTileSetFile()
        {
            using var test = new TestHost();
            var storage = Storage(test);
            var layer = test.CreateEdsLayer(1, 1, 26);
            // Flattens an estimate set into one string: the pyramid estimate, then acquired and
            // complete sizes for each map type in key order, then those for raw data.
            string Values(IEdsSizeStatistics s) => string.Join(",", s.MapsEstimates.OrderBy(m => m.Key).Select(m => m.Value).Append(s.RawDataEstimate)
                .SelectMany(e => new[] { e.AcquiredDataSize, e.CompleteSizeEstimate }).Prepend(s.PyramidEstimate));
            // With no file written yet, reading gives the same values as a new EdsSizeStatistics.
            Assert.Equal(Values(new EdsSizeStatistics()), Values(storage.ReadEdsSizeEstimate(layer)));

            // Creates the layer's EDS data folder before the estimates are saved.
            storage.GetOrCreateTileEdsDataFolderPath(layer, layer.Tiles[0, 0]);
            var saved = new EdsSizeStatistics { PyramidEstimate = 1 };
            // Every size gets a distinct value, 2, 3, 4 and so on, so a swapped field would show
            // in the string.
            long value = 2;
            foreach (var estimate in saved.MapsEstimates.Values.Append(saved.RawDataEstimate))
            {
                estimate.AcquiredDataSize = value++;
                estimate.CompleteSizeEstimate = value++;
            }

            storage.SaveSizeEstimates(layer, saved);
            Assert.Equal(Values(saved), Values(storage.ReadEdsSizeEstimate(layer)));
        }

        [Fact]
        public void TileFolders_AreNamedRowFirstOneBasedWithMapsByType()
        {
            using var test = new TestHost();
            var storage = Storage(test);
            // 12 columns by 5 rows; Tiles[11, 4] is the last column of the last row.
            var layer = test.Host.CreateTileLayer("Wide", PluginGuidsHolder.SemPluginGuid, 12, 5, 16, 16);
            var tile = layer.Tiles[11, 4];
            // Row first and one-based: row 4 becomes 005, column 11 becomes 012.
            var folder = Path.Combine(test.Host.Configuration.GetTileLayerDataFolder(layer), "ChemiSEM", "Tile_005_012");
            Assert.Equal(folder, storage.GetTileEdsDataFolderPath(layer, tile));
            // Map files sit in a per-type subfolder and are named by type, element symbol and
            // atomic number.
            Assert.Equal(Path.Combine(folder, "CountMaps", "Count_Fe_26.tiff"), storage.GetTileElementMapImagePath(layer, tile, 26, EdsMapType.Count));
            Assert.Equal(Path.Combine(folder, "QuantMaps", "Quant_Cu_29.tiff"), storage.GetTileElementMapImagePath(layer, tile, 29, EdsMapType.Quant));
            Assert.Equal(Path.Combine(folder, "PhaseMaps"), storage.GetTileElementMapFolderPath(layer, tile, EdsMapType.Phase));
        }

        [Fact]
        public void TileRawData_SizeAndDeletionTouchOnlyTheStream()
        {
            using var test = new TestHost();
            var storage = Storage(test);
            var layer = test.CreateEdsLayer(1, 2, 26);
            var tile = layer.Tiles[0, 0];
            var folder = storage.GetOrCreateTileEdsDataFolderPath(layer, tile);
            // 123 bytes of raw data sit next to the token, and the reported size is 123, so only
            // stream.ced is counted.
            File.WriteAllBytes(Path.Combine(folder, "stream.ced"), new byte[123]);
            storage.CreateEdsProcessingToken(layer, tile, Analysis());
            Assert.Equal(123, storage.GetRawEdsDataSizeForTile(layer, tile));

            storage.DeleteTileEdsData(layer, tile);
            // The second tile has no folder; deleting its data must not throw.
            storage.DeleteTileEdsData(layer, layer.Tiles[0, 1]);

            Assert.Equal(0, storage.GetRawEdsDataSizeForTile(layer, tile));
            // Only the processing token is left in the folder.
            Assert.Equal(new[] { "tileProcessed.xml" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public void MoveEdsData_MovesTheTileFolderAndSkipsAMissingOne()
        {
            using var test = new TestHost();
            var storage = Storage(test);
            // 2 columns by 1 row, so Tiles[1, 0] is the second column.
            var layer = test.CreateEdsLayer(2, 1, 26);
            var from = storage.GetOrCreateTileEdsDataFolderPath(layer, layer.Tiles[0, 0]);
            File.WriteAllText(Path.Combine(from, "stream.ced"), "x");

            // Moves the folder of Tiles[0, 0] to column 1, row 0.
            storage.MoveEdsData(layer, from, 1, 0);
            // The source folder is already gone, so this second move is passed over without error.
            storage.MoveEdsData(layer, from, 0, 0);

            Assert.False(Directory.Exists(from));
            Assert.True(File.Exists(Path.Combine(storage.GetTileEdsDataFolderPath(layer, layer.Tiles[1, 0]), "stream.ced")));
        }
    }
}
