// Stand-in for the host application's job director services (Maps.Plugins.Interfaces.Services): the job
// queue where plug-ins register their engines and job managers and queue jobs; JobDirector
// (Maps.Plugins.Services.JobEngine) implements both.
using System;
using Maps.Common.PerseusBase;
using Maps.Plugins.Services.JobEngine;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IJobDirector
    {
        event EventHandler<JobEventArgs> JobCompleted;
        void RegisterEngine(IJobEngine engine);
        void RegisterJobManager(IJobManager manager);
    }

    public interface IProcessingJobDirector : IJobDirector
    {
        void QueueJob(IJob job);
        void DequeueJob(IJob job);
        T FindJob<T>(Func<T, bool> predicate) where T : IJob;
    }
}
