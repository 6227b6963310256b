/*
 * Job manager for EdsReprocessingJob instances under the plugin Guid; it reattaches each job to
 * its live tile layer, found by the stored Guid.
 */
using System;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.JobEngine;

namespace Maps.Plugin.ChemiSem.Manager
{
	public class EdsReprocessingJobManager : JobManagerBase<EdsReprocessingJob>
	{
		private readonly ILayersManagerService layersManagerService;

		public EdsReprocessingJobManager(
			IConfigurationProvider configurationProvider,
			ILayersManagerService layersManagerService)
			: base(PluginGuidsHolder.Guid, configurationProvider)
		{
			this.layersManagerService = layersManagerService;
		}

		public override bool CanServe(IJob job)
		{
			return job is EdsReprocessingJob;
		}

		/// <summary>
		/// Returns null, leaving the job unattached, when the layer is gone or is not an
		/// ITileLayer.
		/// </summary>
		public override EdsReprocessingJob InitializeJob(EdsReprocessingJob job)
		{
			var tileLayer = this.layersManagerService.FindLayer(job.TileLayerGuid) as ITileLayer;
			if (tileLayer != null)
			{
				job.Initialize(tileLayer);
				return job;
			}

			return null;
		}
	}
}
