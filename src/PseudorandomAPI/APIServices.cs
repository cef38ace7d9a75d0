/*
 * Wraps each server endpoint the plugin uses in a static async method that reports its outcome
 * through success and failure callbacks instead of return values. Most methods first confirm
 * through UserServices that a user is signed in, then read the personal access token and build an
 * APIClient for one URL from APIInfo. Each then hands ExecuteApiCallAsync a lambda that parses the
 * response data element. Exceptions thrown inside that lambda, or by the call itself, become error
 * strings for the failure callback. Starting a render job chains a POST with a background polling
 * loop that calls FetchPredictionJob until a job comes back or the attempts run out.
 */
using PseudorandomForRhino.SingletonServices;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using Rhino;
using System.Text.Json.Serialization;
using Rhino.UI;

namespace PseudorandomForRhino.PseudorandomAPI
{
    /// <summary>
    /// Holds no fields; each call creates its own APIClient and reads the token at call time, so no
    /// request state is shared between calls.
    /// </summary>
    internal class APIServices
    {
        /// <summary>
        /// Calls the server to start a prediction job, passing along the configuration objects.
        /// If the call is successful, we attempt to iteratively fetch the prediction job.
        /// </summary>
        public static async Task InitializeAndVerifyPredictionJob(string sessionId, int expectedImageCount, int expectedImageWidth, int expectedImageHeight, PredictionOutgoingBase predictionOutgoing, Action<PredictionJob> onSuccess, Action<string> onFailure)
        {

            // Verify that there's a user with a PAT, invoke error callback if not
            (bool isAuthenticated, string errorMsg) = await UserServices.Instance.VerifyCurrentUserIsAuthenticated();
            // A failed check returns before any request is sent, and here onFailure receives the
            // UserServices message unchanged, while the other methods add an API error prefix.
            if (!isAuthenticated)
            {
                onFailure?.Invoke(errorMsg);
                return;
            }

            // Get the access token
            string accessToken = UserServices.Instance.PersonalAccessToken;

            // Serialize prediction job data
            var predictionJobInitializationPayload = new PredictionJobInitializationPayload<PredictionOutgoingBase>(sessionId, expectedImageCount, expectedImageWidth, expectedImageHeight, predictionOutgoing);

            // Instantiate our APIClient
            var apiClient = new APIClient(APIInfo.predictionJobInitUrl);

            // The payload's ToJSON is evaluated inside this try, so an unsupported or mismatched
            // PredictionOutgoing type is reported through onFailure instead of escaping the
            // method.
            try
            {
                await apiClient.ExecuteApiCallAsync("POST", predictionJobInitializationPayload.ToJSON(), accessToken, (dataElement) => {
                    // Extract jobID from the json response data
                    if (dataElement.TryGetProperty("jobId", out JsonElement jobIdElement))
                    {
                        var jobId = jobIdElement.GetString();

                        RhinoApp.WriteLine($"Pseudorandom - Render job initiated as: " + jobId);

                        // Some configuration variables
                        int fetchAttempts = 10; // Number of iterative requests
                        // With 10 attempts and 1000 ms between them, polling gives up after ten
                        // waits, about ten seconds plus request time. The polling task is started
                        // but not awaited, so this method's task completes as soon as the job ID
                        // arrives, and onSuccess or onFailure fire later on a thread-pool thread,
                        // not on the caller's context.
                        int delayBetweenAttempts = 1000; // Milliseconds to wait between iterative requests

                        // Run parallel so we don't block the main thread
                        Task.Run(async () =>
                            await FetchPredictionJobIterativelyUntilOneIsReturned(
                                jobId,
                                fetchAttempts,
                                delayBetweenAttempts,
                                predictionJob => onSuccess?.Invoke(predictionJob),
                                error => onFailure?.Invoke(error)
                            )
                        );
                    }
                    else
                    {
                        // A response without jobId counts as a failure, and no polling is started.
                        string errorMessage = "InitializePredictionJob did not return a job ID.";
                        onFailure?.Invoke(errorMessage);
                    }
                });
            }
            catch (Exception e)
            {
                string errorMessage = "An error occurred during InitializePredictionJob: " + e.Message;
                onFailure?.Invoke(errorMessage);
            }
        }


