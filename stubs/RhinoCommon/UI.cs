// Stand-in for Rhino's API (RhinoCommon): panels, message dialogs and render settings. Panels are
// only recorded, since no window is shown here; a dialog prints on the command line.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Collections;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum ShowMessageResult { None = 0, OK = 1, Cancel = 2 }

    public static class Panels
    {
        internal class Registration
        {
            public Type Type;
            public string Caption;
            public Icon Icon;
        }

        internal static readonly List<Registration> Registered = new List<Registration>();
        private static readonly HashSet<Guid> open = new HashSet<Guid>();

        public static void RegisterPanel(PlugIn plugin, Type type, string caption, Icon icon) =>
            Registered.Add(new Registration { Type = type, Caption = caption, Icon = icon });

        public static bool IsPanelVisible(Guid panelId) => open.Contains(panelId);

        public static void OpenPanel(Guid panelId) => open.Add(panelId);
    }

    public static class Dialogs
    {
        public static ShowMessageResult ShowMessage(object message, string title)
        {
            RhinoApp.WriteLine($"[{title}] {message}");
            return ShowMessageResult.OK;
        }
    }
}

namespace Rhino.Render
{
    public class RenderSettings
    {
        public ArchivableDictionary UserDictionary { get; } = new ArchivableDictionary();
    }
}
