// Stand-in for the EDS detector library's acquisition side (ChemiSemSal.EdsAcquisition.Interface): a simulated detector whose
// counts grow while a tile acquisition is open and whose Save writes the raw event stream (stream.ced) and metadata.yml.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using ChemiSemSal.EdsAnalysis.Interface;
using ChemiSemSal.Services;

namespace ChemiSemSal.EdsAcquisition.Interface
{
    public interface IAcquisitionService : IDisposable
    {
        bool IsEnabled { get; }

        ITileAcquisition Prepare();
    }

    public interface ITileAcquisition : IDisposable
    {
        AcquiredData AcquiredData { get; }

        void Save(string path);
    }

    public sealed class AcquiredData
    {
        public AcquiredData(long totalCounts, double countRate)
        {
            TotalCounts = totalCounts;
            CountRate = countRate;
        }

        public long TotalCounts { get; }

        // Counts per second.
        public double CountRate { get; }
    }

    public sealed class AcquisitionService : IAcquisitionService
    {
        private bool disposed;

        // The detector is available until its connection is closed (disposed).
        public bool IsEnabled => !disposed;

        public ITileAcquisition Prepare()
        {
            LoggingService.Debug("Tile acquisition prepared");
            return new TileAcquisition();
        }

        public void Dispose() => disposed = true;
    }

    public static class AcquisitionHelper
    {
        // The raw stream holds one fixed-size record per count, so its size is bounded by throughput x time.
        public static long GetMaxTileSize(Resolution resolution, long throughput, TimeSpan time)
        {
            return RawStream.HeaderBytes + RawStream.BytesPerCount * (long)Math.Ceiling(throughput * time.TotalSeconds);
        }
    }

    // One tile's acquisition: X-rays from a simulated specimen arrive at a random input rate; a paralyzable detector
    // (dead time per event) turns that into the output count rate and the dead time written to metadata.yml.
    internal sealed class TileAcquisition : ITileAcquisition
    {
        private const double DeadTimePerEvent = 1.5e-6;
        private static readonly (int Z, double Weight)[] Specimen =
        {
            (8, 0.30), (14, 0.20), (13, 0.10), (26, 0.10), (20, 0.07), (12, 0.05),
            (11, 0.04), (19, 0.04), (6, 0.04), (22, 0.03), (16, 0.02), (29, 0.01)
        };
        private const double BackgroundWeight = 0.2;

        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Random random = new Random();
        private readonly double inputRate;
        private readonly double offsetX;
        private readonly double offsetY;
        private readonly double[] weights = new double[Specimen.Length];

        public TileAcquisition()
        {
            inputRate = 80000 + 35000 * random.NextDouble();
            offsetX = random.NextDouble();
            offsetY = random.NextDouble();
        }

        private double OutputRate => inputRate * Math.Exp(-inputRate * DeadTimePerEvent);

        public AcquiredData AcquiredData => new AcquiredData((long)(clock.Elapsed.TotalSeconds * OutputRate), clock.IsRunning ? OutputRate : 0);

        public void Save(string path)
        {
            var realTime = clock.Elapsed.TotalSeconds;
            var counts = (long)(realTime * OutputRate);
            using (var writer = new BinaryWriter(new BufferedStream(File.Create(Path.Combine(path, RawStream.FileName)))))
            {
                writer.Write(RawStream.Magic);
                for (long i = 0; i < counts; i++)
                {
                    var x = random.NextDouble();
                    var y = random.NextDouble();
                    writer.Write((ushort)(x * 65536));
                    writer.Write((ushort)(y * 65536));
                    writer.Write((ushort)Math.Max(0, Math.Min(ushort.MaxValue, EmitEnergy(x, y))));
                }
            }

            var deadTime = realTime * (1 - Math.Exp(-inputRate * DeadTimePerEvent));
            File.WriteAllText(Path.Combine(path, "metadata.yml"),
                string.Format(CultureInfo.InvariantCulture, "spectrum:\n  real_time: {0:R}\n  dead_time: {1:R}\n", realTime, deadTime));
            LoggingService.Info($"Saved {counts} counts to '{path}'");
        }

        public void Dispose() => clock.Stop();

        // Picks the emitter at (x, y) by the local composition (or the bremsstrahlung background) and returns the X-ray energy in eV.
        private double EmitEnergy(double x, double y)
        {
            var total = BackgroundWeight;
            for (int i = 0; i < Specimen.Length; i++)
            {
                var z = Specimen[i].Z;
                var pattern = Math.Sin(2 * Math.PI * (1 + z % 3) * (x + offsetX)) * Math.Sin(2 * Math.PI * (1 + z / 3 % 3) * (y + offsetY) + z);
                weights[i] = Specimen[i].Weight * (1 + 0.9 * pattern);
                total += weights[i];
            }

            var pick = random.NextDouble() * total;
            for (int i = 0; i < Specimen.Length; i++)
            {
                pick -= weights[i];
                if (pick < 0)
                {
                    var line = RawStream.LineEnergy(Specimen[i].Z);
                    var gauss = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
                    return line + RawStream.Sigma(line) * gauss;
                }
            }

            return 100 + 14900 * random.NextDouble();
        }
    }

    // The raw stream format shared by acquisition and analysis: "CED1", then per count x, y (fractions of the scan field
    // in 1/65536) and the energy in eV, each an unsigned 16-bit value.
    internal static class RawStream
    {
        public const string FileName = "stream.ced";
        public const int HeaderBytes = 4;
        public const int BytesPerCount = 6;
        public static readonly byte[] Magic = { (byte)'C', (byte)'E', (byte)'D', (byte)'1' };

        // The main line in eV: K-alpha by Moseley's law, L-alpha where K-alpha lies beyond 10 keV; none below beryllium.
        public static double LineEnergy(int z)
        {
            if (z < 4)
            {
                return 0;
            }

            var kAlpha = 10.2 * (z - 1) * (z - 1);
            return kAlpha <= 10000 ? kAlpha : 1.889 * (z - 7.4) * (z - 7.4);
        }

        // Detector peak width (standard deviation, eV) at an energy.
        public static double Sigma(double energy) => Math.Sqrt(400 + 0.45 * energy);
    }
}
