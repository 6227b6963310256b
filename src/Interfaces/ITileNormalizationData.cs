/*
 * Per-element queries keyed by int atomic number: one tile's max intensity, normalization factor
 * and normalized state.
 */
namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface ITileNormalizationData
    {
        double GetElementMaxIntensityValue(int atomicNumber);
        double GetElementNormalizationFactor(int atomicNumber);

        bool IsElementNormalized(int atomicNumber);
    }
}
