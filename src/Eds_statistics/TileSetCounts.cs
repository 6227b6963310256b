/*
 * Holds two 64-bit counters for a tile set behind ITileSetCounts, with no change notification.
 */
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using System;

namespace Maps.Plugin.ChemiSem.Manager.Eds_statistics
{
    public class TileSetCounts : ITileSetCounts
    {
        private Int64 countSum;
        private Int64 averageCountsPerTile;

        /// <summary>
        /// The inequality check skips writes of an equal value; since the setter does nothing else,
        /// it behaves like a plain assignment.
        /// </summary>
        public Int64 CountSum { get => countSum; set { if (countSum != value) { countSum = value; } } }
        public Int64 AverageCountsPerTile { get => averageCountsPerTile; set { if (averageCountsPerTile != value) { averageCountsPerTile = value; } } }
    }
}
