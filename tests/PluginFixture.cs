using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using PseudorandomForRhino;
using PseudorandomForRhino.SingletonServices;
using RenderService;
using Rhino;
using Rhino.Commands;
using RhinoHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PseudorandomForRhino.Tests
{
    /// <summary>
    /// One plug-in per test run, as Rhino has one: the service stand-in answers on localhost, the
    /// sample scene is open and the plug-in is loaded the way the host loads it, with a token that
    /// an earlier session saved.
    /// </summary>
    public class PluginFixture : IDisposable
    {
        public const string SampleToken = "sample-token-7f3a9c";
        public const string SecondToken = "second-token-51be02";

        private readonly TypedLines input = new TypedLines();
        private readonly LockedWriter output = new LockedWriter();
        private readonly string configFolder = Path.Combine(Path.GetTempPath(), "pseudorandom-tests-" + Guid.NewGuid());
        public RenderServer Server { get; }
        public Host Host { get; }
        public RhinoDoc FirstDocument { get; }
        public string UserIdAtLoad { get; }

        public PluginFixture()
        {
            Environment.SetEnvironmentVariable("PSEUDORANDOM_API", "local");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configFolder);
            Server = new RenderServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service-data.json"));
            Server.Start();

            new EncryptedDataStorage().WriteData(SampleToken);
            Host = new Host(input, output);
            Host.Open(ScenePath);
            Host.Load(typeof(PseudorandomForRhinoPlugin).Assembly);

            // Tests start once the saved token has logged in and the service's defaults are in.
            WaitUntil(() => UserServices.Instance.UserProfile.UserId != null && PredictionKickoffSettings.Instance.PmtStyle != "",
                "the saved token to log in and the defaults to arrive");
            FirstDocument = RhinoDoc.ActiveDoc;
            UserIdAtLoad = UserServices.Instance.UserProfile.UserId;
        }

        public static string SettingsKey => "PseudorandomForRhino_" + typeof(PseudorandomForRhinoPlugin).Assembly.GetName().Version;

        public void WaitUntil(Func<bool> condition, string what)
        {
            var deadline = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException($"Timed out waiting for {what}:\n{Output}");
                Thread.Sleep(50);
            }
        }

        /// <summary>Logs out first, so the wait sees this login and not an earlier one.</summary>
        public void LogIn(string token, string userId)
        {
            Run("PseudorandomLogout");
            Run("PseudorandomLogin", token);
            WaitUntil(() => UserServices.Instance.UserProfile.UserId == userId, "login as " + userId);
        }

        public static string ScenePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.scene");

        public string Output => output.ToString();

        /// <summary>Types the command, then the lines that its prompts read.</summary>
        public Result Run(string command, params string[] typedLines)
        {
            foreach (var line in typedLines)
                input.Lines.Enqueue(line);
            return Host.Run(command);
        }

        /// <summary>Waits for text printed after the mark, and returns all printed after it.</summary>
        public string WaitFor(string text, int mark)
        {
            WaitUntil(() => Output.Substring(mark).Contains(text), $"'{text}'");
            return Output.Substring(mark);
        }

        public void Dispose()
        {
            Server.Dispose();
            if (Directory.Exists(configFolder))
                Directory.Delete(configFolder, true);
        }

        /// <summary>Printed text, read by the tests while the plug-in's background work writes.</summary>
        private class LockedWriter : TextWriter
        {
            private readonly StringBuilder text = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value) { lock (text) text.Append(value); }
            public override void Write(string value) { lock (text) text.Append(value); }
            public override void Write(char[] buffer, int index, int count) { lock (text) text.Append(buffer, index, count); }
            public override string ToString() { lock (text) return text.ToString(); }
        }

        private class TypedLines : TextReader
        {
            public readonly Queue<string> Lines = new Queue<string>();
            public override string ReadLine() => Lines.Count > 0 ? Lines.Dequeue() : null;
        }
    }

    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture> { }
}
