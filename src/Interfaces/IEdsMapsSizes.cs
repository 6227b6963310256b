/*
 * Settable sizes per map kind, plus a read-only SizeOfAllMaps total that callers cannot set.
 */
using System;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsMapsSizes
    {
        Int64 Quant { get; set; }
        Int64 Count { get; set; }
        Int64 Phase { get; set; }

        Int64 SizeOfAllMaps { get; }
    }
}
