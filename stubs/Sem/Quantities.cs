// Stand-in for the instrument value types (Fei.Common.Quantities, Fei.Types): times with units, dwell time, beam type.
namespace Fei.Common.Quantities
{
    public enum TimeUnit
    {
        Seconds,
        Microseconds
    }

    public class Time
    {
        public Time(double value, TimeUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        private double Value { get; }
        private TimeUnit Unit { get; }

        public double Seconds => Value * Unit switch
        {
            TimeUnit.Microseconds => 1e-6,
            _ => 1
        };
    }

    // The time the beam stays on one pixel.
    public class Dwell : Time
    {
        public Dwell(double value, TimeUnit unit) : base(value, unit)
        {
        }
    }
}

namespace Fei.Types
{
    public enum BeamType
    {
        Electron
    }
}
