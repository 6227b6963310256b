/*
 * Builds the list of element concentration entries shown for a tile or an image layer, running the
 * work on the thread pool. For an acquired tile of a tile layer, each quant element channel's tile
 * and tile-set maximum intensities come from the normalization data service. Normalized elements
 * also get a relative intensity and a color scaled by their maximal normalization factor. Image
 * layers read these values from string metadata on each channel instead. The result is sorted by
 * tile-set concentration, largest first. If an exception is thrown, it is logged and the entries
 * built so far are returned unsorted.
 */
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager.Elements;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Media;
using Maps.Common.Various;

namespace Maps.Plugin.ChemiSem.Manager
{
    public class ElementConcentrationService : IElementConcentrationService
    {
        private readonly ITileSetNormalizationDataService tileSetNormalizationDataService;
        private readonly IEdsChannelsManager channelManager;
        private readonly IMixedLoggingService loggingService;
        /// <summary>
        /// Metadata keys read from image-layer channels.
        /// </summary>
        private const string MaxValueKey = "MaxValue";
        private const string IsNormalizedKey = "Normalized";
        private const string ElementKey = "Element";
        private const string MaxNormalizationFactorKey = "MaxNormalizationFactor";

        public ElementConcentrationService(ITileSetNormalizationDataService tileSetNormalizationDataService, IEdsChannelsManager channelManager, IMixedLoggingService loggingService)
        {
            this.tileSetNormalizationDataService = tileSetNormalizationDataService;
            this.channelManager = channelManager;
            this.loggingService = loggingService;
        }

        public async Task<List<ElementConcentrationDefinition>> ConstructElementListEntries(ILayer layer, ITile tile)
        {
            return await Task.Run(() =>
            {
                var elementConcentrations = new List<ElementConcentrationDefinition>();

                try
                {
                    // A tile layer produces entries only for a non-null, acquired tile.
                    if (layer is ITileLayer tileLayer && tile != null && tile.Acquired)
                    {
                        var tileSetNormalizationData = tileSetNormalizationDataService.GetTilSetNormalizationData(tileLayer);

                        foreach (var kvp in channelManager.GetElementChannelsForMap(tileLayer, EdsMapType.Quant))
                        {
                            // Intensities are scaled to percent and rounded away from zero. For
                            // example, 0.125 becomes 12.5, which rounds to 13.
                            var unNormalizedTileMaxIntensityValue = Math.Round(tileSetNormalizationData.GetTileMaxIntensityValue(tile, kvp.Key, EdsMapType.Quant) * 100, MidpointRounding.AwayFromZero);
                            var tileSetMaxIntensityValue = Math.Round(tileSetNormalizationData.GetTileSetMaxIntensityValue(kvp.Key, EdsMapType.Quant) * 100, MidpointRounding.AwayFromZero);

                            var elementNormalized = IsElementNormalized(tileLayer, tile, kvp.Key);
                            // For a normalized element, the tile maximum is shown as a percentage
                            // of the tile-set maximum; for example, 13 over 52 gives 25. Otherwise
                            // the value is 100.
                            var tileMaxIntensity = elementNormalized ? Math.Round(unNormalizedTileMaxIntensityValue / tileSetMaxIntensityValue * 100, MidpointRounding.AwayFromZero) : 100;
                            var maxNormalizationFactor = tileSetNormalizationData.GetMaximalTileSetNormalizationFactor(kvp.Key, EdsMapType.Quant);
                            // Elements that are not normalized keep the channel's intensity color
                            // unchanged.
                            var color = elementNormalized ? CalculateGradientColor(kvp.Value.IntensityColor, maxNormalizationFactor) : kvp.Value.IntensityColor;
                            var elementConcentrationDefinition = new ElementConcentrationDefinition(new ElementDefinition(kvp.Key, kvp.Value.IntensityColor), color, unNormalizedTileMaxIntensityValue, tileMaxIntensity, tileSetMaxIntensityValue);

                            elementConcentrations.Add(elementConcentrationDefinition);
                        }
                    }

                    // This is not an else-if, so a layer that implements both interfaces
                    // contributes entries from both branches.
                    if (layer is IImageLayer imageLayer)
                    {
                        foreach (var kvp in channelManager.GetElementChannelsForMap(imageLayer, EdsMapType.Quant))
                        {
                            // Image-layer channels are skipped unless they carry a max value, a
                            // normalization factor and a normalized flag that is true. bool.Parse
                            // throws on a bad flag, which aborts the whole list through the catch
                            // below.
                            if (!kvp.Value.Metadata.ContainsKey(MaxValueKey) ||
                                !kvp.Value.Metadata.ContainsKey(IsNormalizedKey) ||
                                !kvp.Value.Metadata.ContainsKey(MaxNormalizationFactorKey) ||
                                !bool.Parse(kvp.Value.Metadata[IsNormalizedKey]) ||
                                !float.TryParse(kvp.Value.Metadata[MaxValueKey], NumberStyles.Float, CultureInfo.InvariantCulture, out var maxValue) ||
                                !float.TryParse(kvp.Value.Metadata[MaxNormalizationFactorKey], NumberStyles.Float, CultureInfo.InvariantCulture, out var maxNormalizationFactor))
                            {
                                continue;
                            }

                            var color = CalculateGradientColor(kvp.Value.IntensityColor, maxNormalizationFactor);
                            // int.Parse on the Element entry throws into the catch when that entry
                            // is missing or not an integer. Image entries use a fixed relative
                            // value of 100 and pass null for the tile-set value.
                            var elementConcentrationDefinition = new ElementConcentrationDefinition(new ElementDefinition(int.Parse(kvp.Value.Metadata[ElementKey]), kvp.Value.IntensityColor), color, Math.Round(maxValue*100, MidpointRounding.AwayFromZero), 100, null);
                            elementConcentrations.Add(elementConcentrationDefinition);
                        }
                    }

                    // The comparison is reversed, giving descending order by TileSetConcentration.
                    elementConcentrations.Sort((x,y) => y.TileSetConcentration.CompareTo(x.TileSetConcentration));
                }
                catch (Exception e)
                {
                    loggingService.LogError(typeof(ElementConcentrationService),"Could not construct element concentration list", e);
                }

                return elementConcentrations;
            });
        }

        /// <summary>
        /// Fetches the tile's quant normalization data again on each call, which happens once per
        /// element.
        /// </summary>
        private bool IsElementNormalized(ITileLayer tileLayer, ITile tile, int atomicNumber)
        {
            var tileNormalizationData = tileSetNormalizationDataService.GetTileNormalizationData(tileLayer, tile, EdsMapType.Quant);
            return tileNormalizationData.IsElementNormalized(atomicNumber);
        }

        /// <summary>
        /// Scales the color by the factor through ColorUtilities.Multiply, narrowing the double
        /// factor to float.
        /// </summary>
        private Color CalculateGradientColor(Color color, double factor)
        {
            return ColorUtilities.Multiply(color, (float) factor);
        }
    }
}