        /// <summary>
        /// This call will at a fixed interval, content permitting, up until a limit call and return the job if the fetch was successful.
        /// </summary>
        public static async Task FetchPredictionJobIterativelyUntilOneIsReturned(string jobId, int fetchAttempts, int delayBetweenAttempts, Action<PredictionJob> onSuccess, Action<string> onFailure)
        {
            // fetchSuccess is captured by the success lambda below, which sets it before calling
            // onSuccess, so the job is delivered at most once.
            bool fetchSuccess = false;
            int attempt = 1;

            while (attempt <= fetchAttempts)
            {
                // Errors from each fetch are discarded by the empty lambda, and only running out
                // of attempts reports a failure. Any job with a non-null JobId ends the loop,
                // whatever its status.
                await FetchPredictionJob(jobId,
                    predictionJob => 
                    {
                        if (!fetchSuccess) // so we don't invoke multiple times
                        {
                            fetchSuccess = true;
                            onSuccess?.Invoke(predictionJob);
                        }
                    },
                    error =>
                    {
                    });

                if (fetchSuccess)
                {
                    break;
                }

                // The wait follows every unsuccessful attempt, including the last, so a failure is
                // reported only after the final delay.
                await Task.Delay(delayBetweenAttempts);

                // The flag is checked again after the wait in case it was set meanwhile, which
                // avoids sending another request.
                if (fetchSuccess)
                {
                    break;
                }

                // attempt runs from 1 to fetchAttempts; after the last one it becomes
                // fetchAttempts + 1 and the loop exits. A fetchAttempts of zero or less sends no
                // request and reports failure at once.
                attempt++;
            }

            if (!fetchSuccess)
            {
                string error = "All attempts to fetch the render job have failed.";
                onFailure?.Invoke(error);
            }
        }


        /// <summary>
        /// Call the server to fetch a prediction job using the supplied jobId
        /// </summary>
        public static async Task FetchPredictionJob(string jobId, Action<PredictionJob> onSuccess, Action<string> onFailure)
        {
            (bool isAuthenticated, string errorMsg) = await UserServices.Instance.VerifyCurrentUserIsAuthenticated();
            if (!isAuthenticated)
            {
                var strErr = $"Pseudorandom API error: '{errorMsg}'";
                onFailure?.Invoke(strErr);
                return;
            }

            // Get the access token
            string accessToken = UserServices.Instance.PersonalAccessToken;

            // Instantiate our APIClient
            var apiClient = new APIClient(string.Format(APIInfo.predictionJobFetchUrl, jobId));

            try
            {
                // The job ID is inserted into the fetch URL template with string.Format, so the
                // template's placeholder decides where it appears.
                await apiClient.ExecuteApiCallAsync("GET", null, accessToken, (dataElement) =>
                {
                    try
                    {
                        // FromJsonElement rethrows deserialization errors as
                        // InvalidOperationException, and the inner catch turns them into a failure
                        // message.
                        PredictionJob predictionJob = PredictionJob.FromJsonElement(dataElement);
                        // A JSON null body yields a null job, and a body without jobId yields a
                        // job with a null JobId; both count as a bad response.
                        if (predictionJob != null && predictionJob.JobId != null)
                        {
                            // onSuccess runs inside the inner try, so an exception it throws is
                            // reported through onFailure as well.
                            onSuccess?.Invoke(predictionJob);
                        }
                        else
                        {
                            throw new InvalidOperationException($"FetchPredictionJob returned a bad response.");
                        }
                    }
                    catch (Exception e)
                    {
                        string errorMessage = $"FetchPredictionJob encountered an error: {e.Message}";
                        onFailure?.Invoke(errorMessage);
                    }
                });
            }
            catch (Exception e)
            {
                // Errors that escape ExecuteApiCallAsync land here with a different prefix from
                // those raised while parsing, which tells the two apart in messages.
                string errorMessage = "An error occurred during FetchPredictionJob: " + e.Message;
                onFailure?.Invoke(errorMessage);
            }
        }

