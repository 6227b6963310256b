// Stand-in for the EDS detector library's analysis side (ChemiSemSal.EdsAnalysis.Interface): loads a tile's raw event
// stream and makes gross count and quant maps of the requested elements at the segmentation image's resolution.
using System;
using System.IO;
using System.Linq;
using ChemiSemSal.EdsAcquisition.Interface;
using ChemiSemSal.Services;

namespace ChemiSemSal.EdsAnalysis.Interface
{
    public interface ITileAnalysis : IDisposable
    {
        IAnalysisResult Analyze(AnalysisParameters parameters);
    }

    public sealed class AnalysisService : IDisposable
    {
        // path: the tile's EDS data folder (or the stream file itself).
        public ITileAnalysis Load(string path, Image image)
        {
            var file = Directory.Exists(path) ? Path.Combine(path, RawStream.FileName) : path;
            if (!File.Exists(file))
            {
                LoggingService.Error($"No raw EDS data at '{path}'");
                throw new FileNotFoundException("No raw EDS data found.", file);
            }

            var data = File.ReadAllBytes(file);
            if (data.Length < RawStream.HeaderBytes || !data.Take(RawStream.HeaderBytes).SequenceEqual(RawStream.Magic))
            {
                LoggingService.Error($"'{file}' is not an EDS event stream");
                throw new InvalidDataException($"'{file}' is not an EDS event stream.");
            }

            LoggingService.Debug($"Loaded {(data.Length - RawStream.HeaderBytes) / RawStream.BytesPerCount} counts from '{file}'");
            return new TileAnalysis(data, image);
        }

        public void Dispose()
        {
        }
    }

    internal sealed class TileAnalysis : ITileAnalysis
    {
        private const int QuantBlockSize = 8;

        private readonly Image image;
        private byte[] data;

        public TileAnalysis(byte[] data, Image image)
        {
            this.data = data;
            this.image = image;
        }

        public IAnalysisResult Analyze(AnalysisParameters parameters)
        {
            int width = image.Resolution.Width, height = image.Resolution.Height;
            var elements = parameters.Elements.Select(e => e.AtomicNumber).ToArray();
            foreach (var z in elements.Where(z => RawStream.LineEnergy(z) == 0))
            {
                LoggingService.Warning($"Element {z} has no detectable X-ray line; its maps stay empty");
            }

            // Counts per element and pixel within +-2 sigma of the element's line.
            var counts = elements.Select(_ => new int[width * height]).ToArray();
            var low = elements.Select(z => RawStream.LineEnergy(z) - 2 * RawStream.Sigma(RawStream.LineEnergy(z))).ToArray();
            var high = elements.Select(z => RawStream.LineEnergy(z) + 2 * RawStream.Sigma(RawStream.LineEnergy(z))).ToArray();
            for (int offset = RawStream.HeaderBytes; offset + RawStream.BytesPerCount <= data.Length; offset += RawStream.BytesPerCount)
            {
                var pixel = (BitConverter.ToUInt16(data, offset + 2) * height >> 16) * width + (BitConverter.ToUInt16(data, offset) * width >> 16);
                var energy = BitConverter.ToUInt16(data, offset + 4);
                for (int k = 0; k < elements.Length; k++)
                {
                    if (energy >= low[k] && energy <= high[k])
                    {
                        counts[k][pixel]++;
                    }
                }
            }

            var result = new AnalysisResult();
            if (parameters.GrossCount != null)
            {
                var binning = Math.Max(1, parameters.GrossCount.Binning);
                var segments = Blocks(width, height, binning, out var segmentCount);
                result.GrossCount = new MapSet<IGrossCountMap>(elements.Select((z, k) =>
                    MakeMap(z, SumPerSegment(counts[k], segments, segmentCount), segments)).ToList());
            }

            if (parameters.Quant != null)
            {
                var segments = Segments(width, height, out var segmentCount);
                var sums = counts.Select(c => SumPerSegment(c, segments, segmentCount)).ToArray();
                var weightPercentage = parameters.Quant.Type == QuantMapsType.WeightPercentage;
                for (int s = 0; s < segmentCount; s++)
                {
                    // Atomic fractions from the element counts, weighted by atomic mass for weight fractions.
                    var amounts = elements.Select((z, k) => sums[k][s] * (weightPercentage ? z * (2 + 0.0075 * z) : 1)).ToArray();
                    var total = amounts.Sum();
                    for (int k = 0; k < elements.Length; k++)
                    {
                        sums[k][s] = total > 0 ? amounts[k] / total : 0;
                    }
                }

                result.Quant = new MapSet<IQuantMap>(elements.Select((z, k) => MakeMap(z, sums[k], segments)).ToList());
            }

            LoggingService.Info($"Analyzed {elements.Length} elements at {width}x{height}");
            return result;
        }

        public void Dispose() => data = null;

        // Quant segments: the segmentation image's gray levels (16 bands) when it shows any structure, else square blocks.
        private int[] Segments(int width, int height, out int segmentCount)
        {
            var bytesPerPixel = Math.Max(1, image.Data.Length / (width * height));
            var levels = Enumerable.Range(0, width * height).Select(p => image.Data[p * bytesPerPixel + bytesPerPixel - 1] >> 4).ToArray();
            if (levels.Distinct().Count() > 1)
            {
                segmentCount = 16;
                return levels;
            }

            return Blocks(width, height, QuantBlockSize, out segmentCount);
        }

        private static int[] Blocks(int width, int height, int size, out int blockCount)
        {
            var columns = (width + size - 1) / size;
            blockCount = columns * ((height + size - 1) / size);
            return Enumerable.Range(0, width * height).Select(p => p / width / size * columns + p % width / size).ToArray();
        }

        private static double[] SumPerSegment(int[] values, int[] segments, int segmentCount)
        {
            var sums = new double[segmentCount];
            for (int p = 0; p < values.Length; p++)
            {
                sums[segments[p]] += values[p];
            }

            return sums;
        }

        // Gray map of the per-segment values; full gray stands for the 99th percentile of the pixel values (the
        // normalization factor), the intensity is the largest value.
        private ElementMap MakeMap(int atomicNumber, double[] segmentValues, int[] segments)
        {
            var values = segments.Select(s => segmentValues[s]).ToArray();
            var sorted = values.OrderBy(v => v).ToArray();
            var max = sorted[sorted.Length - 1];
            var scale = sorted[(int)(0.99 * (sorted.Length - 1))];
            scale = scale > 0 ? scale : max;
            var pixels = new byte[values.Length * 3];
            for (int p = 0; p < values.Length; p++)
            {
                var gray = scale > 0 ? (byte)Math.Min(255, Math.Round(values[p] / scale * 255)) : (byte)0;
                pixels[3 * p] = pixels[3 * p + 1] = pixels[3 * p + 2] = gray;
            }

            return new ElementMap(atomicNumber, new Image(PixelFormat.Gray, image.Resolution, pixels), max, scale);
        }

        private sealed class AnalysisResult : IAnalysisResult
        {
            public MapSet<IQuantMap> Quant { get; set; }

            public MapSet<IGrossCountMap> GrossCount { get; set; }
        }

        private sealed class ElementMap : IQuantMap, IGrossCountMap
        {
            public ElementMap(int atomicNumber, Image image, double intensity, double normalizationFactor)
            {
                AtomicNumber = atomicNumber;
                Image = image;
                Intensity = intensity;
                NormalizationFactor = normalizationFactor;
            }

            public int AtomicNumber { get; }

            public Image Image { get; }

            public double Intensity { get; }

            public double NormalizationFactor { get; }
        }
    }
}
