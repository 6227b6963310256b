using System;
using System.Linq;
using System.Threading.Tasks;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// Estimates the bytes of the lower-resolution levels the host keeps over a tile layer's element
    /// channel images: each level halves width and height until the whole layer fits in one tile.
    /// </summary>
    public class EdsPyramidEstimator : IEdsPyramidEstimator
    {
        // Assumed ratio of stored to uncompressed size of the element map images.
        private const double ElementMapCompressionRate = 0.5;
        private const string ElementMetadataKey = "Element";

        public double CompressionRate => ElementMapCompressionRate;

        public Task<Int64> CalculatePyramidEstimate(ITileLayer tileLayer)
        {
            var elementChannels = tileLayer.ChannelDefinitions.Count(c => c.Metadata?.Any(kv => kv.Key == ElementMetadataKey) ?? false);
            var bytesPerPixel = (tileLayer.PixelFormat.BitsPerPixel + 7) / 8;
            long tiles = tileLayer.Tiles.Count(t => t.Acquired || t.Queued);

            long levelPixels = tiles * tileLayer.TilePixelWidth * tileLayer.TilePixelHeight;
            long width = tileLayer.Columns * tileLayer.TilePixelWidth;
            long height = tileLayer.Rows * tileLayer.TilePixelHeight;
            long pyramidPixels = 0;

            while (levelPixels > 0 && (width > tileLayer.TilePixelWidth || height > tileLayer.TilePixelHeight))
            {
                width = (width + 1) / 2;
                height = (height + 1) / 2;
                levelPixels /= 4;
                pyramidPixels += levelPixels;
            }

            return Task.FromResult(pyramidPixels * bytesPerPixel * elementChannels);
        }
    }
}
