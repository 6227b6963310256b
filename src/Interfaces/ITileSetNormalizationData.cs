/*
 * Queries normalization values per tile, element and map type, plus the tile-set-wide maximum
 * factor and intensity. IsNormalized checks either one element and map type of a tile or the tile
 * as a whole.
 */
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface ITileSetNormalizationData
    {
        double GetTileMaxIntensityValue(ITile tile, int atomicNumber, EdsMapType mapType);
        double GetTileNormalizationFactor(ITile tile, int atomicNumber, EdsMapType mapType);

        double GetMaximalTileSetNormalizationFactor(int atomicNumber, EdsMapType mapType);
        double GetTileSetMaxIntensityValue(int atomicNumber, EdsMapType mapType);

        bool IsNormalized(ITile tile, int atomicNumber, EdsMapType mapType);
        bool IsNormalized(ITile tile);
    }
}
