/*
 * Holds two counters for a single tile: the counts acquired so far and the counts per frame. Each
 * setter stores only a differing value and notifies no one.
 */
using Maps.Plugin.ChemiSem.Manager.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager.Eds_statistics
{
    public class TileCounts : ITileCounts
    {
        private long acquiredCounts;
        private long countsPerFrame;

        public long AcquiredCounts
        {
            get => acquiredCounts;
            set
            {
                if (acquiredCounts != value)
                {
                    acquiredCounts = value;
                }
            }
        }

        public long CountsPerFrame
        {
            get => countsPerFrame;
            set
            {
                if (countsPerFrame != value)
                {
                    countsPerFrame = value;
                }
            }
        }

    }

}
