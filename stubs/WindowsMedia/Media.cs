// Stand-in for WPF's System.Windows.Media (not on Mono): Color, Colors, ColorConverter, PixelFormat and PixelFormats.
using System.Globalization;
using System.Runtime.Serialization;

namespace System.Windows.Media
{
    // A colour as four 8-bit channels; data-contract serializable since colours sit in saved parameters.
    [DataContract]
    public struct Color : IEquatable<Color>
    {
        [DataMember] public byte A { get; set; }
        [DataMember] public byte R { get; set; }
        [DataMember] public byte G { get; set; }
        [DataMember] public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };

        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);

        public bool Equals(Color other) => A == other.A && R == other.R && G == other.G && B == other.B;

        public override bool Equals(object obj) => obj is Color other && Equals(other);

        public override int GetHashCode() => (A << 24) | (R << 16) | (G << 8) | B;

        public static bool operator ==(Color left, Color right) => left.Equals(right);

        public static bool operator !=(Color left, Color right) => !left.Equals(right);
    }

    public static class Colors
    {
        public static Color White => Color.FromRgb(255, 255, 255);
    }

    public static class ColorConverter
    {
        // Parses "#AARRGGBB" or "#RRGGBB" (opaque).
        public static object ConvertFromString(string value)
        {
            // This stub reads only hex digits and makes only the seven-character form opaque,
            // whereas WPF's ColorConverter also accepts named colours such as "White", the short
            // "#RGB" and "#ARGB" forms and "sc#" values.
            var argb = uint.Parse(value.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (value.Length == 7)
            {
                argb |= 0xFF000000;
            }

            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }

    public struct PixelFormat
    {
        internal PixelFormat(int bitsPerPixel)
        {
            BitsPerPixel = bitsPerPixel;
        }

        public int BitsPerPixel { get; }
    }

    public static class PixelFormats
    {
        public static PixelFormat Gray8 { get; } = new PixelFormat(8);

        public static PixelFormat Gray16 { get; } = new PixelFormat(16);
    }
}
