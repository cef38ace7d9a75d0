/*
 * Holds the process-wide state of the current render session: its id, a ready flag and a request
 * counter. InitializeRenderSession wraps the callback-based API request in a Task and caches the
 * returned id. ClearRenderSession resets that state and clears prediction jobs. Each of these
 * state changes raises SessionStateChanged.
 */
using PseudorandomForRhino.PseudorandomAPI;
using Rhino;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PseudorandomForRhino.SingletonServices
{
    internal class RenderSessionServices
    {
        public event Action SessionStateChanged;

        private static readonly Lazy<RenderSessionServices> lazy = new(() => new RenderSessionServices());

        private string renderSessionId;
        private bool sessionIsReady;
        private int requestCount;

        public int RequestCount => requestCount;

        public bool SessionIsReady => sessionIsReady;

        public string RenderSessionId => renderSessionId;

        public string FriendlyName
        {
            get
            {
                if (string.IsNullOrEmpty(renderSessionId))
                {
                    return null;
                }
                else
                {
                    // Everything after the first underscore is the friendly name. For example,
                    // "abc_blue_fox" gives "blue_fox". An id without any underscore throws.
                    string[] parts = renderSessionId.Split('_');
                    if (parts.Length < 2)
                    {
                        throw new Exception("renderSessionId is an unexpected format");
                    }

                    return string.Join("_", parts.Skip(1));
                }
            }
        }

        public static RenderSessionServices Instance => lazy.Value;

        private RenderSessionServices()
        {
            // Construction goes through ClearRenderSession, so creating this instance also reaches
            // PredictionJobServices.Instance and clears its jobs.
            ClearRenderSession();
        }

        public Task<string> InitializeRenderSession()
        {
            // A ready session is reused. Otherwise each call starts a new request, so calls made
            // before one completes each send their own request.
            if (sessionIsReady)
            {
                return Task.FromResult(renderSessionId);
            }

            var tcs = new TaskCompletionSource<string>();

            APIServices.InitializeRenderSession(
                (string id) =>
                {
                    // The id, the ready flag and the event are all updated before SetResult, so
                    // code resuming after the await sees the new session state.
                    renderSessionId = id;
                    sessionIsReady = true;
                    OnSessionStateChanged();
                    tcs.SetResult(id);
                },
                (string error) =>
                {
                    sessionIsReady = false;
                    RhinoApp.WriteLine("Pseudorandom - Could not initialize render session: " + error);
                    OnSessionStateChanged();
                    tcs.SetException(new Exception(error));
                });

            return tcs.Task;
        }

        public void ClearRenderSession()
        {
            sessionIsReady = false;
            renderSessionId = null;
            // The request count is reset only here; TESTONLY_SetRenderSession leaves it unchanged.
            requestCount = 0;
            OnSessionStateChanged();

            // there is no session to render to anymore, so clear any jobs.
            PredictionJobServices.Instance.ClearJobs();
        }

        public void TESTONLY_SetRenderSession(string id)
        {
            sessionIsReady = true;
            renderSessionId = id;
            OnSessionStateChanged();
        }

        public void IncrementRequestCount()
        {
            requestCount++;
        }

        public string GetURL()
        {
            if (!string.IsNullOrEmpty(renderSessionId))
            {
                // The session id fills placeholder {0} in the URL format string.
                return string.Format(APIInfo.renderSessionUrl, renderSessionId);
            }
            else
            {
                throw new InvalidOperationException("Cannot create session URL: Render session ID is null or empty");
            }
        }

        protected virtual void OnSessionStateChanged()
        {
            SessionStateChanged?.Invoke();
        }
    }
}
