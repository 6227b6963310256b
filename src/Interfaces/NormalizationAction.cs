/*
 * Choices for NormalizeAndProcessTile: none, normalize, or denormalize; None is 0 and so the
 * default value.
 */
namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public enum NormalizationAction
    {
        None,
        Normalize,
        Denormalize,
    }
}
