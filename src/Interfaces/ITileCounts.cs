/*
 * Two settable 64-bit counts for one tile: per frame and acquired.
 */
using System;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface ITileCounts
    {
        Int64 CountsPerFrame { get; set; }
        Int64 AcquiredCounts { get; set; }
    }
}
