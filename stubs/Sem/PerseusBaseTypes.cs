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

    // A disk-space estimate in bytes: of what is already acquired, the total expected and its precision, only the
    // total is kept (nothing reads the others).
    public class DataSize
    {
        public DataSize(long acquired, long total, long precision)
        {
            Total = total;
        }

        public long Total { get; }

        public static DataSize operator +(DataSize a, DataSize b) =>
            new DataSize(0, a.Total + b.Total, 0);
    }
}
