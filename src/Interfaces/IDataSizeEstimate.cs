/*
 * Three settable 64-bit sizes: an average per tile, an acquired size, and a complete estimate.
 */
using System;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IDataSizeEstimate
    {
        Int64 AverageDataSizeForTile { get; set; }
        Int64 AcquiredDataSize { get; set; }        
        Int64 CompleteSizeEstimate { get; set; }
    }
}
