/*
 * Tile-set counters: a 64-bit sum and an average per tile, both settable.
 */
using System;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface ITileSetCounts
    {
        Int64 CountSum { get; set; }
        Int64 AverageCountsPerTile { get; set; }
    }
}
