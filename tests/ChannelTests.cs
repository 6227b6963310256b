/*
 * Checks the channels manager and colour provider of the ChemiSEM plugin through a TestHost.
 * Prepare builds an EDS layer and runs PrepareTileLayerChannelsIfNeeded once. Each test then reads
 * or changes that layer and its analysis parameters and checks channel groups, colours, display
 * order, visibility and value ranges. Colours are expected in a fixed precedence: a colour set in
 * the analysis parameters, then a colour passed in, then an automatic or default one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Xunit;

namespace Maps.Plugin.ChemiSem.Manager.Tests
{
    public class ChannelTests
    {
        /// <summary>
        /// Pure primaries serve as explicit element colours, so an assertion can tell a colour set
        /// by hand from one picked automatically.
        /// </summary>
        private static readonly Color Red = Color.FromRgb(255, 0, 0), Green = Color.FromRgb(0, 255, 0), Blue = Color.FromRgb(0, 0, 255);

        // An EDS layer with count and quant maps of the elements, its channels prepared as before an acquisition.
        private static IEdsAnalysisParameters Prepare(TestHost test, out TileLayer layer, params int[] elements)
        {
            layer = test.CreateEdsLayer(1, 1, elements);
            var analysis = test.Parameters(layer).EdsAnalysisParameters;
            // With quant maps on, the layer gets both count and quant channels, and element 26 is
            // pinned to Red before preparation so both of its channels must show Red.
            analysis.ProcessQuantMap = true;
            analysis.ElementColors[26] = Red;
            test.Plugin.ChannelsManager.PrepareTileLayerChannelsIfNeeded(layer, analysis);
            return analysis;
        }

        [Fact]
        public void ElementChannels_OneGroupPerMapTypeWithSharedColoursRecolouredAndReset()
        {
            using var test = new TestHost();
            var analysis = Prepare(test, out var layer, 26, 29);
            var channels = test.Plugin.ChannelsManager;
            var count = channels.GetElementChannelsForMap(layer, EdsMapType.Count);
            var quant = channels.GetElementChannelsForMap(layer, EdsMapType.Quant);

            // Two map types give two groups, each holding one channel per element, so two channels
            // in each.
            Assert.Equal(2, layer.ChannelGroups.Count);
            Assert.Equal(new[] { 26, 29 }, count.Keys.OrderBy(k => k));
            Assert.Equal(new[] { 26, 29 }, quant.Keys.OrderBy(k => k));
            Assert.Equal(Red, count[26].IntensityColor);
            Assert.Equal(Red, quant[26].IntensityColor);
            // Element 29 has no explicit colour and gets an automatic one, which its count and
            // quant channels then share.
            Assert.NotEqual(Red, count[29].IntensityColor);
            Assert.Equal(count[29].IntensityColor, quant[29].IntensityColor);
            // Display orders are numbered from 1 across both groups, count channels first, with no
            // gaps or repeats.
            Assert.Equal(new[] { 1, 2, 3, 4 }, count.Values.Concat(quant.Values).Select(c => c.DisplayOrder));
            // Exactly one group is visible after preparation, and it is the quant group.
            Assert.Equal(channels.GetChannelGroup(layer, analysis, EdsMapType.Quant), Assert.Single(layer.ChannelGroups, g => g.IsVisible));

            analysis.ElementColors[29] = Blue;
            // The references taken before recolouring see Blue afterwards, so recolouring changes
            // the existing channel objects.
            channels.RecolorChannels(layer, analysis);
            Assert.Equal(Blue, count[29].IntensityColor);
            Assert.Equal(Blue, quant[29].IntensityColor);

            // After a reset, one channel definition remains and every group is gone.
            channels.ResetChannels(layer);
            Assert.Single(layer.ChannelDefinitions);
            Assert.Empty(layer.ChannelGroups);
        }

        [Fact]
        public void ElementChannels_FollowElementsAndMapTypesKeepingColours()
        {
            using var test = new TestHost();
            var analysis = Prepare(test, out var layer, 26, 29);
            var channels = test.Plugin.ChannelsManager;
            // The automatic colour is captured before the change to check that an element kept
            // across a second preparation keeps it.
            var colour = channels.GetElementChannelsForMap(layer, EdsMapType.Count)[29].IntensityColor;
            analysis.Elements = new List<int> { 29, 30 };
            analysis.ProcessQuantMap = false;

            // The second preparation must reconcile the channels with the new element list (26
            // dropped, 30 added) and with quant maps now off.
            channels.PrepareTileLayerChannelsIfNeeded(layer, analysis);

            var count = channels.GetElementChannelsForMap(layer, EdsMapType.Count);
            Assert.Equal(new[] { 29, 30 }, count.Keys.OrderBy(k => k));
            Assert.Null(channels.GetChannelGroup(layer, analysis, EdsMapType.Quant));
            // Three definitions: the two count channels plus the single one that also survives a
            // reset in the test above.
            Assert.Equal(3, layer.ChannelDefinitions.Count);
            Assert.Equal(colour, count[29].IntensityColor);
            Assert.NotEqual(colour, count[30].IntensityColor);
        }

        [Fact]
        public void ChannelGroups_ShowingOneMapTypeHidesTheOthers()
        {
            using var test = new TestHost();
            var analysis = Prepare(test, out var layer, 26);
            var channels = test.Plugin.ChannelsManager;
            var count = channels.GetChannelGroup(layer, analysis, EdsMapType.Count);
            var quant = channels.GetChannelGroup(layer, analysis, EdsMapType.Quant);
            // A group made directly on the layer, used to check that the visibility rule touches
            // only the manager's map-type groups.
            var own = layer.CreateChannelGroup();
            layer.AddChannelGroup(own);

            // Showing the count group hides the quant group; hiding count again does not bring
            // quant back.
            count.IsVisible = true;
            Assert.False(quant.IsVisible);
            Assert.True(own.IsVisible);
            count.IsVisible = false;
            Assert.False(quant.IsVisible);

            // A new group of a higher-priority map type wins over the one shown.
            count.IsVisible = true;
            // Turning on phase maps and preparing again adds a phase group that is shown and hides
            // the count group, even though count was shown by hand.
            analysis.ProcessPhaseMap = true;
            channels.PrepareTileLayerChannelsIfNeeded(layer, analysis);
            Assert.True(channels.GetChannelGroup(layer, analysis, EdsMapType.Phase).IsVisible);
            Assert.False(count.IsVisible);
        }

        [Theory]
        [InlineData(false, 255)]
        [InlineData(true, 65535)]
        public void ElementChannels_TakeTheRangeOfTheLayerPixelFormat(bool sixteenBit, int max)
        {
            using var test = new TestHost();
            // sixteenBit picks the pixel format of a 1 x 1 layer of 16 x 16 tiles.
            var layer = test.Host.CreateTileLayer("Tiles", PluginGuidsHolder.SemPluginGuid, 1, 1, 16, 16, sixteenBit);
            test.Plugin.TileLayerManager.UpdateTileLayerForEds(layer);
            var analysis = test.Parameters(layer).EdsAnalysisParameters;
            analysis.Elements = new List<int> { 26 };
            analysis.ProcessCountMap = true;

            test.Plugin.ChannelsManager.PrepareTileLayerChannelsIfNeeded(layer, analysis);

            // MaxValue is read through ChannelDefinition: 255 for 8-bit (2^8 - 1) and 65535 for
            // 16-bit (2^16 - 1).
            var channel = (ChannelDefinition)test.Plugin.ChannelsManager.GetElementChannelsForMap(layer, EdsMapType.Count)[26];
            Assert.Equal(max, channel.MaxValue);
        }

        [Fact]
        public void ColorProvider_ExplicitBeforeAssignedBeforeAutomaticOrDefault()
        {
            using var test = new TestHost();
            var provider = test.Plugin.ColorProvider;
            // Fresh parameters, not attached to any layer, so only the colour set here is
            // explicit.
            var analysis = new EdsAnalysisParameters();
            analysis.ElementColors[26] = Red;

            Assert.Equal(Red, provider.GetElementColor(Element.Fe, analysis));
            // Cu has no explicit colour, so the fixed colour assigned to that element comes back.
            Assert.Equal(Color.FromRgb(0xF2, 0x3A, 0x67), provider.GetElementColor(Element.Cu, analysis));
            // An element value with neither an explicit nor an assigned colour falls back to
            // White.
            Assert.Equal(Colors.White, provider.GetElementColor((Element)120, analysis));

            // 26 keeps its explicit Red over the passed Blue, 29 takes the passed Green, and 30
            // has neither, so it gets an automatic colour distinct from both.
            var colours = provider.GetElementColors(new[] { 26, 29, 30 }, analysis, new Dictionary<int, Color> { [26] = Blue, [29] = Green });
            Assert.Equal(Red, colours[26]);
            Assert.Equal(Green, colours[29]);
            Assert.DoesNotContain(colours[30], new[] { Red, Green });
        }
    }
}
