// Stand-in for the SEM plug-in's microscope access (Fei.Applications.Perseus.Plugin.SEM.Interoperability):
// the current scan settings per beam and a simulated frame grab, with no microscope.
using System;
using System.Collections.Generic;
using Fei.Applications.SAL;
using Fei.Common.Quantities;
using Fei.Types;
using BaseScanResolution = Fei.Applications.Perseus.Base.Types.ScanResolution;

namespace Fei.Applications.Perseus.Plugin.SEM.Interoperability
{
    public interface ISemManager
    {
        ISemImaging Imaging { get; }
    }

    public interface ISemImaging
    {
        ScanSettings GetCurrentScanSettings(BeamType beamType);
        void SetCurrentScanSettings(BeamType beamType, ScanSettings scanSettings);
        SemImage GrabImage(BeamType beamType, ScanResolution resolution, Dwell dwell, uint numberOfFrames);
    }

    // One grabbed 8-bit grayscale frame, rows top to bottom, with the settings it was scanned with.
    public class SemImage
    {
        public SemImage(ScanResolution resolution, Dwell dwell, uint numberOfFrames, byte[] pixels)
        {
            Resolution = resolution;
            Dwell = dwell;
            NumberOfFrames = numberOfFrames;
            Pixels = pixels;
        }

        public ScanResolution Resolution { get; }
        public Dwell Dwell { get; }
        public uint NumberOfFrames { get; }
        public byte[] Pixels { get; }
    }

    public static class ScanResolutionExtensions
    {
        public static ScanResolution ToSal(this BaseScanResolution resolution) => new ScanResolution(resolution.Width, resolution.Height);
    }

    public class SemManagerStandIn : ISemManager
    {
        public SemImagingStandIn Imaging { get; } = new SemImagingStandIn();

        ISemImaging ISemManager.Imaging => Imaging;
    }

    public class SemImagingStandIn : ISemImaging
    {
        readonly Dictionary<BeamType, ScanSettings> currentScanSettings = new();

        // Every frame grabbed so far, oldest first.
        public List<SemImage> GrabbedImages { get; } = new();

        // Raised when a frame has been scanned, before the caller gets it (e.g. to cancel during a scan).
        public event EventHandler<SemImage> ImageGrabbed;

        public ScanSettings GetCurrentScanSettings(BeamType beamType)
        {
            if (!currentScanSettings.TryGetValue(beamType, out var scanSettings))
            {
                currentScanSettings[beamType] = scanSettings = new ScanSettings();
            }

            return scanSettings;
        }

        public void SetCurrentScanSettings(BeamType beamType, ScanSettings scanSettings) => currentScanSettings[beamType] = scanSettings;

        public SemImage GrabImage(BeamType beamType, ScanResolution resolution, Dwell dwell, uint numberOfFrames)
        {
            // A simulated sample: diagonal stripes and a gradient, shifted on each grab so every frame differs.
            int shift = GrabbedImages.Count * 37;
            var pixels = new byte[resolution.Width * resolution.Height];
            for (int y = 0; y < resolution.Height; y++)
            {
                for (int x = 0; x < resolution.Width; x++)
                {
                    int stripes = ((x + y + shift) / 8 % 2) * 64;
                    pixels[y * resolution.Width + x] = (byte)(stripes + 191 * x / resolution.Width);
                }
            }

            // The scan takes its time: dwell times pixels times frames.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(dwell.Seconds * pixels.Length * numberOfFrames));
            var image = new SemImage(resolution, dwell, numberOfFrames, pixels);
            GrabbedImages.Add(image);
            ImageGrabbed?.Invoke(this, image);
            return image;
        }
    }
}
