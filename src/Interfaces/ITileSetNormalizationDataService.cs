/*
 * Stores and serves normalization data for a tile layer: per-tile setup with a reset flag per map
 * kind, and a layer-wide reset. It also stores per-element values, reads tile-set and tile views,
 * and marks elements normalized.
 */
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface ITileSetNormalizationDataService
    {
        void SetupNormalizationData(ITileLayer tileLayer, ITile tile, bool resetCountMap, bool resetQuantMap, bool resetPhaseMap);
        void ResetNormalizationState(ITileLayer tileLayer);

        void StoreTileValues(ITileLayer tileLayer, ITile tile, int atomicNumber, EdsMapType mapType, double maxIntensity, double normalizationFactor);
        /// <summary>
        /// Returns the ITileSetNormalizationData type that
        /// IEdsTileProcessing.NormalizeAndProcessTile accepts.
        /// </summary>
        ITileSetNormalizationData GetTilSetNormalizationData(ITileLayer tileLayer);
        ITileNormalizationData GetTileNormalizationData(ITileLayer tileLayer, ITile tile, EdsMapType map);
        void SetNormalized(ITileLayer tileLayer, ITile tile, int atomicNumber, EdsMapType mapType, bool normalized);
    }
}
