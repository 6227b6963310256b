/*
 * A scheduled job, serializable by data contract, that asks for the EDS data of one tile layer to
 * be reprocessed without the microscope. Only the layer Guid and ProcessingPrepared are data
 * members; the live layer reference is not. Data-contract deserialization skips constructors, so
 * Initialize must be called again with the layer to restore the reference and the name
 * subscription. The display name follows the layer's DisplayName through its PropertyChanged
 * event, and Dispose removes that handler.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Maps.Common.PerseusBase;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Data.Job;
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager
{
	[DataContract(IsReference = true)]
	[KnownType(typeof(JobBase))]
	public sealed class EdsReprocessingJob : JobBase, IEdsReprocessingJob
	{
		[DataMember] public Guid TileLayerGuid { get; private set; }

		private ITileLayer processedTileLayer;
		private bool disposed = false;

		public EdsReprocessingJob(ITileLayer tileLayer)
		{
			this.PluginGuid = PluginGuidsHolder.Guid;
			this.UsesMicroscope = false;
			this.IsScheduled = true;
			JobState = JobState.Unprocessed;

			ProcessingPrepared = false;
			Initialize(tileLayer);
		}

		public bool Contains(Guid layerGuid)
		{
			return TileLayerGuid == layerGuid;
		}

		/// <summary>
		/// Always false, since a job refers to exactly one layer.
		/// </summary>
		public bool ContainsAnotherLayerExcept(Guid layerGuid)
		{
			return false;
		}

		/// <summary>
		/// Kept across a stop: the engine sets it true after preparing, so a restarted run skips
		/// the reset and the estimation step.
		/// </summary>
		[DataMember] public bool ProcessingPrepared { get; set; }

		public void Initialize(ITileLayer tileLayer)
		{
			this.TileLayerGuid = tileLayer.Guid;
			this.processedTileLayer = tileLayer;
			this.processedTileLayer.PropertyChanged += this.TileLayer_PropertyChanged;
			CanBeStarted = true;
			this.UpdateDisplayName();
		}

		public void SetJobState(JobState jobState)
		{
			this.JobState = jobState;
		}

		public void SetProgress(double progress)
		{
			this.Progress = progress;
		}

		/// <summary>
		/// The flag makes repeat calls do nothing; Initialize must have run first so there is a
		/// layer to unsubscribe from.
		/// </summary>
		public void Dispose()
		{
			if (!disposed)
			{
				this.processedTileLayer.PropertyChanged -= this.TileLayer_PropertyChanged;
				disposed = true;
			}
		}

		private void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ITileLayer.DisplayName))
			{
				this.UpdateDisplayName();
			}
		}

		private void UpdateDisplayName()
		{
			this.DisplayName = "Processing EDS for: " + this.processedTileLayer.DisplayName;
		}
	}
}
