/*
 * Runs PseudorandomRender against the local render service and checks the job it creates from end
 * to end. That covers the request's semantic and depth images, its prompt string and sizes, the
 * job service following the job to success, and the messages printed when the capture or the
 * session fails. Each test logs in and opens the sample scene itself, because the plug-in's
 * singletons carry state between tests. The server's job list is read under its lock, since the
 * server changes it from its own threads.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json.Nodes;
using Rhino;
using Rhino.Commands;
using PseudorandomForRhino.PseudorandomAPI;
using PseudorandomForRhino.SingletonServices;
using Xunit;

namespace PseudorandomForRhino.Tests
{
    /// <summary>PseudorandomRender from the typed command to the job the service finishes.</summary>
    [Collection("plugin")]
    public class RenderTests
    {
        private readonly PluginFixture plugin;

        public RenderTests(PluginFixture plugin) { this.plugin = plugin; }

        /// <summary>
        /// Snapshot of each object's id, colour, colour source and selection, taken before and
        /// after a render to show the capture leaves the scene as it was.
        /// </summary>
        private static object[] ObjectState(RhinoDoc doc) =>
            doc.Objects.Select(o => (object)(o.Id, o.Attributes.ObjectColor, o.Attributes.ColorSource, o.IsSelected(false))).ToArray();

        /// <summary>
        /// Images travel in the request JSON as base64 strings.
        /// </summary>
        private static Bitmap Decode(JsonNode image) => new Bitmap(new MemoryStream(Convert.FromBase64String((string)image)));

        [Fact]
        public void RenderSendsBothCapturesAndFollowsTheJobUntilItSucceeds()
        {
            plugin.LogIn(PluginFixture.SampleToken, "user_sam");
            // Cleared so the render opens a new session, whose id the job must then carry.
            RenderSessionServices.Instance.ClearRenderSession();
            plugin.Run("Open " + PluginFixture.ScenePath);
            var before = ObjectState(RhinoDoc.ActiveDoc);

            int mark = plugin.Output.Length;
            Assert.Equal(Result.Success, plugin.Run("PseudorandomRender"));
            // The render must restore every object's colour and selection that the semantic
            // capture changed.
            Assert.Equal(before, ObjectState(RhinoDoc.ActiveDoc));
            string printed = plugin.WaitFor("Render job initiated as: ", mark);
            // The job id follows the printed prefix, which is 14 characters long, and is read as
            // the 36 characters of a hyphenated GUID.
            string jobId = printed.Substring(printed.IndexOf("initiated as: ") + 14, 36);

            JsonObject job;
            lock (plugin.Server.Jobs)
                job = plugin.Server.Jobs.Single(j => (string)j["jobId"] == jobId);
            Assert.Equal(RenderSessionServices.Instance.RenderSessionId, (string)job["sessionId"]);
            // Four images at 683×512: the smaller side at 512 and the other scaled to 683.
            Assert.Equal(4, (int)job["ExpectedImageCount"]);
            Assert.Equal((683, 512), ((int)job["ExpectedImageWidth"], (int)job["ExpectedImageHeight"]));
            var outgoing = job["predictionOutgoing"];
            Assert.Equal("multiseed", (string)outgoing["subtype"]);
            // Each prompt appears once with its colour, in scene order, joined by '|'.
            Assert.Equal("a paved courtyard{255,0,0}|a brick building{0,0,255}|a young oak tree{0,128,0}", (string)outgoing["mapSemanticStr"]);

            // Scene rectangles scale by 512/600: the second brick building, the tree and the
            // object without a prompt, in front of the courtyard.
            var semantic = Decode(outgoing["imgSemantic"]);
            Assert.Equal(new Size(683, 512), semantic.Size);
            // Each sampled pixel must hold the colour of the object in front at that point, and
            // the object without a prompt gets (10,10,10) rather than a prompt colour.
            Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), semantic.GetPixel(500, 200).ToArgb());
            Assert.Equal(Color.FromArgb(0, 128, 0).ToArgb(), semantic.GetPixel(345, 300).ToArgb());
            Assert.Equal(Color.FromArgb(10, 10, 10).ToArgb(), semantic.GetPixel(340, 385).ToArgb());
            var depth = Decode(outgoing["imgDepth"]);
            Assert.Equal(new Size(683, 512), depth.Size);
            // The depth image must differ between these two points, with the tree's pixel higher
            // in red than the building's.
            Assert.True(depth.GetPixel(345, 300).R > depth.GetPixel(500, 200).R);

            // The job service must list the job as succeeded with all four render ids. RenderIds
            // can be null before that, hence the null-conditional.
            plugin.WaitUntil(() => PredictionJobServices.Instance.GetAllJobs()
                .Any(j => j.JobId == jobId && j.Status == Status.succeeded && j.RenderIds?.Length == 4), "the job to succeed");
        }

        [Fact]
        public void ClearingTheSessionDropsItsJobsWhileTheyAreMonitored()
        {
            plugin.LogIn(PluginFixture.SampleToken, "user_sam");
            plugin.Run("Open " + PluginFixture.ScenePath);
            int mark = plugin.Output.Length;
            plugin.Run("PseudorandomRender");
            string printed = plugin.WaitFor("Render job initiated as: ", mark);
            string jobId = printed.Substring(printed.IndexOf("initiated as: ") + 14, 36);
            // The job must be listed before the session is cleared, so that its later absence
            // shows it was removed rather than never added.
            plugin.WaitUntil(() => PredictionJobServices.Instance.GetAllJobs().Any(j => j.JobId == jobId), "the job to be listed");

            RenderSessionServices.Instance.ClearRenderSession();
            // The monitor's next poll finds the job succeeded; it must not list it again.
            plugin.WaitUntil(() => { lock (plugin.Server.Jobs) return (string)plugin.Server.Jobs.Single(j => (string)j["jobId"] == jobId)["status"] == "succeeded"; }, "the next poll");
            // Gives the monitor time to act on the succeeded poll before the check that the job
            // was not listed again.
            Thread.Sleep(500);
            Assert.DoesNotContain(PredictionJobServices.Instance.GetAllJobs(), j => j.JobId == jobId);
        }

        [Fact]
        public void RenderMistakesEndInThePluginsMessages()
        {
            plugin.Run("Open " + PluginFixture.ScenePath);
            // An unknown view name makes the depth capture fail before anything is sent, so the
            // command returns Failure synchronously.
            PredictionKickoffSettings.Instance.ViewName = "Nowhere";
            int mark = plugin.Output.Length;
            Assert.Equal(Result.Failure, plugin.Run("PseudorandomRender"));
            Assert.Contains("PseudorandomCapture exception on depth image: Invalid view: Nowhere.", plugin.Output.Substring(mark));

            plugin.Run("PseudorandomLogout");
            // Logged out and with no session, the render must first create a session, and that
            // request is refused by the service.
            RenderSessionServices.Instance.ClearRenderSession();
            // Restored so the capture succeeds and the failure can only come from the session
            // request.
            PredictionKickoffSettings.Instance.ViewName = "Top";
            mark = plugin.Output.Length;
            plugin.Run("PseudorandomRender");
            plugin.WaitFor("Could not initialize render session: Pseudorandom API error: 'You are not logged in.", mark);
        }
    }
}
