using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugin.ChemiSem.Manager.Eds_statistics;
using Maps.Plugin.ChemiSem.Manager.Eds_statistics_interfaces;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers.DataCache;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// Keeps the count statistics and the size estimates of the EDS data of tile layers, stored
    /// through the EDS data storage service.
    /// </summary>
    public class EdsStatisticsService : IEdsStatisticsService
    {
        private readonly IEdsDataStorageService edsDataStorageService;
        private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
        // Size estimates being updated, per tile layer (acquisition and reprocessing jobs may run
        // at once); reread from storage on every preparation.
        private readonly ConcurrentDictionary<Guid, IEdsSizeStatistics> sizeStatistics = new ConcurrentDictionary<Guid, IEdsSizeStatistics>();

        public EdsStatisticsService(IEdsDataStorageService edsDataStorageService, ITileLayerDataCache<EdsParameters> tileLayerDataCache)
        {
            this.edsDataStorageService = edsDataStorageService;
            this.tileLayerDataCache = tileLayerDataCache;
            CurrentEdsCountsStatistics = new EdsCountStatistics();
        }

        public IEdsCountStatistics CurrentEdsCountsStatistics { get; private set; }

        public event EventHandler<ITile> OnCountsChanged;
        public event EventHandler OnCountsReset;
        public event EventHandler OnMapsEstimatesChanged;
        public event EventHandler OnRawDataEstimateChanged;

        public void WriteAndUpdateStats(ITileLayer tileLayer, ITile tile, double acquiredCounts)
        {
            var numberOfFrames = tileLayerDataCache.GetParameters(tileLayer)?.NumberOfFrames ?? 1u;
            var counts = (long)acquiredCounts;
            // The saved statistics hold the tile set sum and this tile's earlier counts, which a
            // re-acquired tile replaces.
            var statistics = edsDataStorageService.ReadAllStatistics(tileLayer, tile);
            var tileSetCounts = statistics.EdsCounts.TileSet;
            tileSetCounts.CountSum += counts - statistics.EdsCounts.Tile.AcquiredCounts;
            var acquiredTiles = tileLayer.Tiles.Count(t => t.Acquired || (t.Row == tile.Row && t.Column == tile.Column));
            tileSetCounts.AverageCountsPerTile = tileSetCounts.CountSum / acquiredTiles;

            statistics.TileLayerGuid = tileLayer.Guid;
            statistics.EdsCounts.Tile.AcquiredCounts = counts;
            statistics.EdsCounts.Tile.CountsPerFrame = counts / numberOfFrames;

            edsDataStorageService.SaveAllStatistics(tile, tileLayer, statistics);
            CurrentEdsCountsStatistics = statistics;
            OnCountsChanged?.Invoke(this, tile);
        }

        /// <summary>
        /// The tile set counts alone; the tile part stays empty.
        /// </summary>
        public IEdsCountStatistics GetCountStatisticsForTileLayer(ITileLayer tileLayer)
        {
            var statistics = edsDataStorageService.ReadAllStatistics(tileLayer, tileLayer.Tiles.First());
            statistics.EdsCounts.Tile = new TileCounts();
            statistics.DetectorDeadTime = 0;
            return statistics;
        }

        public IEdsCountStatistics GetStatisticsForTile(ITileLayer tileLayer, ITile tile)
        {
            return edsDataStorageService.ReadAllStatistics(tileLayer, tile);
        }

        public IEdsSizeStatistics GetEstimatesForTileLayerFromStats(ITileLayer tileLayer)
        {
            return edsDataStorageService.ReadEdsSizeEstimate(tileLayer);
        }

        /// <summary>
        /// Without maps this starts a tile set (acquisition or reprocessing): the current counts
        /// restart from the saved ones, and with no tile processed yet the acquired sizes are
        /// dropped. With a tile's maps the map count of that tile restarts.
        /// </summary>
        public void PrepareForEstimations(ITileLayer tileLayer, IEdsParameters edsParameters, IList<IEdsMap> edsMaps = null)
        {
            var estimate = edsDataStorageService.ReadEdsSizeEstimate(tileLayer);
            sizeStatistics[tileLayer.Guid] = estimate;

            if (edsMaps == null)
            {
                CurrentEdsCountsStatistics = GetCountStatisticsForTileLayer(tileLayer);
                OnCountsReset?.Invoke(this, EventArgs.Empty);

                if (edsParameters.ProcessedTiles == 0)
                {
                    ResetAcquiredEstimation(tileLayer, edsParameters);
                }
            }
            else
            {
                estimate.ProcessedMapIndex = 0;
            }
        }

        /// <summary>
        /// Adds the written map file to its map type; once all mapsCount maps of the tile are in,
        /// the estimates are saved and announced.
        /// </summary>
        public void WriteAndUpdateMapsSizeEstimates(IEdsMap edsMap, ITileLayer tileLayer, ITile tile, string tileFileName, int mapsCount, IEdsParameters edsParameters)
        {
            var estimate = GetSizeStatistics(tileLayer);
            var mapEstimate = estimate.MapsEstimates[edsMap.MapType];
            mapEstimate.AcquiredDataSize += edsDataStorageService.GetLayersDataSizeForTile(tileLayer, tileFileName);
            UpdateEstimate(mapEstimate, tileLayer, edsParameters);

            estimate.ProcessedMapIndex++;
            if (estimate.ProcessedMapIndex >= mapsCount)
            {
                edsDataStorageService.SaveSizeEstimates(tileLayer, estimate);
                OnMapsEstimatesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void UpdateRawEdsDataEstimate(ITileLayer tileLayer, ITile tile, IEdsParameters edsParameters)
        {
            var estimate = GetSizeStatistics(tileLayer);
            estimate.RawDataEstimate.AcquiredDataSize += edsDataStorageService.GetRawEdsDataSizeForTile(tileLayer, tile);
            UpdateEstimate(estimate.RawDataEstimate, tileLayer, edsParameters);

            edsDataStorageService.SaveSizeEstimates(tileLayer, estimate);
            OnRawDataEstimateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ResetAcquiredEstimation(ITileLayer tileLayer, IEdsParameters edsParameters)
        {
            // Nothing acquired means nothing to drop; a fresh layer may have no EDS folder yet.
            var estimate = GetSizeStatistics(tileLayer);
            if (estimate.RawDataEstimate.AcquiredDataSize == 0 && estimate.MapsEstimates.Values.All(m => m.AcquiredDataSize == 0))
            {
                return;
            }

            estimate.RawDataEstimate.AcquiredDataSize = 0;
            foreach (var mapEstimate in estimate.MapsEstimates.Values)
            {
                mapEstimate.AcquiredDataSize = 0;
            }

            edsDataStorageService.SaveSizeEstimates(tileLayer, estimate);
            OnMapsEstimatesChanged?.Invoke(this, EventArgs.Empty);
            OnRawDataEstimateChanged?.Invoke(this, EventArgs.Empty);
        }

        public List<EdsMapType> MapTypesToProcess(IEdsParameters edsParameters)
        {
            var edsAnalysisParameters = edsParameters.EdsAnalysisParameters;
            var mapTypes = new List<EdsMapType>();

            if (edsAnalysisParameters.ProcessQuantMap)
            {
                mapTypes.Add(EdsMapType.Quant);
            }

            if (edsAnalysisParameters.ProcessCountMap)
            {
                mapTypes.Add(EdsMapType.Count);
            }

            if (edsAnalysisParameters.ProcessPhaseMap)
            {
                mapTypes.Add(EdsMapType.Phase);
            }

            return mapTypes;
        }

        private IEdsSizeStatistics GetSizeStatistics(ITileLayer tileLayer)
        {
            return sizeStatistics.GetOrAdd(tileLayer.Guid, _ => edsDataStorageService.ReadEdsSizeEstimate(tileLayer));
        }

        /// <summary>
        /// The tile being processed counts as processed: ProcessedTiles is raised after its maps.
        /// </summary>
        private static void UpdateEstimate(IDataSizeEstimate estimate, ITileLayer tileLayer, IEdsParameters edsParameters)
        {
            estimate.AverageDataSizeForTile = estimate.AcquiredDataSize / (edsParameters.ProcessedTiles + 1);
            estimate.CompleteSizeEstimate = estimate.AverageDataSizeForTile * tileLayer.Tiles.Count(t => t.Acquired || t.Queued);
        }
    }
}
