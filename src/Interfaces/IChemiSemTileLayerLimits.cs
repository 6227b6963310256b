/*
 * Extends ISemTileLayerLimits with two Limits<double> ranges, one for acquisition time and one for
 * frame time, both in seconds.
 */
using Fei.Applications.Perseus.Base.Types;
using Maps.Plugin.SEM.API.Services.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IChemiSemTileLayerLimits : ISemTileLayerLimits
    {
        Limits<double> AcquisitionTimeSecondsLimits { get; }
        Limits<double> FrameTimeSecondsLimits { get; }
    }
}
