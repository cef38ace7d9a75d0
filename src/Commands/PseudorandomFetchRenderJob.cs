/*
 * Registers a script-runner command that starts a background fetch of one prediction job by a
 * fixed id and returns at once. On success the job's status is printed and the job is added to the
 * shared PredictionJobServices instance; otherwise the error text is printed.
 */
using Rhino;
using Rhino.Commands;
using PseudorandomForRhino;
using PseudorandomForRhino.PseudorandomAPI;
using System;
using PseudorandomForRhino.SingletonServices;
using System.Threading.Tasks;
using Rhino.Display;
using Rhino.Input;
using System.Diagnostics.Eventing.Reader;
using System.Security.Policy;
using Rhino.UI;
using Rhino.Render;
using System.Text.Json;

namespace PseudorandomForRhino.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public class PseudorandomFetchRenderJob : Command
    {

        public PseudorandomFetchRenderJob()
        {
        }

        public override string EnglishName => "PseudorandomFetchRenderJob";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string jobId = "0f374b09-172c-4eec-8d18-96d842c0c146";

            // These two values are passed to the API helper as the attempt count and the delay
            // between attempts.
            int fetchAttempts = 1;
            int delayBetweenAttempts = 2000;

            // Task.Run starts the fetch on a thread-pool thread and is not awaited, so RunCommand
            // finishes before either callback runs.
            Task.Run(async () =>
            {
                await APIServices.FetchPredictionJobIterativelyUntilOneIsReturned(jobId, fetchAttempts, delayBetweenAttempts,
                    predictionJob =>
                    {
                        RhinoApp.WriteLine($"Render job fetched with a status of {predictionJob.Status}");

                        PredictionJobServices.Instance.AddJob(predictionJob);
                    },
                    error =>
                    {
                        RhinoApp.WriteLine("Could not fetch render job: " + error);
                    }
                );
            });

            // Success here only means the fetch was started; a failed fetch shows up later as the
            // error callback's console line.
            return Result.Success;
        }
    }
}
