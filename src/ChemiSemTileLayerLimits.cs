/*
 * Supplies the acquisition limits for these tile layers: frame count, dwell time, acquisition
 * time, frame time and tile horizontal field width. Built-in defaults apply unless a SEM tile
 * layer limits source is given.
 */
using Fei.Applications.Perseus.Base.Types;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.SEM.API.Services.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager
{
    public class ChemiSemTileLayerLimits : IChemiSemTileLayerLimits
    {
        public Limits<uint> NumberOfFramesLimits { get; } = new Limits<uint>() { Min = 1, Max = 256 };

        public Limits<double> DwellTimeSecondsLimits { get; } = new Limits<double>() { Min = 1e-12, Max = 1e-3 };

        public Limits<double> AcquisitionTimeSecondsLimits { get; } = new Limits<double>(0.000000001d, 3600);

        public Limits<double> FrameTimeSecondsLimits { get; } = new Limits<double>(0.000000001d, 3600);

        public Limits<double> TileHfwLimits { get; } = new Limits<double>(1e-12, 1e-3);



        public ChemiSemTileLayerLimits(ISemTileLayerLimits semTileLayerLimits)
        {
            // With a null source, every default is kept. Otherwise the SEM limits replace the HFW,
            // frame and dwell limits, while the acquisition and frame time limits always stay as
            // defined above.
            if (semTileLayerLimits != null)
            {
                TileHfwLimits = semTileLayerLimits.TileHfwLimits;
                NumberOfFramesLimits = semTileLayerLimits.NumberOfFramesLimits;
                DwellTimeSecondsLimits = semTileLayerLimits.DwellTimeSecondsLimits;
            }
        }
    }
}
