/*
 * Formats a tile layer, and optionally a tile, for messages. The output gives the display name and
 * Guid, then a 1-based row and column; for example, row 0, column 2 gives -[1, 3].
 */
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager
{
    public static class TileLayerExtensions
    {
        public static string IdentifyTileLayerAndTile(this ITileLayer tileLayer, ITile tile = null)
        {
            return $"'{tileLayer.DisplayName}' ({tileLayer.Guid})" + (tile != null ? $"-[{tile.Row + 1}, {tile.Column + 1}]" : "");
        }
    }
}
