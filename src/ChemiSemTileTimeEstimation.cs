/*
 * Turns a layer manager's per-tile acquisition estimate into a TimeSpan and raises
 * TimeEstimationChanged when a setting that affects it changes. The constructor subscribes to the
 * selection service. On each current-layer change, the PropertyChanged handler is moved from the
 * previous layer's cached EDS parameters to the new layer's. A change to one of six listed
 * properties then raises the event with the current layer's Guid.
 */
using System;
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.Interfaces;
using Maps.Plugin.ChemiSem.Manager.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager
{
	public class ChemiSemTileTimeEstimation : IExternalTileTimeEstimation
	{
		private readonly ChemiSemTileLayerManager chemiSemTileLayerManager;
		private readonly ISelectionService selectionService;
		private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
		private ILayer currentLayer;
		private IEdsParameters edsParameters;

		public ChemiSemTileTimeEstimation(ChemiSemTileLayerManager chemiSemTileLayerManager, ITileLayerDataCache<EdsParameters> tileLayerDataCache, ISelectionService selectionService)
		{
			this.chemiSemTileLayerManager = chemiSemTileLayerManager;
			this.selectionService = selectionService;
			this.tileLayerDataCache = tileLayerDataCache;

			// Until the first layer change, edsParameters is null, so no parameter edit can raise
			// TimeEstimationChanged.
			this.selectionService.CurrentLayerChanged += this.SelectionService_CurrentLayerChanged;
		}
		
		public Guid Id => PluginGuidsHolder.ChemiSemTileTimeEstimationGuid;

		public event EventHandler<Guid> TimeEstimationChanged;

		public TimeSpan GetEstimatedTimeForTile(Guid tileSetId)
		{
			// estimation is in seconds
			var duration = this.chemiSemTileLayerManager.EstimateSingleTileAcquisitionTime(tileSetId);
			// A manager estimate of 2.5 becomes a TimeSpan of 2.5 seconds.
			return TimeSpan.FromSeconds(duration);
		}

		private void OnTimeEstimationChanged(Guid tileSetId)
		{
			this.TimeEstimationChanged?.Invoke(this, tileSetId);
		}

		private void SelectionService_CurrentLayerChanged(object sender, EventArgs e)
		{
			// The event reports currentLayer, not the sender. Without this unhook, edits to a
			// previously selected layer's parameters would be reported under the new layer's Guid.
			if (this.edsParameters != null)
			{
				this.edsParameters.PropertyChanged -= this.EdsParameters_PropertyChanged;
			}

			this.currentLayer = this.selectionService.CurrentLayer;
			// A null result leaves no parameters subscribed until the next layer change.
			this.edsParameters = this.tileLayerDataCache.GetParameters(this.currentLayer);

			if (this.edsParameters != null)
			{
				this.edsParameters.PropertyChanged += this.EdsParameters_PropertyChanged;
			}
		}

		private void EdsParameters_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Property names not in this list are ignored.
			if (e.PropertyName == nameof(this.edsParameters.PerformEdsAcquisition) ||
				e.PropertyName == nameof(this.edsParameters.DwellTimeInSeconds) ||
				e.PropertyName == nameof(this.edsParameters.ScanResolution) ||
				e.PropertyName == nameof(this.edsParameters.NumberOfFrames) ||
				e.PropertyName == "CombineWithBseAcquisition" ||
				e.PropertyName == "EdsAnalysisParameters")
			{
				this.OnTimeEstimationChanged(this.currentLayer.Guid);
			}
		}
	}
}
