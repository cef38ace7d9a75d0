/*
 * Drives the plug-in's typed commands through the shared fixture's host and checks what they
 * print, what they return and what they leave behind. Each test records the output length as a
 * mark before acting and reads only the text printed after it. Where a command finishes its work
 * on a background task, the test waits with WaitFor. The user, job and settings singletons keep
 * their state from one test to the next in the collection, so tests that need a user log in
 * themselves.
 */
using System;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using PseudorandomForRhino.Commands;
using PseudorandomForRhino.PseudorandomAPI;
using PseudorandomForRhino.SingletonServices;
using Xunit;

namespace PseudorandomForRhino.Tests
{
    /// <summary>Loading and the typed commands, run the way the host runs them, the service stand-in answering.</summary>
    [Collection("plugin")]
    public class CommandTests
    {
        /// <summary>
        /// Shared by every test in the "plugin" collection: xUnit builds it once and passes the
        /// same instance to each constructor.
        /// </summary>
        private readonly PluginFixture plugin;

        public CommandTests(PluginFixture plugin) { this.plugin = plugin; }

        [Fact]
        public void LoadRegistersThePanelsLogsInAndTakesTheServiceDefaults()
        {
            // The two panels must be registered in this order, with these captions and panel
            // types.
            Assert.Equal(new[] { "Pseudo Render", "Pseudo Status" }, Panels.Registered.Select(p => p.Caption));
            Assert.Equal(new[] { "RenderPanel", "StatusPanel" }, Panels.Registered.Select(p => p.Type.Name));
            Assert.All(Panels.Registered, p => Assert.Equal(new Size(48, 48), p.Icon.Size));

            // At load the plug-in found the token the fixture saved beforehand and signed in with
            // it, as the captured output and the user id recorded at load show.
            Assert.Contains("We found a PersonalAccessToken from a previous session", plugin.Output);
            Assert.Equal("user_sam", plugin.UserIdAtLoad);

            // The service's defaults must have been written to the first document's
            // render-settings user dictionary under the versioned settings key.
            var stored = plugin.FirstDocument.RenderSettings.UserDictionary.GetDictionary(PluginFixture.SettingsKey);
            Assert.True(stored.TryGetValue("PmtStyle", out var style));
            Assert.Equal("photograph, soft daylight", style);
            Assert.True(stored.TryGetValue("Fidelity", out var fidelity));
            Assert.Equal(0.75, fidelity);
        }

        [Fact]
        public void LoginRefusesAnEmptyOrUnknownTokenAndSavesAVerifiedOne()
        {
            // Only text printed after this mark counts, because the output holds everything
            // printed since load.
            int mark = plugin.Output.Length;
            // An empty token fails at once with Result.Failure. An unknown token is checked by the
            // service in the background, so its message is awaited instead.
            Assert.Equal(Result.Failure, plugin.Run("PseudorandomLogin", ""));
            Assert.Contains("Token is empty, please enter a valid token.", plugin.Output.Substring(mark));

            plugin.Run("PseudorandomLogin", "not-a-token");
            plugin.WaitFor("PersonalAccessToken could not be verified: This personal access token is not recognised.", mark);
            // A rejected token leaves no one signed in and nothing stored.
            Assert.False(UserServices.Instance.UserIsLoggedIn);
            Assert.Null(new EncryptedDataStorage().ReadData());

            // LogIn logs out first and waits for this user id, so the name and the stored token
            // read next belong to this login.
            plugin.LogIn(PluginFixture.SecondToken, "user_alex");
            Assert.Equal("Alex Second", UserServices.Instance.UserProfile.Name);
            Assert.Equal(PluginFixture.SecondToken, new EncryptedDataStorage().ReadData());
        }

        [Fact]
        public void LogoutClearsTheUserAndTheSavedToken()
        {
            plugin.LogIn(PluginFixture.SampleToken, "user_sam");
            // Logout must reset the profile's id to null, not only the logged-in flag, and must
            // delete the stored token.
            plugin.Run("PseudorandomLogout");
            Assert.False(UserServices.Instance.UserIsLoggedIn);
            Assert.Null(UserServices.Instance.UserProfile.UserId);
            Assert.Null(new EncryptedDataStorage().ReadData());
        }

        [Fact]
        public void UserInfoPrintsTheSignInState()
        {
            plugin.LogIn(PluginFixture.SampleToken, "user_sam");
            int mark = plugin.Output.Length;
            plugin.Run("PseudorandomUserInfo");
            string printed = plugin.Output.Substring(mark);
            // The printed state includes the token itself as well as the profile fields.
            Assert.Contains("PersonalAccessToken: sample-token-7f3a9c", printed);
            Assert.Contains("UserIsLoggedIn: True", printed);
            Assert.Contains("UserId: user_sam", printed);
            Assert.Contains("Name: Sam Sample", printed);
        }

