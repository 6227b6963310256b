// Stand-in for the host application's job contracts (Maps.Common.PerseusBase): job states, job and engine
// interfaces and the event args that the job director and the job engines exchange.
using System;
using System.ComponentModel;

namespace Maps.Common.PerseusBase
{
    public enum JobState
    {
        Unprocessed,
        Queued,
        Processing,
        Stopping,
        Processed,
        Failed
    }

    public interface IJob : INotifyPropertyChanged
    {
        JobState JobState { get; }
        double Progress { get; }
        bool CanBeStarted { get; }
    }

    public interface ITileLayerJob : IJob
    {
        Guid TileLayerGuid { get; }
    }

    public interface IQueryTileLayerJob : IJob
    {
        bool Contains(Guid layerGuid);
    }

    // Marks a job that its job manager saves with the project and restores.
    public interface IPersistableJob : IJob
    {
    }

    public interface IJobEngine
    {
        bool CanStart { get; }

        event EventHandler Stopped;
        event EventHandler Completed;
        event EventHandler<JobErrorEventArgs> Error;

        bool CanServeJob(IJob job);
        bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple);
        void Start(IJob job);
        void Stop();
    }

    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(IJob job) => Job = job;

        public IJob Job { get; }
    }

    public class JobErrorEventArgs : EventArgs
    {
        public JobErrorEventArgs(Exception exception) => Exception = exception;

        public Exception Exception { get; }
    }

    public class WarningEventArgs : EventArgs
    {
    }
}
