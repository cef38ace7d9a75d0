/*
 * Sends one HTTP GET or POST to a fixed URL, optionally with bearer-token headers, and hands the
 * "data" member of a JSON reply shaped like {"success": true, "data": ...} to a callback on the
 * Rhino UI thread. ExecuteApiCallAsync picks ApiAsyncGet or ApiAsyncPost by method name. Each of
 * those builds its own HttpClient from CreateHttpClientHandler, whose certificate check accepts
 * only error-free certificates for hosts in APIInfo.TrustedHosts. HTTP and reply-shape failures
 * become ApiException with a status code, which ExecuteApiCallAsync either logs (404) or wraps and
 * rethrows. The isCallbackInvoked flag lets an instance deliver at most one callback in its
 * lifetime.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Rhino;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;


namespace PseudorandomForRhino.PseudorandomAPI
{

    public class APIClient
    {
        /// <summary>
        /// Target of every request; it is set once in the constructor and also printed in the 404
        /// message.
        /// </summary>
        private readonly string Url;

        // Flag variable to ensure the call is made only once
        private bool isCallbackInvoked = false;


        public APIClient(string url)
        {
            // A null url is rejected here, so requests never run against a missing address.
            Url = url ?? throw new ArgumentNullException(nameof(url));
        }

        /// <summary>
        /// Both headers go on every request when a token is given; the token is placed verbatim
        /// after "Bearer ".
        /// </summary>
        private Dictionary<string, string> ApiAuthHeaders(string accessToken)
        {
            return new Dictionary<string, string>
            {
                { "Authorization", $"Bearer {accessToken}" },
                { "x-token-type", "pseudorandom" }
            };
        }

        public async Task ExecuteApiCallAsync(string method, string payload, string accessToken, Action<JsonElement> callback)
        {
            // The flag is only set inside the UI-thread lambda, so a second call made before that
            // lambda runs still sends its request; the lambda's own check then drops the extra
            // callback.
            if (isCallbackInvoked)
                return;  // Return early if callback already invoked

            Dictionary<string, string> headers = null;
            // With a null token the request is sent without any auth headers.
            if (accessToken != null)
                headers = ApiAuthHeaders(accessToken);

            try
            {
                string response;
                // Matching ignores case, so "post" works; a null method throws here and is wrapped
                // by the general catch below.
                switch (method.ToUpper())
                {
                    case "GET":
                        response = await ApiAsyncGet(headers);
                        break;
                    case "POST":
                        response = await ApiAsyncPost(payload, headers);
                        break;
                    default:
                        // Caught by the general catch below and rethrown wrapped.
                        throw new NotImplementedException($"The method {method} is not supported");
                }

                // Parsing runs here, so its errors reach the catch blocks below; only the callback
                // runs on the UI thread, with a copy of the data that outlives the document.
                using (JsonDocument doc = System.Text.Json.JsonDocument.Parse(response))
                {
                    // GetBoolean throws if "success" is not a JSON boolean, which ends in the
                    // general catch as an unexpected error; a missing or false "success" falls
                    // through to the "error" check.
                    if (doc.RootElement.TryGetProperty("success", out JsonElement success) && success.GetBoolean())
                    {
                        if (doc.RootElement.TryGetProperty("data", out JsonElement data))
                        {
                            JsonElement dataCopy = data.Clone();
                            // Only this lambda sets the flag, so the once-only rule is enforced on
                            // the UI thread where the callback runs.
                            RhinoApp.InvokeOnUiThread(() =>
                            {
                                // Ensure the callback is only invoked once
                                if (isCallbackInvoked) return;

                                // Mark the callback as invoked
                                isCallbackInvoked = true;
                                callback?.Invoke(dataCopy);
                            });
                        }
                        else
                        {
                            // Like the two throws below, this uses BadRequest, so it never takes
                            // the 404 branch and is rethrown wrapped.
                            throw new ApiException("The API replied, but the 'data' object was not found.", HttpStatusCode.BadRequest);
                        }
                    }
                    else if (doc.RootElement.TryGetProperty("error", out JsonElement error))
                    {
                        // Example: {"success": false, "error": "bad input"} becomes a message of
                        // "Error: bad input"; GetString throws if "error" is not a string.
                        throw new ApiException($"Error: {error.GetString()}", HttpStatusCode.BadRequest);
                    }
                    else
                    {
                        throw new ApiException("The API replied with an unexpected response.", HttpStatusCode.BadRequest);
                    }
                }

            }

            // Handle specific exception types
            catch (ApiException ex)
            {
                // Only a 404 is swallowed: it is logged to the Rhino command line and the method
                // completes with no callback. The exception thrown in the else branch is not
                // caught by the sibling catch below, so it leaves wrapped once.
                if(ex.StatusCode == HttpStatusCode.NotFound)
                {
                    RhinoApp.WriteLine($"Pseudorandom - Cannot connect to the Pseudorandom API.\nTried connecting to: {this.Url}\nAre we even on the internet??");
                }
                else throw new Exception($"ExecuteApiCallAsync: API Error occurred: {ex.Message}", ex);
            }
            // Catch all other exceptions
            catch (Exception ex) { throw new Exception($"ExecuteApiCallAsync: An unexpected error occurred: {ex.Message}", ex); }
        }


        /// <summary>
        /// Applies the headers to a fresh client, then reads the body before checking the status,
        /// so a failed reply's text goes into the ApiException together with its status code.
        /// </summary>
        private async Task<string> ApiAsyncGet(Dictionary<string, string> headers)
        {
            var handler = CreateHttpClientHandler();
            // The client is disposed at the end of this block, and the handler with it, so nothing
            // is reused between requests.
            using (var httpClient = new HttpClient(handler))
            {
                // Headers
                if (headers != null)
                {
                    foreach (var header in headers)
                        httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
                }

                // Transport failures, including a rejected certificate, throw HttpRequestException
                // here rather than ApiException, so they reach the general catch instead of the
                // 404 branch.
                var response = await httpClient.GetAsync(Url);

                // Read the response content as a string
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return responseContent;
                }
                else
                {
                    // These should be somewhat detailed messages hopefully surfaced from the API response
                    throw new ApiException($"Failed to POST TO API. Message: {responseContent}", response.StatusCode);
                }
            }
        }

        /// <summary>
        /// Works like ApiAsyncGet; a null payload sends the POST with no body, otherwise the
        /// payload is sent unchanged as UTF-8 JSON text.
        /// </summary>
        private async Task<string> ApiAsyncPost(string payload, Dictionary<string, string> headers)
        {
            var handler = CreateHttpClientHandler();
            using (var httpClient = new HttpClient(handler))
            {
                // Headers
                if (headers != null)
                {
                    foreach (var header in headers)
                        httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
                }

                // Create the content object from the payload we want to send
                var content = payload != null ? new StringContent(payload, Encoding.UTF8, "application/json") : null;

                var response = await httpClient.PostAsync(Url, content);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return responseContent;
                }
                else
                {
                    // These should be somewhat detailed messages hopefully surfaced from the API response
                    throw new ApiException($"Failed to POST TO API. Message: {responseContent}", response.StatusCode);
                }
            }
        }

        /// <summary>
        /// Creates a new handler for each request; its callback replaces the default certificate
        /// check entirely.
        /// </summary>
        private HttpClientHandler CreateHttpClientHandler()
        {
            return new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                {
                    // Any policy error, such as a name mismatch or an untrusted chain, rejects the
                    // connection whatever the host.
                    if (sslPolicyErrors != SslPolicyErrors.None)
                    {
                        RhinoApp.WriteLine($"SSL Error: {sslPolicyErrors}");
                        return false;
                    }
                    // Any sender other than a request message is rejected.
                    if (sender is HttpRequestMessage request)
                    {
                        // The comparison ignores case, so a host that differs from a listed entry
                        // only in letter case is accepted.
                        if (APIInfo.TrustedHosts.Any(host => request.RequestUri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)))
                            return true;
                        RhinoApp.WriteLine("request.RequestUri.Host is not a TrustedHost");
                        RhinoApp.WriteLine(request.RequestUri.Host);
                        return false;
                    }
                    else
                    {
                        RhinoApp.WriteLine($"sender is something unexpected: {sender}");
                        return false;
                    }
                }
            };
        }

    }

    /// <summary>
    /// Carries the HTTP status so a 404 can be told apart; reply-shape errors use BadRequest even
    /// though the server did not send that status.
    /// </summary>
    public class ApiException : Exception
        {
            public HttpStatusCode StatusCode { get; }

            public ApiException(string message, HttpStatusCode statusCode)
                : base(message)
            {
                this.StatusCode = statusCode;
            }
        }
}
