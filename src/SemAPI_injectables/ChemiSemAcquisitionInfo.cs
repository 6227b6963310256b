/*
 * Tells the SEM side how many EDS images a tile layer will produce, and signals when that number
 * may have changed. The constructor subscribes to the parameter cache. From then on, only
 * parameter changes that can alter the image count are forwarded as
 * ExternalAcquisitionInfoChanged. The count itself is worked out from the parameters cached for
 * the layer.
 */
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers.DataCache;
using System;
using System.Linq;

namespace Maps.Plugin.ChemiSem.Manager.SemAPI_injectables
{
    public class ChemiSemAcquisitionInfo : IExternalAcquisitionInfo
    {
        private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;

        public ChemiSemAcquisitionInfo(ITileLayerDataCache<EdsParameters> tileLayerDataCache)
        {
            this.tileLayerDataCache = tileLayerDataCache;
            this.tileLayerDataCache.ParametersChanged += TileLayerDataCache_ParametersChanged;
        }

        private void TileLayerDataCache_ParametersChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // These five properties are the only inputs NumberOfImagesToAcquire reads from the
            // parameters, so changes to any other property are not forwarded.
            if (e.PropertyName == nameof(EdsParameters.PerformEdsAcquisition)
                || e.PropertyName == nameof(EdsAnalysisParameters.Elements)
                || e.PropertyName == nameof(EdsAnalysisParameters.ProcessQuantMap)
                || e.PropertyName == nameof(EdsAnalysisParameters.ProcessCountMap)
                || e.PropertyName == nameof(EdsAnalysisParameters.ProcessPhaseMap))
            {
                ExternalAcquisitionInfoChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int NumberOfImagesToAcquire(Maps.Plugins.Interfaces.ITileLayer tileLayer)
        {
            int numberOfImages = 0;
            var edsParameters = tileLayerDataCache.GetParameters(tileLayer);
            // The result is zero when no parameters are cached, acquisition is off or no elements
            // are selected.
            if (edsParameters != null && edsParameters.PerformEdsAcquisition && edsParameters.EdsAnalysisParameters.Elements.Count > 0)
            {
                // There is one image per element for each tile that is acquired or queued; for
                // example, 10 tiles and 3 elements give 30.
                var numberOfTilesToAcquire = tileLayer.Tiles.Count(t => t.Acquired || t.Queued) * edsParameters.EdsAnalysisParameters.Elements.Count;
                // Each enabled map type adds that amount once, so the example with count and quant
                // maps enabled yields 60.
                numberOfImages += edsParameters.EdsAnalysisParameters.ProcessCountMap ? numberOfTilesToAcquire : 0;
                numberOfImages += edsParameters.EdsAnalysisParameters.ProcessQuantMap ? numberOfTilesToAcquire : 0;
                numberOfImages += edsParameters.EdsAnalysisParameters.ProcessPhaseMap ? numberOfTilesToAcquire : 0;
            }
            return numberOfImages;
        }

        public event EventHandler ExternalAcquisitionInfoChanged;

        public Guid Id => PluginGuidsHolder.ChemiSemAcquisitionInfoGuid;
    }
}
