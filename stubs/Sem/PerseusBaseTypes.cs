// Stand-in for the host's base value types (Fei.Applications.Perseus.Base.Types): scan resolution, limits, data size.
using System.Runtime.Serialization;

namespace Fei.Applications.Perseus.Base.Types
{
    [DataContract]
    public struct ScanResolution
    {
        public ScanResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        [DataMember] public int Width { get; private set; }
        [DataMember] public int Height { get; private set; }

        public override string ToString() => $"{Width}x{Height}";
    }

    public class Limits<T>
    {
        public Limits()
        {
        }

        public Limits(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; set; }
        public T Max { get; set; }
    }

    // A disk-space estimate in bytes: what is already acquired, the total expected, and its precision.
    public class DataSize
    {
        public DataSize(long acquired, long total, long precision)
        {
            Acquired = acquired;
            Total = total;
            Precision = precision;
        }

        public long Acquired { get; }
        public long Total { get; }
        public long Precision { get; }

        public static DataSize operator +(DataSize a, DataSize b) =>
            new DataSize(a.Acquired + b.Acquired, a.Total + b.Total, a.Precision + b.Precision);

        public override string ToString() => $"{Acquired}/{Total} B";
    }
}
