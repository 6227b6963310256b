/*
 * Records estimated byte sizes for the count, quant and phase maps and sums them on request. The
 * property names match the EdsMapType member names, which lets EdsSpaceEstimator set them by
 * reflection.
 */
namespace Maps.Plugin.ChemiSem.Manager.Eds_statistics_implementations
{
    public class EdsMapsSizes : Interfaces.IEdsMapsSizes
    {
        private long quantMapSize;
        private long countMapSize;
        private long phaseMapSize;

        public long Quant
        {
            get => quantMapSize;
            set
            {
                if (quantMapSize != value)
                {
                    quantMapSize = value;
                }
            }
        }
        public long Count
        {
            get => countMapSize;
            set
            {
                if (countMapSize != value)
                {
                    countMapSize = value;
                }
            }
        }

        public long Phase
        {
            get => phaseMapSize;
            set
            {
                if (phaseMapSize != value)
                {
                    phaseMapSize = value;
                }
            }
        }

        /// <summary>
        /// Recomputed on every read, for example 100 + 200 + 0 = 300 when the phase map is not
        /// processed.
        /// </summary>
        public long SizeOfAllMaps => Count + Quant + Phase;

        public EdsMapsSizes() { }

    }

}
