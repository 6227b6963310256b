/*
 * Declares the statistics service: current count statistics, writing per-tile counts, and reading
 * statistics per layer or tile. It also derives size estimates from stats, updates map and
 * raw-data estimates, and declares events for count changes, resets and estimate changes.
 */
using Maps.Plugin.ChemiSem.Manager.Eds_statistics_interfaces;
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsStatisticsService
    {
        IEdsCountStatistics CurrentEdsCountsStatistics { get; }
        /// <summary>
        /// acquiredCounts arrives as a double while ITileCounts stores Int64, so any conversion is
        /// left to the implementation.
        /// </summary>
        void WriteAndUpdateStats(ITileLayer tileLayer, ITile tile, double acquiredCounts);
        IEdsCountStatistics GetCountStatisticsForTileLayer(ITileLayer tileLayer);
        IEdsCountStatistics GetStatisticsForTile(ITileLayer tileLayer, ITile tile);
        IEdsSizeStatistics GetEstimatesForTileLayerFromStats(ITileLayer tileLayer);
        void WriteAndUpdateMapsSizeEstimates(IEdsMap edsMap, ITileLayer tileLayer, ITile tile, string tileFileName, int mapsCount, IEdsParameters edsParameters);
        void UpdateRawEdsDataEstimate(ITileLayer tileLayer, ITile tile, IEdsParameters edsParameters);
        /// <summary>
        /// edsMaps defaults to null, so callers may omit it.
        /// </summary>
        void PrepareForEstimations(ITileLayer tileLayer, IEdsParameters edsParameters, IList<IEdsMap> edsMaps = null);
        void ResetAcquiredEstimation(ITileLayer tileLayer, IEdsParameters edsParameters);

        /// <summary>
        /// Returns map types as a List of separate EdsMapType values rather than one combined flags
        /// value.
        /// </summary>
        List<EdsMapType> MapTypesToProcess(IEdsParameters edsParameters);

        /// <summary>
        /// Only this event carries data, the affected ITile; the other three use plain EventHandler
        /// with no payload.
        /// </summary>
        event EventHandler<ITile> OnCountsChanged;
        event EventHandler OnCountsReset;
        event EventHandler OnMapsEstimatesChanged;
        event EventHandler OnRawDataEstimateChanged;
    }
}
