/*
 * Checks the injectables the plugin hands to the SEM host: tile-set and layer validation, time and
 * disk-space estimation, acquisition info, and statistics-based space estimates. Each test takes
 * an injectable from TestHost, changes layer parameters and checks the returned values and the
 * events raised. Queue marks every tile for acquisition, and LargeTileLayer builds a layer whose
 * sizes and dwell time make the time arithmetic exact.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fei.Applications.Perseus.Base.Types;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Interfaces;
using Xunit;

namespace Maps.Plugin.ChemiSem.Manager.Tests
{
    public class InjectableTests
    {
        [Fact]
        public void Validation_CanAcquireRefusesWhenEdsUnavailable()
        {
            // With the microscope connected, the detector is available and acquisition is allowed
            // with no reason given.
            using var test = new TestHost(microscopeConnected: true);
            var layer = test.CreateEdsLayer(1, 1, 26);
            var validation = test.Injectable<IExternalTileSetValidation>();
            Assert.True(validation.CanAcquire(layer.Guid, out var reason));
            Assert.Null(reason);

            // After disposal CanAcquire refuses with a reason, and turning EDS acquisition off
            // makes the layer acquirable again.
            test.Plugin.Dispose(); // closes the detector connection
            Assert.False(validation.CanAcquire(layer.Guid, out reason));
            Assert.Equal("EDS is not available", reason);
            test.Parameters(layer).PerformEdsAcquisition = false;
            Assert.True(validation.CanAcquire(layer.Guid, out _));
        }

        [Fact]
        public void Validation_SquareScanResolutionsFilteredWhileEdsOn()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 1, 26);
            var validation = test.Injectable<IExternalTileSetValidation>();
            var sizes = new List<Size> { new(512, 512), new(768, 512), new(1024, 1024) };
            // While EDS is on, the square resolutions are dropped and only 768 x 512 stays; each
            // call gets a copy, so sizes still holds all three for the second assertion.
            Assert.Equal(new[] { new Size(768, 512) }, validation.FilterScanResolutionsIfNeeded(layer.Guid, sizes.ToList()));
            test.Parameters(layer).PerformEdsAcquisition = false;
            Assert.Equal(sizes, validation.FilterScanResolutionsIfNeeded(layer.Guid, sizes.ToList()));
        }

        [Fact]
        public void Validation_RequestedOnWatchedLayerChange()
        {
            using var test = new TestHost();
            var validation = test.Injectable<IChemiSemTileLayerValidation>();
            var requested = new List<Guid>();
            validation.ValidationRequested += (_, guid) => requested.Add(guid);
            var first = test.CreateEdsLayer(1, 1, 26);
            var second = test.CreateEdsLayer(1, 1, 26);

            // Watching the second layer stops watching the first, so frames set to 3 on the first
            // is not reported, and after the unwatch the second layer's frame change is not
            // reported either.
            validation.WatchOverTileLayer(first);
            test.Parameters(first).NumberOfFrames = 2;
            validation.WatchOverTileLayer(second);
            test.Parameters(first).NumberOfFrames = 3;
            test.Parameters(second).EdsAnalysisParameters.NormalizeMaps = true;
            validation.UnWatchCurrentTileLayer();
            test.Parameters(second).NumberOfFrames = 2;

            // an analysis change comes under its own name and as EdsAnalysisParameters
            Assert.Equal(new[] { first.Guid, second.Guid, second.Guid }, requested);
        }

        [Fact]
        public void TimeEstimation_ForTileAndChangedForSelectedLayer()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 1, 26);
            var other = test.CreateEdsLayer(1, 1, 26);
            var estimation = test.Injectable<IExternalTileTimeEstimation>();
            var changed = new List<Guid>();
            estimation.TimeEstimationChanged += (_, guid) => changed.Add(guid);

            // Four changes on the selected layer each report it: dwell time, combining on,
            // combining off and the element list. The other layer's dwell change comes while it is
            // unselected, and the frames change comes after the selection moved, so neither is
            // reported.
            test.Host.Selection.CurrentLayer = layer;
            test.Parameters(layer).DwellTimeInSeconds = 1e-3;
            test.Parameters(layer).CombineWithBseAcquisition = true;
            test.Parameters(layer).CombineWithBseAcquisition = false;
            test.Parameters(layer).EdsAnalysisParameters.Elements = new List<int> { 26, 29 };
            test.Parameters(other).DwellTimeInSeconds = 1e-3;
            test.Host.Selection.CurrentLayer = other;
            test.Parameters(layer).NumberOfFrames = 2;

            Assert.Equal(Enumerable.Repeat(layer.Guid, 4), changed);

            // Turning EDS off on the now-selected layer reports it, and its tile time drops to
            // zero.
            test.Parameters(other).PerformEdsAcquisition = false;
            Assert.Equal(other.Guid, changed.Last());
            Assert.Equal(0, estimation.GetEstimatedTimeForTile(other.Guid).TotalSeconds);
        }

        // Tile 1000 x 1000, separate scan 500 x 250 at 1 us (0.125 s), 3 elements (factor 0.5).
        [Theory]
        [InlineData(false, true, false, 0.2)]     // 0.125 + 0.05 + 0.05 x 0.5
        [InlineData(false, false, true, 0.225)]   // 0.125 + 0.05 + 0.05 x 0.5 x 2
        [InlineData(true, true, true, 0.225)]     // tile resolution, no dwell: 0.1 + 0.1 x 0.5 x 2.5
        [InlineData(false, false, false, 0.125)]  // phase maps only: no processing time
        public void TileTime_CombinedOrStandaloneAndMapTypes(bool combined, bool count, bool quant, double seconds)
        {
            using var test = new TestHost();
            var layer = LargeTileLayer(test, combined, count, quant);
            // Compared to three decimal places.
            Assert.Equal(seconds, test.Injectable<IExternalTileTimeEstimation>().GetEstimatedTimeForTile(layer.Guid).TotalSeconds, 3);
        }

        [Fact]
        public async Task DiskSpaceEstimation_RawAndMapsPerLayer_ZeroWhenEdsOff()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 2, 26, 29);
            // Two planes double the map size of each tile.
            layer.Planes = 2;
            var other = test.CreateEdsLayer(1, 1, 26);
            Queue(layer);
            var parameters = test.Parameters(layer);
            parameters.EdsAnalysisParameters.StoreEdsData = true;
            var estimation = test.Injectable<IExternalDiskSpaceEstimation>();
            var changes = 0;
            estimation.DiskSpaceEstimationChanged += (_, _) => changes++;

            var maps = await test.Plugin.TileLayerManager.GetTotalSpaceEstimationForEdsMaps(layer, parameters, false);
            var raw = await test.Plugin.TileLayerManager.GetRawEdsDataSpaceEstimation(layer, parameters);

            // Each of the two estimation calls raises DiskSpaceEstimationChanged once.
            Assert.Equal(2, changes);
            // 16 x 16 bytes x 2 planes x 2 tiles x 2 elements, half after compression
            Assert.Equal((16 * 16 * 2 * 2 * 2 / 2, true), (maps.Count, raw > 0));
            // The layer's total is its map size plus its raw size; the other layer has no queued
            // tile, so it estimates zero.
            Assert.Equal(maps.SizeOfAllMaps + raw, estimation.GetSpaceEstimation(layer).Total);
            Assert.Equal(0, estimation.GetSpaceEstimation(other).Total);
            parameters.PerformEdsAcquisition = false;
            Assert.Equal(0, estimation.GetSpaceEstimation(layer).Total);
        }

        [Fact]
        public async Task SpaceEstimator_StatisticsAfterAcquisitionUnlessReprocessing()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 1, 26, 29);
            var parameters = test.Parameters(layer);
            parameters.EdsAnalysisParameters.StoreEdsData = true;
            Queue(layer);
            var manager = test.Plugin.TileLayerManager;
            // Taken before any acquisition, so this size comes from the parameters alone.
            var fresh = (await manager.GetTotalSpaceEstimationForEdsMaps(layer, parameters, false)).Count;
            test.Sem.AcquireTileSet(layer, CancellationToken.None);

            // After the acquisition, statistics hold a recorded size that differs from the fresh
            // estimate. The estimate then returns that recorded size, unless the third argument is
            // true, which brings back the fresh one.
            var statistics = test.Plugin.StatisticsService.GetEstimatesForTileLayerFromStats(layer);
            var recorded = statistics.MapsEstimates[EdsMapType.Count].CompleteSizeEstimate;
            Assert.NotEqual(0, recorded);
            Assert.NotEqual(fresh, recorded);
            Assert.Equal(recorded, (await manager.GetTotalSpaceEstimationForEdsMaps(layer, parameters, false)).Count);
            Assert.Equal(fresh, (await manager.GetTotalSpaceEstimationForEdsMaps(layer, parameters, true)).Count);
            Assert.NotEqual(0, statistics.RawDataEstimate.CompleteSizeEstimate);
            Assert.Equal(statistics.RawDataEstimate.CompleteSizeEstimate, await manager.GetRawEdsDataSpaceEstimation(layer, parameters));
        }

        [Fact]
        public void AcquisitionInfo_ImagesToAcquireAndChangeEvent()
        {
            using var test = new TestHost();
            // A 3 x 1 layer with one queued tile, one acquired tile and one with neither flag.
            var layer = test.CreateEdsLayer(3, 1, 26, 29, 14);
            layer.Tiles[0, 0].Queued = true;
            layer.Tiles[1, 0].Acquired = true;
            var parameters = test.Parameters(layer);
            var info = test.Injectable<IExternalAcquisitionInfo>();
            var changes = 0;
            info.ExternalAcquisitionInfoChanged += (_, _) => changes++;

            parameters.EdsAnalysisParameters.ProcessQuantMap = true;
            parameters.DwellTimeInSeconds = 2e-6;
            // Two parameter changes raise the event only once.
            Assert.Equal(1, changes);
            // The expected count is written as 2 x 3 x 2; the 3 matches the layer's three
            // elements.
            Assert.Equal(2 * 3 * 2, info.NumberOfImagesToAcquire(layer));
            parameters.PerformEdsAcquisition = false;
            Assert.Equal(2, changes);
            Assert.Equal(0, info.NumberOfImagesToAcquire(layer));
        }

        /// <summary>
        /// Marks every tile as queued, so the estimates cover the whole layer.
        /// </summary>
        private static void Queue(ITileLayer layer)
        {
            foreach (var tile in layer.Tiles)
            {
                tile.Queued = true;
            }
        }

        /// <summary>
        /// A 1000 x 1000 tile with a separate 500 x 250 scan at 1 us dwell takes 500 x 250 x 1e-6 =
        /// 0.125 s. Phase maps are switched on only when count and quant are both off, so some map
        /// type is always processed.
        /// </summary>
        private static ITileLayer LargeTileLayer(TestHost test, bool combined, bool count, bool quant)
        {
            var layer = test.Host.CreateTileLayer("Large", PluginGuidsHolder.SemPluginGuid, 1, 1, 1000, 1000);
            test.Plugin.TileLayerManager.UpdateTileLayerForEds(layer);
            var parameters = test.Parameters(layer);
            parameters.PerformEdsAcquisition = true;
            parameters.CombineWithBseAcquisition = combined;
            parameters.DwellTimeInSeconds = 1e-6;
            parameters.ScanResolution = new ScanResolution(500, 250);
            var analysis = parameters.EdsAnalysisParameters;
            analysis.Elements = new List<int> { 26, 29, 14 };
            analysis.ProcessCountMap = count;
            analysis.ProcessQuantMap = quant;
            analysis.ProcessPhaseMap = !count && !quant;
            return layer;
        }
    }
}
