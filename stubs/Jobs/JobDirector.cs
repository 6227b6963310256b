// Stand-in for the host application's job director (Maps.Plugins.Services.JobEngine): an in-memory job queue.
// RunQueuedJobs runs each queued job on the registered engine that serves it until the engine reports it
// completed, stopped or failed; completed jobs leave the queue and raise JobCompleted. The job managers
// restore their jobs on registration and save them whenever the queue changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data.Job;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services.JobEngine
{
    public class JobDirector : IProcessingJobDirector
    {
        private readonly List<IJob> jobs = new();
        private readonly List<IJobEngine> engines = new();
        private readonly List<IJobManager> managers = new();
        private IJobEngine runningEngine;

        public event EventHandler<JobEventArgs> JobCompleted;

        public IReadOnlyList<IJob> Jobs
        {
            get
            {
                lock (jobs)
                {
                    return jobs.ToList();
                }
            }
        }

        public void RegisterEngine(IJobEngine engine) => engines.Add(engine);

        public void RegisterJobManager(IJobManager manager)
        {
            managers.Add(manager);
            lock (jobs)
            {
                jobs.AddRange(manager.RestoreJobs());
            }
        }

        public void QueueJob(IJob job)
        {
            lock (jobs)
            {
                if (!jobs.Contains(job))
                {
                    jobs.Add(job);
                }
            }

            SetState(job, JobState.Queued);
            Save();
        }

        public void DequeueJob(IJob job)
        {
            Remove(job);
            Save();
        }

        public T FindJob<T>(Func<T, bool> predicate) where T : IJob => Jobs.OfType<T>().FirstOrDefault(predicate);

        // Runs the queued jobs one after another, blocking the caller until the last ends; returns how many were run.
        public int RunQueuedJobs()
        {
            int count = 0;
            while (true)
            {
                var next = Jobs.Where(j => j.JobState == JobState.Queued && j.CanBeStarted)
                    .Select(j => (job: j, engine: engines.FirstOrDefault(e => e.CanServeJob(j) && e.CanStart && e.CheckPrerequisites(j, out _))))
                    .FirstOrDefault(p => p.engine != null);
                if (next.job == null)
                {
                    return count;
                }

                Run(next.engine, next.job);
                count++;
            }
        }

        public void StopCurrentJob() => runningEngine?.Stop();

        private void Run(IJobEngine engine, IJob job)
        {
            Exception error = null;
            var ended = new ManualResetEventSlim();
            EventHandler onEnd = (s, e) => ended.Set();
            EventHandler<JobErrorEventArgs> onError = (s, e) =>
            {
                error = e.Exception;
                ended.Set();
            };
            engine.Completed += onEnd;
            engine.Stopped += onEnd;
            engine.Error += onError;
            runningEngine = engine;
            try
            {
                engine.Start(job);
            }
            catch (Exception e)
            {
                error = e;
                ended.Set();
            }

            ended.Wait();
            runningEngine = null;
            engine.Completed -= onEnd;
            engine.Stopped -= onEnd;
            engine.Error -= onError;

            if (error != null)
            {
                SetState(job, JobState.Failed);
            }
            else if (job.JobState == JobState.Processed)
            {
                Remove(job);
                JobCompleted?.Invoke(this, new JobEventArgs(job));
            }

            Save();
        }

        private void Remove(IJob job)
        {
            lock (jobs)
            {
                jobs.Remove(job);
            }

            (job as IDisposable)?.Dispose();
        }

        private static void SetState(IJob job, JobState state)
        {
            if (job is JobBase jobBase)
            {
                jobBase.JobState = state;
            }
        }

        private void Save()
        {
            foreach (var manager in managers)
            {
                manager.SaveJobs(Jobs.Where(manager.CanServe));
            }
        }
    }
}
