/*
 * Checks ConstructElementListEntries of the concentration service, which yields one entry per
 * element with tile and tile-set concentrations, a gradient percentage and colours. One test
 * acquires a tile through the simulated SEM and reads the entries of that tile. The other writes
 * channel metadata on an image layer by hand and checks how MaxValue, Normalized and
 * MaxNormalizationFactor turn into percentages and a darkened gradient colour.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.Various;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Xunit;

namespace Maps.Plugin.ChemiSem.Manager.Tests
{
    public class ConcentrationTests
    {
        [Fact]
        public async Task Concentration_ListForTileOfTileLayer()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 2, 26, 29, 14);
            // Quant maps are on and only tile [0,0] is queued, so only that tile holds data after
            // the acquisition.
            test.Parameters(layer).EdsAnalysisParameters.ProcessQuantMap = true;
            layer.Tiles[0, 0].Queued = true;
            test.Sem.AcquireTileSet(layer, CancellationToken.None);

            var list = await test.Plugin.ConcentrationService.ConstructElementListEntries(layer, layer.Tiles[0, 0]);

            Assert.Equal(new[] { "Cu", "Fe", "Si" }, list.Select(e => e.ElementName).OrderBy(n => n));
            // Entries come sorted by descending tile-set concentration.
            Assert.Equal(list.OrderByDescending(e => e.TileSetConcentration), list);
            Assert.Contains(list, e => e.TileConcentration > 0);
            var channels = test.Plugin.ChannelsManager.GetElementChannelsForMap(layer, EdsMapType.Quant);
            Assert.All(list, e =>
            {
                // the only acquired tile holds the tile-set maximum; nothing is normalized
                Assert.Equal(e.TileSetConcentration, e.TileConcentration);
                Assert.Equal(100, e.GradientConcentration);
                // The gradient colour is the quant channel's colour; the element name is parsed
                // back through the Element enum to find its channel.
                Assert.Equal(channels[(int)System.Enum.Parse(typeof(Element), e.ElementName)].IntensityColor, e.GradientColor);
            });
            // Tile [0,1] was never acquired, so its list is empty.
            Assert.Empty(await test.Plugin.ConcentrationService.ConstructElementListEntries(layer, layer.Tiles[0, 1]));
        }

        [Fact]
        public async Task Concentration_ListForImageLayer()
        {
            using var test = new TestHost();
            var image = test.Host.CreateImageLayer("Image");
            var analysis = new EdsAnalysisParameters { Elements = new List<int> { 28, 26, 29, 14 }, ProcessQuantMap = true };
            // Channels are prepared straight on the image layer; nothing is acquired, and all
            // values come from the metadata set below.
            test.Plugin.ChannelsManager.PrepareTileLayerChannelsIfNeeded(image, analysis);
            var channels = test.Plugin.ChannelsManager.GetElementChannelsForMap(image, EdsMapType.Quant);
            // Metadata is stored as strings; a null factor leaves MaxNormalizationFactor unset.
            void SetMetadata(int element, string maxValue, string normalized, string factor)
            {
                channels[element].SetMetadata("MaxValue", maxValue);
                channels[element].SetMetadata("Normalized", normalized);
                if (factor != null)
                    channels[element].SetMetadata("MaxNormalizationFactor", factor);
            }

            // Only Cu and Fe come out: element 14 is marked not normalized and element 28 has no
            // factor. MaxValue becomes a percentage, so 0.6 gives 60 for Cu and 0.2 gives 20 for
            // Fe, listed largest first.
            SetMetadata(26, "0.2", "True", "0.5");
            SetMetadata(29, "0.6", "True", "1");
            SetMetadata(14, "0.9", "False", "1");
            SetMetadata(28, "0.4", "True", null);

            var list = await test.Plugin.ConcentrationService.ConstructElementListEntries(image, null);

            Assert.Equal(new[] { "Cu", "Fe" }, list.Select(e => e.ElementName));
            Assert.Equal(new[] { 60d, 20d }, list.Select(e => e.TileConcentration));
            Assert.Equal(new[] { 60d, 20d }, list.Select(e => e.TileSetConcentration));
            Assert.Equal(channels[26].IntensityColor, list[1].ElementColor);
            // Fe's gradient colour is its channel colour multiplied by its factor 0.5.
            Assert.Equal(ColorUtilities.Multiply(channels[26].IntensityColor, 0.5f), list[1].GradientColor);
        }
    }
}
