/*
 * Holds one element's EDS map as raw image bytes together with its width, height, maximum
 * intensity, normalization factor, atomic number and map type. Every value is set once by the
 * constructor and is read-only from outside.
 */
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.LoggingService;
using System;
using ElementNumber = System.Int32;

namespace Maps.Plugin.ChemiSem.Manager
{
    public sealed class EdsMap : IEdsMap
    {
        public int AtomicNumber { get; private set; }

        public EdsMapType MapType { get; private set; }

		public byte[] ImageData { get; private set; }

		public int ImageWidth { get; private set; }

		public int ImageHeight { get; private set; }

        public double MaxIntensity { get; private set; }

        public double NormalizationFactor { get; private set; }

		public EdsMap(byte[] imageData, int imageWidth, int imageHeight, double maxIntensity, double normalizationFactor,
            ElementNumber atomicNumber, EdsMapType mapType)
		{
            this.MapType = mapType;
            this.AtomicNumber = atomicNumber;
            // The caller's array reference is stored as is, so later changes the caller makes to
            // that array show through ImageData.
            this.ImageData = imageData;
			this.ImageWidth = imageWidth;
			this.ImageHeight = imageHeight;
            this.MaxIntensity = maxIntensity;
            this.NormalizationFactor = normalizationFactor;
		}
	}
}
