// Stand-in for the render and sign-in service that the plug-in talks to. Users, default render
// settings and stored jobs come from a JSON data file; new sessions and jobs are kept in memory. A
// job moves from pending through processing to succeeded within a few seconds, then lists one
// render id per expected image. Replies are {"success":true,"data":...} or {"success":false,"error":...}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace RenderService
{
    public class RenderServer : IDisposable
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        private readonly HttpListener listener = new HttpListener();
        private readonly JsonArray users;
        private readonly JsonObject defaultRenderSettings;
        private readonly Dictionary<string, string> sessionOwners = new Dictionary<string, string>();
        private readonly Dictionary<string, DateTime> jobCreated = new Dictionary<string, DateTime>();
        /// <summary>What the request did, for the console line; set while handling it.</summary>
        private string note;

        /// <summary>Every job the service holds, stored ones and those the plug-in started.</summary>
        public List<JsonObject> Jobs { get; }

        public RenderServer(string dataPath, string prefix = "http://localhost:3000/")
        {
            var data = JsonNode.Parse(File.ReadAllText(dataPath)).AsObject();
            users = data["users"].AsArray();
            defaultRenderSettings = data["defaultRenderSettings"].AsObject();
            Jobs = data["jobs"].AsArray().Select(j => j.AsObject()).ToList();
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            string dataPath = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service-data.json");
            using (var server = new RenderServer(dataPath))
            {
                server.Start();
                Console.WriteLine("[service] listening on http://localhost:3000/");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public void Dispose() => listener.Close();

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException)
            {
                return;
            }

            int status;
            JsonObject reply;
            lock (Jobs)
            {
                note = "";
                try
                {
                    (status, reply) = Handle(context.Request);
                }
                catch (Exception e)
                {
                    (status, reply) = Fail(400, "Bad request: " + e.Message);
                }
                Console.WriteLine($"[service] {context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {status} {note}");
            }

            byte[] body = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private (int, JsonObject) Handle(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string method = request.HttpMethod;

            if (method == "GET" && path == "/api/ping/defaultRenderSettings")
                return Ok(new JsonObject { ["settings"] = defaultRenderSettings.DeepClone() });

            if (request.Headers["x-token-type"] != "pseudorandom")
                return Fail(401, "Unsupported token type.");
            string auth = request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || auth.Length == "Bearer ".Length)
                return Fail(401, "Missing bearer token.");
            string token = auth.Substring("Bearer ".Length);
            var user = users.Select(u => u.AsObject()).FirstOrDefault(u => (string)u["token"] == token);

            if (method == "GET" && path == "/api/token/verify")
            {
                if (user == null)
                    return Ok(new JsonObject { ["tokenIsValid"] = false, ["message"] = "This personal access token is not recognised." });
                var profile = new JsonObject();
                foreach (var key in new[] { "userId", "name", "role", "balance" })
                    profile[key] = user[key].DeepClone();
                return Ok(new JsonObject { ["tokenIsValid"] = true, ["userProfile"] = profile });
            }

            if (user == null)
                return Fail(401, "This personal access token is not recognised.");
            string userId = (string)user["userId"];

            if (method == "POST" && path == "/api/renderSession/initialize")
            {
                string sessionId = $"session_{((string)user["name"]).Split(' ')[0].ToLowerInvariant()}-{sessionOwners.Count + 1}";
                sessionOwners[sessionId] = userId;
                note = "new session " + sessionId;
                return Ok(new JsonObject { ["sessionId"] = sessionId });
            }

            if (method == "POST" && path == "/api/predictionJob/initialize")
                return InitializeJob(JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()).AsObject(), userId);

            const string jobPrefix = "/api/predictionJob/";
            if (method == "GET" && path.StartsWith(jobPrefix))
            {
                string jobId = path.Substring(jobPrefix.Length);
                var job = Jobs.FirstOrDefault(j => (string)j["jobId"] == jobId && (string)j["userId"] == userId);
                if (job == null)
                    return Fail(404, $"Prediction job {jobId} was not found.");
                Advance(job);
                note = (string)job["status"];
                return Ok(job.DeepClone());
            }

            return Fail(404, $"No endpoint {method} {path}.");
        }

        private (int, JsonObject) InitializeJob(JsonObject body, string userId)
        {
            string sessionId = (string)body["sessionId"];
            if (sessionId == null || !sessionOwners.TryGetValue(sessionId, out var owner) || owner != userId)
                return Fail(403, "The render session does not belong to this user.");

            var outgoing = body["predictionOutgoing"]?.AsObject();
            if (outgoing == null)
                return Fail(400, "predictionOutgoing is missing.");
            string type = (string)outgoing["type"], subtype = (string)outgoing["subtype"];
            int expectedCount = (int?)body["expectedImageCount"] ?? 0;
            int width = (int?)body["expectedImageWidth"] ?? 0, height = (int?)body["expectedImageHeight"] ?? 0;

            if (type != "semantic" || (subtype != "multiseed" && subtype != "singleseed"))
                return Fail(400, $"Unsupported prediction type {type}/{subtype}.");
            foreach (var image in new[] { "imgDepth", "imgSemantic" })
                if (!IsBase64Png((string)outgoing[image]))
                    return Fail(400, $"{image} is not a base64 PNG image.");
            int wantedCount = subtype == "singleseed" ? 1 : (int?)outgoing["numSeedVariations"] ?? 0;
            if (expectedCount < 1 || expectedCount != wantedCount)
                return Fail(400, $"expectedImageCount {expectedCount} does not match the {subtype} request ({wantedCount}).");
            if (width < 1 || height < 1)
                return Fail(400, "The expected image size is missing.");

            string jobId = Guid.NewGuid().ToString();
            string now = DateTime.UtcNow.ToString("o");
            Jobs.Add(new JsonObject
            {
                ["jobId"] = jobId,
                ["sessionId"] = sessionId,
                ["userId"] = userId,
                ["createdAt"] = now,
                ["updatedAt"] = now,
                ["originEnvironment"] = body["originEnvironment"]?.DeepClone(),
                ["originId"] = body["originId"]?.DeepClone(),
                ["status"] = "pending",
                ["predictionOutgoing"] = outgoing.DeepClone(),
                ["ExpectedImageCount"] = expectedCount,
                ["ExpectedImageWidth"] = width,
                ["ExpectedImageHeight"] = height,
            });
            jobCreated[jobId] = DateTime.UtcNow;
            note = $"job {jobId} in {sessionId}, {subtype} x{expectedCount} at {width}x{height}, prompts {outgoing["mapSemanticStr"]}";
            return Ok(new JsonObject { ["jobId"] = jobId });
        }

        /// <summary>Pending for the first second, processing until the third, then succeeded.</summary>
        private void Advance(JsonObject job)
        {
            string jobId = (string)job["jobId"];
            if (!jobCreated.TryGetValue(jobId, out var created) || (string)job["status"] == "succeeded")
                return;
            double seconds = (DateTime.UtcNow - created).TotalSeconds;
            string status = seconds < 1 ? "pending" : seconds < 3 ? "processing" : "succeeded";
            if (status == (string)job["status"])
                return;
            job["status"] = status;
            job["updatedAt"] = DateTime.UtcNow.ToString("o");
            if (status == "succeeded")
            {
                var renderIds = new JsonArray();
                for (int i = 1; i <= (int)job["ExpectedImageCount"]; i++)
                    renderIds.Add($"render_{jobId.Substring(0, 8)}_{i}");
                job["RenderIds"] = renderIds;
                job["ComputeTime"] = Math.Round(seconds, 2);
            }
        }

        private static bool IsBase64Png(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            try
            {
                byte[] bytes = Convert.FromBase64String(text);
                return bytes.Length > PngSignature.Length && bytes.Take(PngSignature.Length).SequenceEqual(PngSignature);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static (int, JsonObject) Ok(JsonNode data) => (200, new JsonObject { ["success"] = true, ["data"] = data });

        private (int, JsonObject) Fail(int status, string error)
        {
            note = error;
            return (status, new JsonObject { ["success"] = false, ["error"] = error });
        }
    }
}
