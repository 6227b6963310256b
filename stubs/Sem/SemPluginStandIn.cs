// Stand-in for the SEM plug-in (Maps.Plugin.SEM.API) that this plug-in extends: the registry of the injectables
// other plug-ins register, and the tile-set acquisition loop that runs the registered acquisition actions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Fei.Applications.Perseus.Plugin.SEM.Interoperability;
using Fei.Applications.SAL;
using Fei.Common.Quantities;
using Fei.Types;
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugin.SEM.API.Services.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugin.SEM.API
{
    // What the SEM plug-in hands to a plug-in that extends it.
    public interface ISemPluginApi
    {
        ISemManager SemManager { get; }
        ISemTileLayerLimits TileLayerLimits { get; }
        void Register(object injectable);
    }

    public class SemPluginStandIn : ISemPluginApi
    {
        private readonly IImageDataService imageDataService;
        private readonly List<object> injectables = new();

        public SemPluginStandIn(IImageDataService imageDataService)
        {
            this.imageDataService = imageDataService;
        }

        public SemManagerStandIn SemManager { get; } = new();
        public SemTileLayerLimits TileLayerLimits { get; } = new();
        ISemManager ISemPluginApi.SemManager => SemManager;
        ISemTileLayerLimits ISemPluginApi.TileLayerLimits => TileLayerLimits;

        // Takes any IExternal... implementation; one object may serve several injectable interfaces.
        public void Register(object injectable) => injectables.Add(injectable);

        public IEnumerable<T> GetInjectables<T>() => injectables.OfType<T>();

        // Acquires the queued tiles of the tile layer (all tiles not yet acquired when none is queued), row by row,
        // with the current electron scan settings at the tile's pixel size. Cancelling the token stops after the current
        // tile; a token cancelled during a tile's scan makes that scan Incomplete.
        public SemAcquisitionResult AcquireTileSet(ITileLayer tileLayer, CancellationToken cancellationToken)
        {
            var guid = tileLayer.Guid;
            var actions = GetInjectables<IExternalAcquisitionActions>().Where(a => a.ForTileSet(guid)).ToList();
            var tiles = tileLayer.Tiles.OrderBy(t => t.Row).ThenBy(t => t.Column).ToList();
            tiles = tiles.Any(t => t.Queued) ? tiles.Where(t => t.Queued).ToList() : tiles.Where(t => !t.Acquired).ToList();
            tiles.ForEach(t => t.Queued = true);

            var imaging = SemManager.Imaging;
            var tileSettings = (ScanSettings)imaging.GetCurrentScanSettings(BeamType.Electron).Clone();
            tileSettings.ScanResolution = new ScanResolution(tileLayer.TilePixelWidth, tileLayer.TilePixelHeight);
            imaging.SetCurrentScanSettings(BeamType.Electron, tileSettings);

            var result = SemAcquisitionResult.AllAcquired;
            try
            {
                actions.ForEach(a => a.PerformTileSetPreAcquisitionAction(guid, cancellationToken));
                foreach (var tile in tiles)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        result = SemAcquisitionResult.Cancelled;
                        break;
                    }

                    tile.InProgress = true;
                    actions.ForEach(a => a.PerformTilePreAcquisitionAction(guid, tile.Column, tile.Row, cancellationToken));
                    var tileResult = ScanTile(tileLayer, tile, cancellationToken);
                    tile.InProgress = false;
                    actions.ForEach(a => a.PerformTilePostAcquisitionAction(guid, tile.Column, tile.Row, tileResult, cancellationToken));
                    if (tileResult != SemAcquisitionResult.AllAcquired)
                    {
                        result = tileResult;
                        break;
                    }
                }
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                result = SemAcquisitionResult.Cancelled;
            }
            finally
            {
                tiles.ForEach(t => t.InProgress = false);
            }

            actions.ForEach(a => a.PerformTileSetPostAcquisitionAction(guid, result, cancellationToken));
            return result;
        }

        // One frame with the current electron scan settings, stored as the tile's channel 0 image.
        private SemAcquisitionResult ScanTile(ITileLayer tileLayer, ITile tile, CancellationToken cancellationToken)
        {
            var settings = SemManager.Imaging.GetCurrentScanSettings(BeamType.Electron);
            var image = SemManager.Imaging.GrabImage(BeamType.Electron, settings.ScanResolution, (Dwell)settings.DwellTime, 1);
            if (cancellationToken.IsCancellationRequested)
            {
                return SemAcquisitionResult.Incomplete;
            }

            var temporaryPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tiff");
            WriteGrayscaleTiff(temporaryPath, image, tileLayer.PixelFormat.BitsPerPixel == 16);
            imageDataService.TileAcquired(temporaryPath, tileLayer.Guid, tile.Row, tile.Column, 0, 0);
            tile.Acquired = true;
            tile.Queued = false;
            return SemAcquisitionResult.AllAcquired;
        }

        // An uncompressed single-strip grayscale (black is zero) TIFF, 8 or 16 bits per pixel.
        private static void WriteGrayscaleTiff(string path, SemImage image, bool sixteenBit)
        {
            int width = image.Resolution.Width, height = image.Resolution.Height;
            ushort bits = (ushort)(sixteenBit ? 16 : 8);
            const uint dataOffset = 8 + 2 + 8 * 12 + 4;
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write((ushort)0x4949);
            writer.Write((ushort)42);
            writer.Write(8u);
            writer.Write((ushort)8);
            void Entry(ushort tag, ushort type, uint value)
            {
                writer.Write(tag);
                writer.Write(type);
                writer.Write(1u);
                writer.Write(type == 3 ? value & 0xFFFF : value);
            }

            Entry(256, 4, (uint)width);
            Entry(257, 4, (uint)height);
            Entry(258, 3, bits);
            Entry(259, 3, 1);
            Entry(262, 3, 1);
            Entry(273, 4, dataOffset);
            Entry(278, 4, (uint)height);
            Entry(279, 4, (uint)(width * height * bits / 8));
            writer.Write(0u);
            foreach (var pixel in image.Pixels)
            {
                if (sixteenBit)
                {
                    writer.Write((ushort)(pixel * 257));
                }
                else
                {
                    writer.Write(pixel);
                }
            }
        }
    }
}
