/*
 * Checks how the plugin follows layer operations done by the host: reset, resize, copy and project
 * opening. Each test acts through the host or an injectable, then inspects the EDS parameters,
 * channels, project settings or the ChemiSEM data folder on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Media;
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Interfaces;
using Xunit;

namespace Maps.Plugin.ChemiSem.Manager.Tests
{
    public class LayerTests
    {
        /// <summary>
        /// The per-layer folder that holds the EDS data.
        /// </summary>
        private static string EdsFolder(TestHost test, ITileLayer layer) =>
            Path.Combine(test.Host.Configuration.GetTileLayerDataFolder(layer), "ChemiSEM");

        /// <summary>
        /// Tile folder names use the 1-based row and column padded to three digits, e.g. row 0,
        /// column 1 gives Tile_001_002.
        /// </summary>
        private static string Name(ITile tile) => $"Tile_{tile.Row + 1:D3}_{tile.Column + 1:D3}";

        [Fact]
        public void Reset_ClearsStatusesChannelsAndEdsData()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 1, 26);
            // The acquisition creates the data folder and channel groups, so the reset has
            // something to clear.
            test.Sem.AcquireTileSet(layer, CancellationToken.None);
            Assert.True(Directory.Exists(EdsFolder(test, layer)));
            Assert.NotEmpty(layer.ChannelGroups);

            test.Host.Layers.ResetTileLayer(layer);

            var parameters = test.Parameters(layer);
            Assert.Null(parameters.EdsAnalysisParametersProcessed);
            Assert.False(parameters.EdsProcessingCompleted);
            Assert.Equal(0, parameters.ProcessedTiles);
            Assert.Single(layer.ChannelDefinitions);
            Assert.Empty(layer.ChannelGroups);
            Assert.False(Directory.Exists(EdsFolder(test, layer)));
        }

        // Tile folders of a 2x2 layer, each marked with its tile's old name, must follow their tiles as the host moves
        // them; folders of tiles that leave the grid are deleted.
        [Theory]
        [InlineData(1u, 1u, false, false)]
        [InlineData(1u, 1u, true, true)]
        [InlineData(3u, 3u, true, true)]
        public void Resize_KeepsEachTileFolderWithItsTileAndDeletesTheRest(uint columns, uint rows, bool left, bool up)
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(2, 2, 26);
            var root = EdsFolder(test, layer);
            var oldNames = new Dictionary<ITile, string>();
            foreach (var tile in layer.Tiles)
            {
                tile.Acquired = true;
                // Each folder gets an id file holding the tile's name from before the resize, so a
                // moved folder can be traced to its tile.
                oldNames[tile] = Name(tile);
                Directory.CreateDirectory(Path.Combine(root, Name(tile)));
                File.WriteAllText(Path.Combine(root, Name(tile), "id"), Name(tile));
            }

            test.Host.Layers.ResizeTileLayer(layer, columns, rows, left, up);

            // Each surviving tile pairs its new name with its old one; tiles added by the resize
            // are not in oldNames and should have no folder.
            var expected = layer.Tiles.Where(oldNames.ContainsKey).Select(t => $"{Name(t)}={oldNames[t]}").OrderBy(s => s);
            var actual = Directory.GetDirectories(root).Select(d => $"{Path.GetFileName(d)}={File.ReadAllText(Path.Combine(d, "id"))}");
            Assert.Equal(expected, actual.OrderBy(s => s));
        }

        [Fact]
        public void Copy_GivesTheNewTileSetItsOwnCopyOfTheEdsParameters()
        {
            using var test = new TestHost();
            var source = test.CreateEdsLayer(1, 1, 26, 29);
            var parameters = test.Parameters(source);
            parameters.NumberOfFrames = 3;
            parameters.EdsAnalysisParameters.ElementColors[26] = Color.FromRgb(255, 0, 0);
            parameters.EdsProcessingCompleted = true;
            var target = test.Host.CreateTileLayer("Copy", PluginGuidsHolder.SemPluginGuid, 1, 1, 16, 16);

            test.Injectable<IExternalTileSetCopyHandler>().Copy(source, target);

            var copy = test.Parameters(target);
            Assert.True(copy.PerformEdsAcquisition);
            Assert.Equal(3u, copy.NumberOfFrames);
            Assert.Equal(new[] { 26, 29 }, copy.EdsAnalysisParameters.Elements);
            Assert.Equal(Color.FromRgb(255, 0, 0), copy.EdsAnalysisParameters.ElementColors[26]);
            // The processing-completed flag is not carried over to the copy.
            Assert.False(copy.EdsProcessingCompleted);
            // Adding an element to the source afterwards leaves the copy at two, so the copy does
            // not share the source's list.
            parameters.EdsAnalysisParameters.Elements.Add(30);
            Assert.Equal(2, copy.EdsAnalysisParameters.Elements.Count);
        }

        [Fact]
        public void ProjectSettings_FollowTheCurrentProject()
        {
            using var test = new TestHost();
            var holder = test.Plugin.ProjectSettingsHolder;
            var changes = new List<string>();
            holder.ProjectSettingsChanged += (s, name) => changes.Add(name);
            // Settings are stored as PluginData/<plugin guid>.xml under the project folder.
            string Stored(string folder) => Path.Combine(folder, "PluginData", PluginGuidsHolder.Guid + ".xml");
            // The settings have no public property yet: raise their change as a property would.
            void Change(ChemiSemProjectSettings settings) => typeof(ChemiSemProjectSettings)
                .GetMethod("OnPropertyChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(settings, new object[] { "X" });

            var first = holder.ProjectSettings;
            // Repeated reads return the same instance while the project stays the same.
            Assert.Same(first, holder.ProjectSettings);
            // A property change saves the settings into the project folder and forwards the
            // property name to ProjectSettingsChanged.
            Change(first);
            Assert.True(File.Exists(Stored(test.Folder)));
            Assert.Contains("X", changes);

            var other = Path.Combine(test.Folder, "other");
            // Opening another project gives a new instance, and a change to the old instance is
            // not saved into the new project.
            test.Host.Application.OpenProject(other);
            Assert.NotSame(first, holder.ProjectSettings);
            Change(first);
            Assert.False(File.Exists(Stored(other)));

            // Reopening the first project loads a fresh instance instead of reusing the old one.
            test.Host.Application.OpenProject(test.Folder);
            Assert.NotNull(holder.ProjectSettings);
            Assert.NotSame(first, holder.ProjectSettings);
            // With no project open there are no settings.
            test.Host.Application.OpenProject(null);
            Assert.Null(holder.ProjectSettings);
        }
    }
}