        /// <summary>
        /// Calls the server to initialize a render session. On success, we return the sessionId.
        /// </summary>
        public static async Task InitializeRenderSession(Action<string> onSuccess, Action<string> onFailure)
        {
            // Verify that there's a user with a PAT, invoke error callback if not
            (bool isAuthenticated, string errorMsg) = await UserServices.Instance.VerifyCurrentUserIsAuthenticated();                                                               
            if (!isAuthenticated)
            {
                var strErr = $"Pseudorandom API error: '{errorMsg}'";
                onFailure?.Invoke(strErr);
                return;
            }

            // Get the access token
            string accessToken = UserServices.Instance.PersonalAccessToken;

            // Instantiate our APIClient
            var apiClient = new APIClient(APIInfo.renderSessionInitUrl);

            try
            {
                // A POST with no body; only the sessionId field of the response is read.
                await apiClient.ExecuteApiCallAsync("POST", null, accessToken, (dataElement) => {
                    // Extract sessionId from the json response data
                    if (dataElement.TryGetProperty("sessionId", out JsonElement sessionIdElement))
                    {
                        // GetString returns null for a JSON null sessionId, and that null is
                        // passed to onSuccess as is.
                        var sessionId = sessionIdElement.GetString();
                        onSuccess?.Invoke(sessionId);
                    }
                    // Else invoke the callback with an error
                    else
                    {
                        string errorMessage = "InitializePredictionJob did not return a job ID.";
                        onFailure?.Invoke(errorMessage);
                    }
                });
            }
            catch (Exception e)
            {
                string errorMessage = "An error occurred during InitializePredictionJob: " + e.Message;
                onFailure?.Invoke(errorMessage);
            }
        }


        /// <summary>
        /// Call the server to fetch the renders of a job.
        /// </summary>
        public static async Task FetchRenders(string jobId, Action<Render[]> onSuccess, Action<string> onFailure)
        {
            (bool isAuthenticated, string errorMsg) = await UserServices.Instance.VerifyCurrentUserIsAuthenticated();
            if (!isAuthenticated)
            {
                var strErr = $"Pseudorandom API error: '{errorMsg}'";
                onFailure?.Invoke(strErr);
                return;
            }

            // Get the access token
            string accessToken = UserServices.Instance.PersonalAccessToken;

            // Instantiate our APIClient
            var apiClient = new APIClient(string.Format(APIInfo.renderFetchUrl, jobId));

            try
            {
                await apiClient.ExecuteApiCallAsync("GET", null, accessToken, (dataElement) => {
                    try
                    {
                        // Parsing is left to Render.RendersFromAPIResponse. A null or empty result
                        // is rejected, so onSuccess always receives at least one render.
                        var renders = Render.RendersFromAPIResponse(dataElement);
                        if (renders != null && renders.Any())
                        {
                            onSuccess?.Invoke(renders);
                        }
                        else
                        {
                            throw new InvalidOperationException("FetchRenders returned a bad response.");
                        }
                    }
                    catch (Exception e)
                    {
                        string errorMessage = $"FetchRenders encountered an error: {e.Message}";
                        onFailure?.Invoke(errorMessage);
                    }
                });
            }
            catch (Exception e)
            {
                string errorMessage = "An error occurred during FetchRenders: " + e.Message;
                onFailure?.Invoke(errorMessage);
            }
        }


