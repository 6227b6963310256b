/*
 * Answers disk-space queries for EDS data per tile layer by keeping the latest raw-data and map
 * estimates pushed by the space estimator. Each estimator event creates the layer's entry if
 * needed, overwrites one half of it and raises DiskSpaceEstimationChanged. When a tile-layer job
 * completes, that layer's entry is dropped, so queries return zero until new estimates arrive. A
 * query also returns zero unless the cached parameters have EDS acquisition enabled.
 */
using Maps.Common.PerseusBase;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.ChemiSem.Manager.Utils;
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using System;
using System.Collections.Generic;
using Fei.Applications.Perseus.Base.Types;

namespace Maps.Plugin.ChemiSem.Manager.SemAPI_injectables
{
    public class ChemiSemDiscSpaceEstimation : IExternalDiskSpaceEstimation
    {
        private readonly IEdsSpaceEstimator spaceEstimator;
        private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
        private readonly IJobDirector jobDirector;
        private readonly ILayersManagerService layersManagerService;
        
        /// <summary>
        /// Keyed by tile layer Guid; each entry holds the last raw and map estimates received for
        /// that layer.
        /// </summary>
        private Dictionary<Guid, Estimate> Estimations { get; }      
        public event EventHandler DiskSpaceEstimationChanged;

        public ChemiSemDiscSpaceEstimation(IEdsSpaceEstimator spaceEstimator,
                                           ITileLayerDataCache<EdsParameters> tileLayerDataCache,
                                           IJobDirector jobDirector,
                                           Plugins.Interfaces.Services.ILayersManagerService layersManagerService)
        {
            this.Estimations = new ();
            this.layersManagerService = layersManagerService;
            this.jobDirector = jobDirector;
            this.spaceEstimator = spaceEstimator;
            this.tileLayerDataCache = tileLayerDataCache;
            jobDirector.JobCompleted += JobDirector_JobCompleted;
            spaceEstimator.OnRawDataEstimateChanged += OnRawDataEstimateChanged;
            spaceEstimator.OnMapsEstimatesChanged += OnMapsEstimatesChanged;
        }

        private void JobDirector_JobCompleted(object sender, JobEventArgs e)
        {
            // Only tile-layer jobs carry a layer Guid; other job types leave the dictionary
            // untouched.
            if (e.Job is ITileLayerJob job && Estimations.ContainsKey(job.TileLayerGuid))
            {
                Estimations.Remove(job.TileLayerGuid);
            }
        }

        private void OnMapsEstimatesChanged(object sender, SizeEstimationEventArgs estimate)
        {
            // The entry must exist first, because assigning through the indexer of a missing key
            // would throw.
            AddKeyIfNotAlreadyPresent(estimate.layerGuid);
            Estimations[estimate.layerGuid].EdsMapsEstimate = estimate.dataSize;
            DiskSpaceEstimationChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnRawDataEstimateChanged(object sender, SizeEstimationEventArgs estimate)
        {
            AddKeyIfNotAlreadyPresent(estimate.layerGuid);
            Estimations[estimate.layerGuid].RawDataEstimate = estimate.dataSize;
            DiskSpaceEstimationChanged?.Invoke(this, EventArgs.Empty);
        }

        public DataSize GetSpaceEstimation(ITileLayer tileLayer)
        {
            if (Estimations.ContainsKey(tileLayer.Guid))
            {
                // The layer is looked up again by Guid through the layers manager, and the cast
                // gives null if the result is not a tile layer.
                var tileLayerParameters = tileLayerDataCache.GetParameters(layersManagerService.FindLayer(tileLayer.Guid) as ITileLayer);
                if (tileLayerParameters != null && tileLayerParameters.PerformEdsAcquisition)
                {
                    return Estimations[tileLayer.Guid].CompleteEstimate;
                }
            }
            // Returns zero for unknown layers, for layers without cached parameters, and for
            // layers with acquisition turned off.
            return new DataSize(0, 0, 0);
        }

        private void AddKeyIfNotAlreadyPresent(Guid tileLayerGuid)
        {
            if (!Estimations.ContainsKey(tileLayerGuid))
            {
                Estimations.Add(tileLayerGuid, new Estimate());
            }
        }

        public Guid Id => PluginGuidsHolder.ChemiSemDiscSpaceEstimationGuid;
    }

    /// <summary>
    /// Pairs the two partial estimates for one layer. Both start at zero, so the sum is valid even
    /// when only one kind of event has arrived.
    /// </summary>
    internal class Estimate
    {
        public Estimate()
        {
            EdsMapsEstimate = new DataSize(0, 0, 0);
            RawDataEstimate = new DataSize(0, 0, 0);
        }

        public DataSize EdsMapsEstimate { get; set; }
        public DataSize RawDataEstimate { get; set; }
        /// <summary>
        /// Recomputed on every read using DataSize addition, so it always reflects both of the
        /// latest halves.
        /// </summary>
        public DataSize CompleteEstimate { get { return RawDataEstimate + EdsMapsEstimate; } }
    }
}
