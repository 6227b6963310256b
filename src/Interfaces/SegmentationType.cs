/*
 * Two segmentation modes; ObjectBased is 0 and so the default value.
 */
namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public enum SegmentationType
    {
        ObjectBased,
        Regular
    }
}
