/*
 * Declares the per-tile-layer entry point: checking whether a layer can be served or acquired,
 * fetching its EDS parameters by Guid or layer, and estimating per-tile acquisition and processing
 * time. It also copies, updates and resets layer state, and gives asynchronous space estimates.
 */
using Maps.Plugins.Interfaces;
using System;
using System.Threading.Tasks;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IChemiSemTileLayerManager
    {
        bool CanServe(ITileLayer tileLayer);
        IEdsParameters GetEdsParameters(Guid tileLayerGuid);
        IEdsParameters GetEdsParameters(ITileLayer tileLayer);
        /// <summary>
        /// Any implementation must assign the out string, as C# requires, so callers can read it
        /// after either result.
        /// </summary>
        bool CanbeAcquired(Guid tileLayerGuid, out string reasonCannotAcquire);
        double EstimateSingleTileAcquisitionTime(Guid tileLayerGuid);
        double EstimateSingleTileAcquisitionTime(ITileLayer tileLayer);
        double EstimateSingleTileProcessingTime(ITileLayer tileLayer, IEdsParameters edsParameters);
        void Copy(ITileLayer originalTileSet, ITileLayer newTileSet);
        void UpdateTileLayerForEds(ITileLayer tileLayer);
        void ResetTileLayer(ITileLayer tileLayer);

        Task<IEdsMapsSizes> GetTotalSpaceEstimationForEdsMaps(ITileLayer tileLayer, IEdsParameters edsParameters, bool reprocessingRequired);
        /// <summary>
        /// The Int64? result allows null, so callers must handle a missing value before using it as
        /// a size.
        /// </summary>
        Task<Int64?> GetRawEdsDataSpaceEstimation(ITileLayer tileLayer, IEdsParameters edsParameters);
    }
}