        [Fact]
        public void VerifyAuthenticationAsksTheService()
        {
            plugin.LogIn(PluginFixture.SampleToken, "user_sam");
            int mark = plugin.Output.Length;
            plugin.Run("PseudorandomVerifyAuthentication");
            // The user id line is checked in the same text that was captured once the name line
            // arrived.
            Assert.Contains("User ID: user_sam", plugin.WaitFor("Name: Sam Sample", mark));

            // After logout the same command still asks the service, which now answers that no one
            // is authenticated.
            plugin.Run("PseudorandomLogout");
            mark = plugin.Output.Length;
            plugin.Run("PseudorandomVerifyAuthentication");
            plugin.WaitFor("User is not authenticated: You are not logged in.", mark);
        }

        [Fact]
        public void VersionPrintsTheAssemblyName()
        {
            int mark = plugin.Output.Length;
            // Version completes synchronously, so no wait is needed before reading its output.
            Assert.Equal(Result.Success, plugin.Run("PseudorandomVersion"));
            Assert.Contains("AssemblyName: PseudorandomForRhino", plugin.Output.Substring(mark));
        }

        [Fact]
        public void PrintDocumentUserDictShowsWhatTheDocumentHolds()
        {
            int mark = plugin.Output.Length;
            // Run directly on a new document that holds no settings dictionary, rather than
            // through the host, which acts on the active document.
            new PseudorandomPrintDocumentUserDict().Run(new RhinoDoc(), RunMode.Interactive);
            Assert.Contains("NO DICT", plugin.Output.Substring(mark));

            plugin.Run("Open " + PluginFixture.ScenePath);
            // A value set through the singleton must appear in the active document's dictionary,
            // which is what the command prints.
            PredictionKickoffSettings.Instance.PmtScene = "a harbour at dusk";
            mark = plugin.Output.Length;
            plugin.Run("PseudorandomPrintDocumentUserDict");
            Assert.Contains("PmtScene: a harbour at dusk", plugin.Output.Substring(mark));
        }

        [Fact]
        public void FetchRenderJobFetchesTheFixedJobOfItsOwner()
        {
            // The fixed job that the command fetches; here only the sample user can retrieve it.
            const string jobId = "0f374b09-172c-4eec-8d18-96d842c0c146";
            plugin.LogIn(PluginFixture.SampleToken, "user_sam");
            int mark = plugin.Output.Length;
            plugin.Run("PseudorandomFetchRenderJob");
            plugin.WaitFor("Render job fetched with a status of succeeded", mark);
            // A successful fetch lists the job in the job service.
            Assert.Contains(PredictionJobServices.Instance.GetAllJobs(), j => j.JobId == jobId);

            plugin.LogIn(PluginFixture.SecondToken, "user_alex");
            int added = 0;
            // Counts JobAdded events while the other user fetches. The handler is removed before
            // the assertion so it does not stay subscribed for later tests.
            Action<PredictionJob> onAdded = job => added++;
            PredictionJobServices.Instance.JobAdded += onAdded;
            mark = plugin.Output.Length;
            plugin.Run("PseudorandomFetchRenderJob");
            plugin.WaitFor("Could not fetch render job: All attempts to fetch the render job have failed.", mark);
            PredictionJobServices.Instance.JobAdded -= onAdded;
            // A failed fetch must add no job.
            Assert.Equal(0, added);
        }

        [Fact]
        public void SettingsFollowTheActiveDocument()
        {
            var settings = PredictionKickoffSettings.Instance;
            // Each Open makes a new active document, and settings written through the singleton
            // land in that document's dictionary.
            plugin.Run("Open " + PluginFixture.ScenePath);
            var first = RhinoDoc.ActiveDoc;
            settings.PmtStyle = "watercolour";
            settings.Finish = 0.9;
            Assert.True(first.RenderSettings.UserDictionary.GetDictionary(PluginFixture.SettingsKey).TryGetValue("Finish", out var finish));
            Assert.Equal(0.9, finish);

            // The second document does not inherit the first one's values: it starts with an empty
            // style and a finish of 0.5.
            plugin.Run("Open " + PluginFixture.ScenePath);
            Assert.Equal("", settings.PmtStyle);
            Assert.Equal(0.5, settings.Finish);
            settings.PmtStyle = "ink sketch";

            // Switching back makes the singleton read the first document's values again, not the
            // ones set on the second.
            RhinoDoc.SetActiveDoc(first);
            Assert.Equal("watercolour", settings.PmtStyle);
            Assert.Equal(0.9, settings.Finish);
        }
    }
}
