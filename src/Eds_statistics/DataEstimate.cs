/*
 * Stores three byte figures for one estimate: an average size per tile, the size acquired so far,
 * and the projected total. Each setter writes only when the value differs and raises no
 * notification, so the class holds values and nothing more.
 */
using Maps.Plugin.ChemiSem.Manager.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager.Eds_statistics
{
    public class DataEstimate : IDataSizeEstimate
    {
        private long averageTileDataSize;
        private long acquiredTilesDataSizeSum;
        private long completeSizeEstimate;


        public long AverageDataSizeForTile
        {
            get => averageTileDataSize;
            set
            {
                if (averageTileDataSize != value)
                {
                    averageTileDataSize = value;
                }
            }
        }

        public long AcquiredDataSize
        {
            get => acquiredTilesDataSizeSum;
            set
            {
                if (acquiredTilesDataSizeSum != value)
                {
                    acquiredTilesDataSizeSum = value;
                }
            }
        }

        /// <summary>
        /// The space estimator reads zero here as meaning no statistics exist yet, and then
        /// calculates an estimate itself.
        /// </summary>
        public long CompleteSizeEstimate
        {
            get => completeSizeEstimate;
            set
            {
                if (completeSizeEstimate != value)
                {
                    completeSizeEstimate = value;
                }
            }
        }

    }

}
