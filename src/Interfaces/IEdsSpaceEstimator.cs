/*
 * Estimates map space asynchronously and raw-data space synchronously, and declares events
 * carrying SizeEstimationEventArgs for changes to either estimate.
 */
using Maps.Plugin.ChemiSem.Manager.Utils;
using Maps.Plugins.Interfaces;
using System;
using System.Threading.Tasks;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsSpaceEstimator
    {
        /// <summary>
        /// reprocessingRequired matches the parameter of the manager's
        /// GetTotalSpaceEstimationForEdsMaps, so that call can pass its arguments straight through.
        /// </summary>
        Task<IEdsMapsSizes> EstimateSpaceNeededForEdsMaps(ITileLayer tileLayer, IEdsParameters edsParameters, bool reprocessingRequired);
        Int64 EstimateSpaceForRawEdsData(ITileLayer tileLayer, IEdsParameters edsParameters);

        event EventHandler<SizeEstimationEventArgs> OnMapsEstimatesChanged;
        event EventHandler<SizeEstimationEventArgs> OnRawDataEstimateChanged;
    }
}
