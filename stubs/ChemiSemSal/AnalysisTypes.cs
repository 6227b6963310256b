// Stand-in for the EDS analysis library's data types (ChemiSemSal.EdsAnalysis.Interface): images, elements, parameters, results.
using System.Collections.Generic;
using System.Linq;

namespace ChemiSemSal.EdsAnalysis.Interface
{
    public struct Color
    {
        public Color(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }
    }

    public struct Resolution
    {
        public Resolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }

    // Gray images are packed 24-bit, B = G = R per pixel (the layout the plug-in's OpenCV conversion reads).
    public enum PixelFormat
    {
        Gray,
        Bpp16Grayscale
    }

    public sealed class Image
    {
        public Image(PixelFormat pixelFormat, Resolution resolution, byte[] data)
        {
            PixelFormat = pixelFormat;
            Resolution = resolution;
            Data = data;
        }

        public PixelFormat PixelFormat { get; }

        public Resolution Resolution { get; }

        public byte[] Data { get; }
    }

    public sealed class ElementDefinition
    {
        public ElementDefinition(int atomicNumber, Color color)
        {
            AtomicNumber = atomicNumber;
        }

        public int AtomicNumber { get; }
    }

    public sealed class SolidColorAssignment
    {
        public SolidColorAssignment(int subject, Color color)
        {
            Subject = subject;
            Color = color;
        }

        public int Subject { get; }

        public Color Color { get; }
    }

    public enum QuantMapsType
    {
        AtomicPercentage,
        WeightPercentage
    }

    public sealed class QuantAnalysisParameters
    {
        public QuantAnalysisParameters(QuantMapsType type)
        {
            Type = type;
        }

        public QuantMapsType Type { get; }
    }

    public sealed class GrossCountAnalysisParameters
    {
        public GrossCountAnalysisParameters(int binning)
        {
            Binning = binning;
        }

        public int Binning { get; }
    }

    // A null quant or gross-count part means that map kind is not made.
    public sealed class AnalysisParameters
    {
        public AnalysisParameters(IEnumerable<ElementDefinition> elements, QuantAnalysisParameters quant, GrossCountAnalysisParameters grossCount)
        {
            Elements = elements.ToList();
            Quant = quant;
            GrossCount = grossCount;
        }

        public IReadOnlyList<ElementDefinition> Elements { get; }

        public QuantAnalysisParameters Quant { get; }

        public GrossCountAnalysisParameters GrossCount { get; }
    }

    public interface IElementMap
    {
        int AtomicNumber { get; }

        Image Image { get; }

        // The largest value in the map (counts, or a fraction for quant maps).
        double Intensity { get; }

        // The value the image's full gray scale stands for.
        double NormalizationFactor { get; }
    }

    public interface IQuantMap : IElementMap
    {
    }

    public interface IGrossCountMap : IElementMap
    {
    }

    public sealed class MapSet<T>
    {
        public MapSet(IReadOnlyList<T> maps)
        {
            Maps = maps;
        }

        public IReadOnlyList<T> Maps { get; }
    }

    public interface IAnalysisResult
    {
        MapSet<IQuantMap> Quant { get; }

        MapSet<IGrossCountMap> GrossCount { get; }
    }
}
