// Stand-in for the host application's small helpers (Maps.Common.Types, Maps.Common.Various, Maps.Common.Utils):
// double comparison, colour scaling and a DataContract serializer helper.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Xml;

namespace Maps.Common.Types
{
    public static class Decimal
    {
        // True when the values differ by less than one unit of the given decimal place.
        public static bool DoubleEqualsWithPrecision(double value1, double value2, int decimals) =>
            Math.Abs(value1 - value2) < Math.Pow(10, -decimals);
    }
}

namespace Maps.Common.Various
{
    public static class ColorUtilities
    {
        // Scales the colour channels (not alpha) by the factor, clamped to 0..255.
        public static Color Multiply(Color color, float factor) =>
            Color.FromArgb(color.A, Scale(color.R, factor), Scale(color.G, factor), Scale(color.B, factor));

        private static byte Scale(byte value, float factor) => (byte)Math.Max(0, Math.Min(255, Math.Round(value * factor)));
    }
}

namespace Maps.Common.Utils
{
    public static class DataContractSerializer
    {
        public static void Serialize(Stream stream, object value, bool indent, IEnumerable<Type> knownTypes)
        {
            using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = indent });
            new System.Runtime.Serialization.DataContractSerializer(value.GetType(), knownTypes).WriteObject(writer, value);
        }

        public static T Deserialize<T>(Stream stream, IEnumerable<Type> knownTypes)
        {
            using var reader = XmlReader.Create(stream);
            return (T)new System.Runtime.Serialization.DataContractSerializer(typeof(T), knownTypes).ReadObject(reader);
        }
    }
}
