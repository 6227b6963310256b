/*
 * Holds one count record for a single tile and one for a whole tile set, both created in the
 * constructor so neither starts null.
 */
using Maps.Plugin.ChemiSem.Manager.Eds_statistics;

namespace Maps.Plugin.ChemiSem.Manager.Eds_parameters
{
    public class EdsCounts : Interfaces.IEdsCounts
    {

        public EdsCounts()
        {
            Tile = new TileCounts();
            TileSet = new TileSetCounts();
        }

        public Interfaces.ITileCounts Tile { get; set; }

        public Interfaces.ITileSetCounts TileSet { get; set; }
    }
}