        /// <summary>
        /// Fetches the date of the most recent succeeded semantic job.
        /// </summary>
        public static async Task FetchDateLatestSucceededSemanticJob(Action<DateTime> onSuccess, Action<string> onFailure)
        {
            // Verify that there's a user with a PAT, invoke error callback if not
            (bool isAuthenticated, string errorMsg) = await UserServices.Instance.VerifyCurrentUserIsAuthenticated();
            if (!isAuthenticated)
            {
                var strErr = $"Pseudorandom API error: '{errorMsg}'";
                onFailure?.Invoke(strErr);
                return;
            }

            // Get the access token
            string accessToken = UserServices.Instance.PersonalAccessToken;

            // Instantiate our APIClient
            var apiClient = new APIClient(APIInfo.dateLatestSucceededSemanticJobUrl);

            try
            {
                await apiClient.ExecuteApiCallAsync("GET", null, accessToken, (dataElement) =>
                {
                    try
                    {
                        // The data element must itself be a JSON string; an object, a number or
                        // null is rejected.
                        if (dataElement.ValueKind == JsonValueKind.String)
                        {
                            // Directly read the string value if the response is just a string
                            var dateString = dataElement.GetString();
                            if (string.IsNullOrEmpty(dateString))
                            {
                                throw new InvalidOperationException("The API returned an empty date.");
                            }
                            // DateTime.TryParse uses the current culture. A zone marker is converted
                            // to UTC, and a time without one is taken as UTC.
                            if (DateTime.TryParse(dateString, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsedDate))
                            {
                                // The value passed on is in UTC; for example, a time of 10:00 with
                                // offset +02:00 arrives as 08:00 with DateTimeKind.Utc.
                                parsedDate = DateTime.SpecifyKind(parsedDate, DateTimeKind.Utc);
                                onSuccess?.Invoke(parsedDate);
                            }
                            else
                            {
                                throw new FormatException($"Unable to parse the date: {dateString}");
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("The API response is not a string containing the date.");
                        }
                    }
                    catch (Exception e)
                    {
                        string errorMessage = $"Error encountered: {e.Message}";
                        onFailure?.Invoke(errorMessage);
                    }
                });
            }
            catch (Exception e)
            {
                string errorMessage = "An error occurred during the API call: " + e.Message;
                onFailure?.Invoke(errorMessage);
            }
        }

        /// <summary>
        /// Verifies a Personal Access Token (PAT).
        /// </summary>
        public static async Task VerifyPATAndUpdateUserDetails(Action<JsonElement> onSuccess, Action<string> onFailure, Action<string> onError)
        {
            // Get the access token
            string accessToken = UserServices.Instance.PersonalAccessToken;

            // Instantiate our APIClient
            var apiClient = new APIClient(APIInfo.tokenVerificationUrl);

            // This call skips the sign-in check used elsewhere and sends the token exactly as it
            // is currently stored.
            try
            {
                await apiClient.ExecuteApiCallAsync("GET", null, accessToken, (dataElement) =>
                {
                    try
                    {
                        // onFailure receives the server's message when it rejects the token;
                        // onError receives malformed responses and transport exceptions.
                        if (dataElement.ValueKind == JsonValueKind.Object)
                        {
                            var userDetails = dataElement;
                            // GetProperty throws when tokenIsValid is missing, and GetBoolean
                            // throws when it is not true or false. Both cases land in the catch
                            // below and go to onError, not onFailure.
                            var tokenIsValid = userDetails.GetProperty("tokenIsValid").GetBoolean();

                            if (!tokenIsValid)
                            {
                                string errMsg = userDetails.GetProperty("message").GetString();
                                onFailure?.Invoke(errMsg);
                            }
                            else // success
                            {
                                // Get the user profile from the success response
                                var userProfile = userDetails.GetProperty("userProfile");
                                // Only the userProfile sub-object is passed on. If it is missing,
                                // GetProperty throws and the call ends in onError.
                                onSuccess?.Invoke(userProfile);
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("The API response is not formatted appropriately.");
                        }
                    }
                    catch (Exception e)
                    {
                        string errorMessage = $"Error encountered: {e.Message}";
                        onError?.Invoke(errorMessage);
                    }
                });
            }
            catch (Exception e)
            {
                string errorMessage = "An error occurred during the API call: " + e.Message;
                onError?.Invoke(errorMessage);
            }
        }


        /// <summary>
        /// Gets the kickoff default values for render settings
        /// </summary>
        public static async Task FetchDefaultKickoffValues(Action<JsonElement> onSuccess, Action<string> onFailure)
        {
            // Instantiate our APIClient
            var apiClient = new APIClient(APIInfo.defaultRenderSettingsUrl);

            try
            {
                // The request is sent with a null access token and no sign-in check, and the raw
                // data element is passed on without parsing.
                await apiClient.ExecuteApiCallAsync("GET", null, null, (dataElement) =>
                {
                    try
                    {
                        // This try guards only the callback: an exception thrown by onSuccess is
                        // reported through onFailure.
                        onSuccess?.Invoke(dataElement);
                    }
                    catch (Exception e)
                    {
                        string errorMessage = $"Error encountered: {e.Message}";
                        onFailure?.Invoke(errorMessage);
                    }
                });
            }
            catch (Exception e)
            {
                string errorMessage = "An error occurred during the API call: " + e.Message;
                onFailure?.Invoke(errorMessage);
            }
        }
    }
}
