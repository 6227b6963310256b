/*
 * Job contract that combines several job interfaces with change notification and disposal, and
 * adds tile-layer initialization, a prepared flag, and setters for job state and progress.
 */
using Maps.Common.PerseusBase;
using System.ComponentModel;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsReprocessingJob : ITileLayerJob, IQueryTileLayerJob, IJob, INotifyPropertyChanged, IPersistableJob, System.IDisposable
    {
        bool ProcessingPrepared { get; set; }
        void Initialize(Maps.Plugins.Interfaces.ITileLayer tileLayer);
        void SetJobState(Maps.Common.PerseusBase.JobState jobState);
        void SetProgress(double progress);
    }
}
