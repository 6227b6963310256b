/*
 * Estimates disk space for a tile layer's EDS output, split into raw spectral data and processed
 * maps. Each result is pushed as an event keyed by the layer Guid. Both paths prefer figures from
 * the statistics service and fall back to calculation when a stored estimate is zero; the map path
 * also recalculates when reprocessing is required. The map path returns per-type sizes and
 * publishes the acquired amount alongside the total, while the raw path returns the Total of its
 * DataSize.
 */
using Fei.Applications.Perseus.Base.Types;
using ChemiSemSal.EdsAcquisition.Interface;
using ChemiSemSal.EdsAnalysis.Interface;
using Maps.Plugin.ChemiSem.Manager.Eds_statistics_implementations;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Maps.Plugin.ChemiSem.Manager.Utils
{
    public class EdsSpaceEstimator : IEdsSpaceEstimator
    {
        private readonly IEdsPyramidEstimator pyramidEstimator;
        private readonly IEdsStatisticsService edsStatisticsService;
        /// <summary>
        /// Used in CalculateRawEdsEstimate when no raw statistics exist yet.
        /// </summary>
        private readonly long detectorThroughput;
        public event EventHandler<SizeEstimationEventArgs> OnMapsEstimatesChanged;
        public event EventHandler<SizeEstimationEventArgs> OnRawDataEstimateChanged;

        public EdsSpaceEstimator(IEdsStatisticsService edsStatisticsService, IEdsPyramidEstimator pyramidEstimator, long detectorThroughput)
        {
            this.pyramidEstimator = pyramidEstimator;
            this.edsStatisticsService = edsStatisticsService;
            this.detectorThroughput = detectorThroughput;
        }

        public async Task<IEdsMapsSizes> EstimateSpaceNeededForEdsMaps(ITileLayer tileLayer, IEdsParameters edsParameters, bool reprocessingRequired)
        {
            IEdsMapsSizes mapSizes = new EdsMapsSizes();
            decimal spaceForAdded;
            spaceForAdded = 0;

            if (tileLayer != null)
            {
                // With no parameters or no elements, all map sizes stay zero, but the event below
                // still fires with those zeros.
                if (edsParameters != null && edsParameters.EdsAnalysisParameters.Elements.Count > 0)
                {
                    var statistic = edsStatisticsService.GetEstimatesForTileLayerFromStats(tileLayer);
                    var mapsToProcess = edsStatisticsService.MapTypesToProcess(edsParameters);
                    foreach (EdsMapType mapType in mapsToProcess)
                    {
                        long estimatedSize = statistic.MapsEstimates[mapType].CompleteSizeEstimate;
                        if (estimatedSize != 0 && !reprocessingRequired)
                        {
                            // The map type's name is used as the property name on EdsMapsSizes, so
                            // Count, Quant and Phase each set their own size.
                            mapSizes.GetType().GetProperty(mapType.ToString()).SetValue(mapSizes, estimatedSize);
                            // Bytes already written for this map type accumulate into the acquired
                            // part of the published size.
                            spaceForAdded += statistic.MapsEstimates[mapType].AcquiredDataSize;

                            if (edsParameters.ProcessedTiles != 0)
                            {
                                // The pyramid size is spread evenly over acquired or queued tiles
                                // and multiplied by the processed tiles; for example, 1000 over 10
                                // tiles with 4 processed adds 400. Because this sits inside the
                                // loop, the amount is added once per map type that takes this
                                // branch.
                                spaceForAdded += ((decimal)statistic.PyramidEstimate /
                                                 tileLayer.Tiles.Count(t => t.Acquired || t.Queued)) *
                                                 edsParameters.ProcessedTiles;
                            }
                        }
                        else
                        {
                            PropertyInfo property = mapSizes.GetType().GetProperty(mapType.ToString());
                            object target = mapSizes;
                            // The fallback computes a whole-layer estimate that does not depend on
                            // map type, so every type that reaches this branch gets the same
                            // value.
                            long value = await CalculateEdsMapsSize(tileLayer, edsParameters);
                            property.SetValue(target, value);
                        }
                    }
                }
                // The acquired part is truncated from decimal to long, the total is the sum of all
                // three maps, and the third argument is zero.
                OnMapsEstimatesChanged?.Invoke(this, new SizeEstimationEventArgs(tileLayer.Guid, new DataSize((long)spaceForAdded, mapSizes.SizeOfAllMaps, 0)));
            }
            return mapSizes;
        }

        private async Task<long> CalculateEdsMapsSize(ITileLayer tileLayer, IEdsParameters edsParameters)
        {
            long pyramidsForElementsSizes = await pyramidEstimator.CalculatePyramidEstimate(tileLayer);
            // The layer data size is scaled by the compression rate and truncated to long, then
            // the pyramid estimate is added; for example, 1,000,000 bytes at rate 0.5 plus 200,000
            // gives 700,000.
            return (long)( await EstimateLayersDataSize(tileLayer, edsParameters) * pyramidEstimator.CompressionRate) + pyramidsForElementsSizes ;
        }

        public long EstimateSpaceForRawEdsData(ITileLayer tileLayer, IEdsParameters edsParameters)
        {
            var dataSize = new DataSize(0, 0, 0);
            const long precision = 0;

            if (tileLayer != null)
            {
                // Raw data is estimated only when it is to be stored; otherwise the size stays
                // zero, though the event still fires.
                if (edsParameters != null && edsParameters.EdsAnalysisParameters.StoreEdsData)
                {
                    var estimateInfo = edsStatisticsService.GetEstimatesForTileLayerFromStats(tileLayer);
                    var estimate = estimateInfo.RawDataEstimate;
                    // Zero means no statistics exist yet, so the total is calculated from the
                    // acquisition settings with nothing counted as acquired.
                    if (estimate.CompleteSizeEstimate == 0)
                    {
                        dataSize = new DataSize(0, CalculateRawEdsEstimate(tileLayer, edsParameters) , precision);
                    }
                    else
                    {
                        dataSize = new DataSize(estimate.AcquiredDataSize, estimate.CompleteSizeEstimate, precision );
                    }

                }
                OnRawDataEstimateChanged?.Invoke(this, new SizeEstimationEventArgs(layerGuid: tileLayer.Guid, dataSize: dataSize));
            }
             return dataSize.Total;
        }

        private long CalculateRawEdsEstimate(ITileLayer tileLayer, IEdsParameters edsParameters)
        {            var scanReslution = edsParameters.GetScanResolution(tileLayer.TilePixelWidth, tileLayer.TilePixelHeight);
            double tileAcquisitionTimeInSeconds = edsParameters.CalculateTileAcquisitionTimeInSeconds(scanReslution.Width, scanReslution.Height);

            // This is the maximum bytes one tile can yield at the scan resolution, detector
            // throughput and tile acquisition time, multiplied by the number of acquired or queued
            // tiles.
            return AcquisitionHelper.GetMaxTileSize(new Resolution(scanReslution.Width, scanReslution.Height), detectorThroughput, TimeSpan.FromSeconds(tileAcquisitionTimeInSeconds)) * tileLayer.Tiles.Count(t => t.Acquired || t.Queued);
        }

        private async Task<long> EstimateLayersDataSize(ITileLayer tileLayer, IEdsParameters edsParameters)
        {
            if (tileLayer is null || tileLayer.IsDestroyed)
            {
                return 0;
            }

            if (!tileLayer.Tiles.Any())
            {
                return 0;
            }

            // Bytes per pixel are two for 16-bit formats and one for any other format; for
            // example, 512 by 512 at 16 bits gives 524,288 bytes per plane.
            long value = (tileLayer.PixelFormat.BitsPerPixel == 16 ? 2 : 1) * tileLayer.TilePixelWidth * tileLayer.TilePixelHeight;
            int numberOfChannels = (int) tileLayer.Planes;

            uint acquisitionTimesCount = tileLayer.TimeFrames;
            // Unlike the other tile counts in this class, tiles in progress are also included
            // here.
            int numberOfAcquiredTiles = tileLayer.Tiles.Where(x => x.Acquired || x.Queued || x.InProgress).Count();

            // The result is the product of plane size, planes, time frames, tiles and elements;
            // for example, 524,288 × 1 × 1 × 10 × 3 = 15,728,640.
            return value * numberOfChannels * acquisitionTimesCount * numberOfAcquiredTiles * edsParameters.EdsAnalysisParameters.Elements.Count;

        }    
    }

}
