/*
 * Collects size estimates for one tile layer's EDS output: a raw-data estimate, one estimate per
 * map type and a pyramid size. The constructor adds Count, Quant and Phase entries, so lookups by
 * any of those keys find an estimate.
 */
using System.Collections.Generic;
using Maps.Plugin.ChemiSem.Manager.Eds_statistics;
using IMapType = Maps.Plugin.ChemiSem.Manager.Interfaces.EdsMapType;

namespace Maps.Plugin.ChemiSem.Manager.Eds_statistics_implementations
{
    public class EdsSizeStatistics : Eds_statistics_interfaces.IEdsSizeStatistics
    {
        private long pyramidEstimate;

        public EdsSizeStatistics()
        {
            RawDataEstimate = new DataEstimate();
            // Indexing with a map type that was not added below would throw KeyNotFoundException.
            MapsEstimates = new Dictionary<IMapType, Interfaces.IDataSizeEstimate>();
            MapsEstimates[IMapType.Count] = new DataEstimate();
            MapsEstimates[IMapType.Quant] = new DataEstimate();
            MapsEstimates[IMapType.Phase] = new DataEstimate();
            ProcessedMapIndex = 0;
        }

        /// <summary>
        /// EdsSpaceEstimator divides this value by the number of acquired or queued tiles and
        /// multiplies the result by the number of processed tiles.
        /// </summary>
        public long PyramidEstimate
        {
            get => pyramidEstimate;
            set
            {
                if (pyramidEstimate != value)
                {
                    pyramidEstimate = value;
                }
            }
        }

        public int ProcessedMapIndex { get; set; }

        public Interfaces.IDataSizeEstimate RawDataEstimate { get; }

        public Dictionary<IMapType, Interfaces.IDataSizeEstimate> MapsEstimates { get; }
    }

}
