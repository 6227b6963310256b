// Stand-in for the microscope's scan settings (Fei.Applications.SAL): resolution and dwell of a beam scan.
using System;
using Fei.Common.Quantities;

namespace Fei.Applications.SAL
{
    public class ScanResolution
    {
        public ScanResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
    }

    public class ScanSettings : ICloneable
    {
        public ScanResolution ScanResolution { get; set; } = new ScanResolution(1024, 768);
        public Time DwellTime { get; set; } = new Dwell(1, TimeUnit.Microseconds);

        public object Clone() => MemberwiseClone();
    }
}
