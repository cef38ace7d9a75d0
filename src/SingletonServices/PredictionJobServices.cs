using PseudorandomForRhino.PseudorandomAPI;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PseudorandomForRhino.SingletonServices
{
    public class PredictionJobServices
    {
        private static readonly Lazy<PredictionJobServices> lazy = new Lazy<PredictionJobServices>(() => new PredictionJobServices());
        public static PredictionJobServices Instance => lazy.Value;

        /// <summary>
        /// The dictionary is keyed by job id, so adding a job with an existing id overwrites it.
        /// </summary>
        private readonly Dictionary<string, PredictionJob> PredictionJobs = new Dictionary<string, PredictionJob>();

        public event Action<PredictionJob> JobAdded;
        public event Action<PredictionJob> JobUpdated;
        public event Action JobsCleared;

        private PredictionJobServices()
        {
            // JobsCleared fires here while no handler can yet be attached, so in practice it only
            // reaches subscribers on later calls.
            ClearJobs();
        }

        public void AddJob(PredictionJob job)
        {

            // Locked because monitor callbacks write to the dictionary from other threads.
            lock (PredictionJobs)
            {
                PredictionJobs[job.JobId] = job;
            }

            JobAdded?.Invoke(job);

            // Start monitoring the job status in the background
            MonitorJobStatus(job).ContinueWith(t => RhinoApp.WriteLine($"Pseudorandom - Stopped monitoring render job {job.JobId}: {t.Exception.InnerException.Message}"),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public List<PredictionJob> GetAllJobs()
        {
            lock (PredictionJobs)
            {
                return PredictionJobs.Values.ToList();
            }
        }

        /// <summary>
        /// Clears the one dictionary under its lock; monitors of cleared jobs then stop.
        /// </summary>
        public void ClearJobs()
        {
            lock (PredictionJobs)
            {
                PredictionJobs.Clear();
            }

            JobsCleared?.Invoke();
        }

        /// <summary>
        /// Polls every 3 seconds for at most about 10 minutes; for example, 10 minutes at 3 seconds
        /// is at most about 200 polls.
        /// </summary>
        private async Task MonitorJobStatus(PredictionJob job)
        {
            DateTime startTime = DateTime.Now;
            bool continueLoop = true;
            while (continueLoop)
            { 
                if (DateTime.Now - startTime > TimeSpan.FromMinutes(10))
                {
                    // It's been too long since we started monitoring this job
                    // We'll stop monitoring it
                    continueLoop = false;
                }

                if (!continueLoop)
                {
                    break;
                }

                await APIServices.FetchPredictionJob(job.JobId, predictionJob => {
                    lock (PredictionJobs)
                    {
                        // A job cleared from the list is not put back, and its monitor stops.
                        if (!PredictionJobs.ContainsKey(job.JobId))
                        {
                            continueLoop = false;
                            return;
                        }
                        PredictionJobs[job.JobId] = predictionJob;
                    }

                    JobUpdated?.Invoke(predictionJob);

                    if (predictionJob.Status == Status.succeeded)
                    {
                        // A succeeded job with no render ids keeps being polled until renders
                        // appear or the time limit ends.
                        if (predictionJob.RenderIds == null || predictionJob.RenderIds.Count() == 0)
                        {
                            // The job succeeded, but didn't return any renders
                            // We will continue monitoring the job until it returns renders
                            // or until it' been too long
                            continueLoop = true;
                        }
                        else
                        {
                            // This job returned a successful job with renders
                            // We can stop monitoring it

                            continueLoop = false;
                        }
                    }
                    else if (predictionJob.Status == Status.canceling || predictionJob.Status == Status.canceled)
                    {
                        continueLoop = false;
                    }
                    else if (predictionJob.Status == Status.failed)
                    {
                        continueLoop = false;
                    }
                }, error => {
                    // A fetch error stops polling and marks the stored job as failed.
                    RhinoApp.WriteLine($"Pseudorandom - Could not fetch render job: {error}");
                    continueLoop = false;
                    PredictionJob failedJob;
                    lock (PredictionJobs)
                    {
                        if (!PredictionJobs.TryGetValue(job.JobId, out failedJob))
                            return;
                        failedJob.Status = Status.failed;
                    }
                    JobUpdated?.Invoke(failedJob);
                });

                await Task.Delay(3000);
            }
        }
    }
}
