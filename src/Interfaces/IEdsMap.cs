/*
 * Describes one produced map: its type and int atomic number, raw image bytes with width and
 * height, and a max intensity with a normalization factor.
 */
namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsMap
    {
        EdsMapType MapType { get; }
        int AtomicNumber { get; }
        byte[] ImageData { get; }
        int ImageWidth { get; }
        int ImageHeight { get; }
        double MaxIntensity { get; }
        double NormalizationFactor { get; }
    }
}
