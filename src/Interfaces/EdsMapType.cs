/*
 * Map kinds as bit flags, so values combine, e.g. Quant | Phase = 1 + 4 = 5.
 */
using System;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    [Flags]
    public enum EdsMapType
    {
        Quant = 1,
        Count = 2,
        Phase = 4,
    }
}
