// Stand-in for the host application's job managers (Maps.Plugins.Services.JobEngine): a plug-in's job manager
// saves its jobs with the current project through the configuration provider and restores them, each job
// passed through InitializeJob (which may drop it by returning null).
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data.Job;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services.JobEngine
{
    public interface IJobManager
    {
        bool CanServe(IJob job);
        void SaveJobs(IEnumerable<IJob> jobs);
        IList<IJob> RestoreJobs();
    }

    public abstract class JobManagerBase<T> : IJobManager where T : class, IJob
    {
        private readonly IConfigurationProvider configurationProvider;
        private readonly Guid storeKey;

        protected JobManagerBase(Guid pluginGuid, IConfigurationProvider configurationProvider)
        {
            this.configurationProvider = configurationProvider;
            // The plug-in keeps its own project data under its Guid, so its jobs go under a key derived from it.
            var bytes = pluginGuid.ToByteArray();
            bytes[0] ^= 0xFF;
            storeKey = new Guid(bytes);
        }

        public abstract bool CanServe(IJob job);

        public abstract T InitializeJob(T job);

        public void SaveJobs(IEnumerable<IJob> jobs)
        {
            configurationProvider.StoreProjectData(storeKey, jobs.OfType<T>().ToList());
        }

        public IList<IJob> RestoreJobs()
        {
            var jobs = configurationProvider.GetProjectData<List<T>>(storeKey) ?? new List<T>();
            foreach (var job in jobs.OfType<JobBase>().Where(j => j.JobState is JobState.Processing or JobState.Stopping))
            {
                // A job saved while it ran was interrupted by the host closing: it waits to run again.
                job.JobState = JobState.Queued;
            }

            return jobs.Select(InitializeJob).Where(j => j != null).Cast<IJob>().ToList();
        }
    }
}
