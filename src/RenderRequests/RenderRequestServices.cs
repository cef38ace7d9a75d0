/*
 * Starts a render for one semantic prediction: it works out how many images the request should
 * yield, then on a background task reuses or creates the render session, asks the API to create
 * and verify the prediction job, and on success hands the job to PredictionJobServices, which
 * stores it and polls its status. The browser is opened on the session page only for the first
 * successful request in a session.
 */
using PseudorandomForRhino.PseudorandomAPI;
using PseudorandomForRhino.SingletonServices;
using Rhino;
using Rhino.UI;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace PseudorandomForRhino.RenderRequests
{
    internal class RenderRequestServices
    {
        public static void HandleRenderRequest(SemanticPredictionOutgoing predictionOutgoing, System.Drawing.Size size)
        {
            // The -1 never reaches the API, because every branch below sets the count or throws. A
            // multiseed request expects one image per seed variation, so 4 variations gives 4, and
            // a single-seed request expects 1.
            int expectedImageCount = -1;
            if (predictionOutgoing is SemanticPredictionOutgoingMultiseed multiseed)
            {
                expectedImageCount = multiseed.NumSeedVariations;
            }
            else if (predictionOutgoing is SemanticPredictionOutgoingSingleseed)
            {
                expectedImageCount = 1;
            }
            else
            {
                throw new InvalidOperationException("Unexpected SemanticPredictionOutgoing subtype: " + predictionOutgoing.GetType().Name);
            }

            // The task is not awaited, so the method returns before any session or job exists, and
            // exceptions inside it, including the throw below, only fault that task.
            Task.Run(async () =>
            {
                string renderSessionId;
                if (RenderSessionServices.Instance.SessionIsReady)
                {
                    renderSessionId = RenderSessionServices.Instance.RenderSessionId;
                }
                else
                {
                    renderSessionId = await RenderSessionServices.Instance.InitializeRenderSession();
                }

                if (string.IsNullOrEmpty(renderSessionId))
                {
                    MessageBox.Show("Render session could not be initialized.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    throw new InvalidOperationException("Render session could not be initialized.");
                }

                // Initialize and verify prediction
                await APIServices.InitializeAndVerifyPredictionJob(renderSessionId, expectedImageCount, size.Width,
                    size.Height, predictionOutgoing, predictionJob =>
                    {
                        PredictionJobServices.Instance.AddJob(predictionJob);
                        // The count is read before IncrementRequestCount, so only the first
                        // successful job of a session opens the browser.
                        if (RenderSessionServices.Instance.RequestCount == 0)
                        {
                            string url = RenderSessionServices.Instance.GetURL();

                            // Open the URL in the default web browser
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = url,
                                UseShellExecute = true
                            });
                        }
                        RenderSessionServices.Instance.IncrementRequestCount();
                    }, error =>
                    {
                        // On failure nothing is added to PredictionJobServices, so no JobAdded
                        // event is raised and the list shows no card for it; the error only goes
                        // to the Rhino command line.
                        RhinoApp.WriteLine("Pseudorandom - Failure! Render job failed to initialize: " + error);
                    });
            });
        }
    }
}
