/*
 * Selects atomic or weight percentage; AtomicPercentage is 0 and so the default value.
 */
namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public enum QuantMapsType
    {
        AtomicPercentage,
        WeightPercentage
    }
}
