/*
 * Exercises the plug-in's own classes directly, outside the typed commands. It covers the settings
 * sliders and the values derived from them, prompt grouping and colours, the semantic map string,
 * the request JSON and its converter, the API client's handling of replies, the iterative job
 * fetch, the encrypted token store, friendly names and capture resizing. Most tests build their
 * objects themselves. Those that use PluginFixture rely on its open scene, its local render
 * service and its captured output. One test starts its own HttpListener on port 3001 to send
 * chosen replies to an APIClient.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Rhino;
using PseudorandomForRhino.PseudorandomAPI;
using PseudorandomForRhino.PseudorandomCapture;
using PseudorandomForRhino.SingletonServices;
using Xunit;

namespace PseudorandomForRhino.Tests
{
    /// <summary>The rules that the jobs rest on, through the plug-in's own classes.</summary>
    [Collection("plugin")]
    public class RuleTests
    {
        private readonly PluginFixture plugin;

        public RuleTests(PluginFixture plugin) { this.plugin = plugin; }

        /// <summary>
        /// Builds colour mappings from (prompt, r, g, b) tuples, keeping their order.
        /// </summary>
        private static List<ColorMapping> Mappings(params (string prompt, int r, int g, int b)[] entries) =>
            entries.Select(e => new ColorMapping { prompt = e.prompt, color = new[] { e.r, e.g, e.b } }).ToList();

        private static SemanticPredictionOutgoingMultiseed Multiseed()
        {
            var outgoing = new SemanticPredictionOutgoingMultiseed();
            // No depth image is passed, only a 4×4 semantic image and one mapping. The payload
            // test checks that the missing depth image is left out of the JSON.
            outgoing.SetDefaultValues(null, new Bitmap(4, 4), Mappings(("sky", 0, 0, 255)));
            return outgoing;
        }

        [Fact]
        public void SlidersInterpolateTruncateAndClamp()
        {
            // Opens the scene so the settings singleton has an active document to write to.
            plugin.Run("Open " + PluginFixture.ScenePath);
            var s = PredictionKickoffSettings.Instance;

            // The expected step counts fit a line from (1, 15, 5) at 0 to (6, 45, 10) at 1,
            // truncated. For example, 1 + 5 × 0.99 = 5.95 gives 5, 15 + 30 × 0.99 = 44.7 gives 44,
            // and 5 + 5 × 0.99 = 9.95 gives 9.
            s.Finish = 0.99;
            Assert.Equal((5, 44, 9), (s.NumInferenceStepsBase, s.NumInferenceStepsInpaint, s.NumInferenceStepsOutpaint));
            // Values above 1 clamp to 1, and values below 0 clamp to 0.
            s.Finish = 1.5;
            Assert.Equal(1.0, s.Finish);
            Assert.Equal((6, 45, 10), (s.NumInferenceStepsBase, s.NumInferenceStepsInpaint, s.NumInferenceStepsOutpaint));
            s.Finish = -2;
            Assert.Equal((1, 15, 5), (s.NumInferenceStepsBase, s.NumInferenceStepsInpaint, s.NumInferenceStepsOutpaint));

            s.Fidelity = 0.5;
            Assert.Equal(0.875, s.ControlnetConditioningScaleInpaint);
            Assert.Equal(0.625, s.ControlGuidanceEndOutpaint);
            // A fidelity of 3 clamps to 1, where the base conditioning scale and the base guidance
            // end are both 1.0.
            s.Fidelity = 3;
            Assert.Equal((1.0, 1.0), (s.ControlnetConditioningScaleBase, s.ControlGuidanceEndBase));

            s.Figuration = 0.5;
            Assert.Equal((12.5, 14.5, 12.5), (s.GuidanceScaleBase, s.GuidanceScaleInpaint, s.GuidanceScaleOutpaint));
            // A figuration of -1 clamps to 0, where all three guidance scales are 9.0.
            s.Figuration = -1;
            Assert.Equal((9.0, 9.0, 9.0), (s.GuidanceScaleBase, s.GuidanceScaleInpaint, s.GuidanceScaleOutpaint));

            // Derived values cannot be set: their setters throw NotSupportedException.
            Assert.Throws<NotSupportedException>(() => s.NumInferenceStepsBase = 3);
            Assert.Throws<NotSupportedException>(() => s.GuidanceScaleInpaint = 3);
            // These two stay at 1.0 and 0.0 whatever the sliders hold.
            Assert.Equal((1.0, 0.0), (s.StrengthInpaint, s.ControlGuidanceStartBase));
        }

        [Fact]
        public void PromptsAreGroupedWithOneDistinctColourEach()
        {
            plugin.Run("Open " + PluginFixture.ScenePath);
            // Groups the scene's prompted objects by colour, and each value pairs a prompt with
            // its object ids.
            var dict = PromptDictionary.ExtractFromRhinoDoc(PromptDictionary.promptKey, RhinoDoc.ActiveDoc).ColorPromptObjectDict;
            Assert.Equal(new[] { "a paved courtyard", "a brick building", "a young oak tree" }, dict.Values.Select(v => v.Item1));
            // Two objects share the building prompt and so share one colour entry.
            Assert.Equal(new[] { 1, 2, 1 }, dict.Values.Select(v => v.Item2.Count));
            Assert.Equal(new[] { Color.Red, Color.Blue, Color.Green }, dict.Keys);

            // Each requested count must yield that many colours, with no two ARGB values equal.
            foreach (int count in new[] { 7, 10, 30 })
            {
                var colors = UtilsColor.GenerateDistinctColors(count);
                Assert.Equal(count, colors.Select(c => c.ToArgb()).Distinct().Count());
            }
        }

        [Fact]
        public void SemanticMapStringListsEachPromptWithItsColour()
        {
            var outgoing = new SemanticPredictionOutgoingSingleseed();
            outgoing.SetMapSemanticStr(Mappings(("wall", 255, 0, 0), ("sky", 0, 0, 255)));
            // Each entry is the prompt followed by {r,g,b}, and entries are joined by '|' with no
            // trailing separator.
            Assert.Equal("wall{255,0,0}|sky{0,0,255}", outgoing.MapSemanticStr);
            outgoing.SetMapSemanticStr(new List<ColorMapping>());
            Assert.Equal("", outgoing.MapSemanticStr);

            var dict = new PromptDictionary();
            // The mapping keeps only red, green and blue, so the alpha of 128 is dropped.
            dict.Add(Color.FromArgb(128, 10, 20, 30), "chair", new List<Guid>());
            Assert.Equal(new[] { 10, 20, 30 }, dict.ColorMappings.Single().color);
        }

        [Fact]
        public void PayloadJsonIsCamelCaseLeavesOutNullImagesAndRefusesUnknownSubtypes()
        {
            var outgoing = Multiseed();
            // The payload is serialised with the base type as its generic argument, so the
            // request's runtime type must still decide its fields.
            var json = JsonNode.Parse(new PredictionJobInitializationPayload<PredictionOutgoingBase>("session_x", 4, 683, 512, outgoing).ToJSON());
            Assert.Equal("session_x", (string)json["sessionId"]);
            Assert.Equal((4, 683, 512), ((int)json["expectedImageCount"], (int)json["expectedImageWidth"], (int)json["expectedImageHeight"]));
            // Property names come out in camelCase, and the origin is "rhino".
            Assert.Equal("rhino", (string)json["originEnvironment"]);
            var sent = json["predictionOutgoing"].AsObject();
            Assert.Equal(4, (int)sent["numSeedVariations"]);
            // A null image is left out of the JSON rather than written as null.
            Assert.False(sent.ContainsKey("imgDepth"));
            Assert.True(sent.ContainsKey("imgSemantic"));

            // An unknown subtype makes ToJSON throw instead of producing a request.
            outgoing.Subtype = "error";
            var refused = new PredictionJobInitializationPayload<PredictionOutgoingBase>("session_x", 4, 683, 512, outgoing);
            Assert.Equal("Unsupported semantic subtype", Assert.Throws<InvalidOperationException>(() => refused.ToJSON()).Message);
        }

        [Fact]
        public void ConverterChoosesTheRequestTypeByTypeAndSubtype()
        {
            // Wraps a request object in a minimal job JSON and reads it back through the job's
            // parser.
            PredictionOutgoingBase Read(string outgoing) =>
                PredictionJob.FromJsonElement(JsonDocument.Parse($"{{\"jobId\":\"a-b\",\"PredictionOutgoing\":{outgoing}}}").RootElement).PredictionOutgoing;

            // Type and subtype match whatever their letter case, as the mixed-case and lower-case
            // inputs show.
            PredictionOutgoingBase singleseed = Read("{\"type\":\"Semantic\",\"subtype\":\"SingleSeed\",\"seed\":7}");
            Assert.IsType<SemanticPredictionOutgoingSingleseed>(singleseed);
            // The single-seed request keeps its seed when written back to JSON.
            Assert.Equal(7, (int)JsonNode.Parse(singleseed.ToJSON())["seed"]);
            Assert.Equal(3, ((SemanticPredictionOutgoingMultiseed)Read("{\"type\":\"semantic\",\"subtype\":\"multiseed\",\"numSeedVariations\":3}")).NumSeedVariations);
            Assert.IsType<RefinementPredictionOutgoing>(Read("{\"type\":\"refinement\"}"));
            // An unknown subtype throws, and so does a request with no type.
            Assert.Throws<InvalidOperationException>(() => Read("{\"type\":\"semantic\",\"subtype\":\"tripleseed\"}"));
            Assert.Throws<InvalidOperationException>(() => Read("{\"subtype\":\"multiseed\"}"));
        }

        [Fact]
        public async Task ApiClientTurnsBadRepliesIntoErrors()
        {
            // Maps each path to the status code and body the listener sends, with one path for
            // each branch of the client's reply handling.
            var replies = new Dictionary<string, (int, string)>
            {
                ["/nodata"] = (200, "{\"success\":true}"),
                ["/error"] = (200, "{\"success\":false,\"error\":\"quota used up\"}"),
                ["/odd"] = (200, "{\"result\":1}"),
                ["/refused"] = (401, "{\"success\":false,\"error\":\"no token\"}"),
                ["/missing"] = (404, "{\"success\":false,\"error\":\"gone\"}"),
                ["/ok"] = (200, "{\"success\":true,\"data\":{\"n\":5}}"),
            };
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://localhost:3001/");
                listener.Start();
                // Answers requests on a background task while the listener is listening, looking
                // up each reply by its path.
                _ = Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var context = await listener.GetContextAsync();
                        var (status, body) = replies[context.Request.Url.AbsolutePath];
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });

                // Calls the path with GET and the token "t", and returns the raw data element
                // passed to the callback, or null if the callback never ran.
                async Task<string> Call(string path)
                {
                    string got = null;
                    await new APIClient("http://localhost:3001" + path).ExecuteApiCallAsync("GET", null, "t", data => got = data.GetRawText());
                    return got;
                }

                // A success without data, an error reply, a reply with no success field and a 401
                // all throw, each with its own message.
                Assert.Contains("'data' object was not found", (await Assert.ThrowsAsync<Exception>(() => Call("/nodata"))).Message);
                Assert.Contains("Error: quota used up", (await Assert.ThrowsAsync<Exception>(() => Call("/error"))).Message);
                Assert.Contains("unexpected response", (await Assert.ThrowsAsync<Exception>(() => Call("/odd"))).Message);
                Assert.Contains("no token", (await Assert.ThrowsAsync<Exception>(() => Call("/refused"))).Message);
                int mark = plugin.Output.Length;
                // A 404 does not throw: the callback is skipped and a connection message is
                // printed instead.
                Assert.Null(await Call("/missing"));
                Assert.Contains("Cannot connect to the Pseudorandom API", plugin.Output.Substring(mark));
                // Only a successful reply with data reaches the callback, which receives the data
                // element's raw JSON.
                Assert.Equal("{\"n\":5}", await Call("/ok"));
            }
        }

        [Fact]
        public async Task IterativeFetchGivesUpAfterItsAttempts()
        {
            plugin.LogIn(PluginFixture.SampleToken, "user_sam");
            var failures = new List<string>();
            int mark = plugin.Output.Length;
            // Three attempts are made for a job the service does not have. The fetched callback
            // must never run, and the failure callback must run exactly once.
            await APIServices.FetchPredictionJobIterativelyUntilOneIsReturned("no-such-job", 3, 10, job => failures.Add("fetched"), failures.Add);
            Assert.Equal(new[] { "All attempts to fetch the render job have failed." }, failures);
            // Splitting on the message and subtracting one counts how often it occurs: once per
            // failed attempt, three times in all.
            Assert.Equal(3, plugin.Output.Substring(mark).Split(new[] { "Cannot connect" }, StringSplitOptions.None).Length - 1);

            failures.Clear();
            // The signed-in user's fixed job is returned, so only the success callback runs, with
            // the job's status.
            await APIServices.FetchPredictionJobIterativelyUntilOneIsReturned("0f374b09-172c-4eec-8d18-96d842c0c146", 3, 10, job => failures.Add(job.Status.ToString()), failures.Add);
            Assert.Equal(new[] { "succeeded" }, failures);
        }

        [Fact]
        public void EncryptedStorageRoundTripsAndIsEmptyWhenDestroyed()
        {
            var storage = new EncryptedDataStorage();
            // Destroys first so the read starts with no stored token, which must read as null.
            storage.DestroyData();
            Assert.Null(storage.ReadData());
            storage.WriteData("a secret token");
            Assert.Equal("a secret token", storage.ReadData());
            // On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME, which the fixture points
            // at its temporary folder.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".pseudorandomrender", "data.enc");
            // The stored bytes must not contain the plain text.
            Assert.DoesNotContain("secret", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
            // Leaves the store empty for the tests that follow.
            storage.DestroyData();
        }

        [Fact]
        public void FriendlyNamesOfSessionsAndJobs()
        {
            var sessions = RenderSessionServices.Instance;
            // A session's friendly name is the text after its first underscore:
            // "session_bright_harbour" gives "bright_harbour".
            sessions.TESTONLY_SetRenderSession("session_bright_harbour");
            Assert.Equal("bright_harbour", sessions.FriendlyName);
            // Without an underscore the getter throws, and with no session it returns null.
            sessions.TESTONLY_SetRenderSession("nounderscore");
            Assert.Throws<Exception>(() => sessions.FriendlyName);
            sessions.ClearRenderSession();
            Assert.Null(sessions.FriendlyName);

            // A job's friendly name is its second dash-separated part. An empty id gives null, and
            // an id without a dash throws.
            Assert.Equal("172c", new PredictionJob { JobId = "0f374b09-172c-4eec" }.FriendlyName);
            Assert.Null(new PredictionJob { JobId = "" }.FriendlyName);
            Assert.Throws<Exception>(() => new PredictionJob { JobId = "nodash" }.FriendlyName);
        }

        /// <summary>
        /// Subclass that reaches the protected resize helper and its target for the smaller side.
        /// </summary>
        private class Capture : CaptureBase
        {
            public Size Resized(Size size) => ResizeToDimension(new Bitmap(size.Width, size.Height), targetMinDimension).Size;
        }

        [Fact]
        public void CaptureBaseScalesTheSmallerSideToTheTarget()
        {
            var capture = new Capture();
            // The smaller side becomes 512 and the other scales with rounding: 800 × 512 / 600 =
            // 682.67 gives 683, and 400 × 512 / 300 does the same. A 512 square stays as it is.
            Assert.Equal(new Size(683, 512), capture.Resized(new Size(800, 600)));
            Assert.Equal(new Size(512, 683), capture.Resized(new Size(300, 400)));
            Assert.Equal(new Size(512, 512), capture.Resized(new Size(512, 512)));
        }
    }
}
