// Stand-in for Rhino's API (RhinoCommon): the application, its documents and their tables, as the
// plug-in calls them. The host stand-in (stubs/RhinoHost) fills the documents from a scene file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Render;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>Where typed input comes from and where the command line prints; the host sets both.</summary>
        internal static TextReader In = Console.In;
        internal static TextWriter Out = Console.Out;

        /// <summary>
        /// A fixed string, whereas Rhino gives the serial number of its licence.
        /// </summary>
        public static string SerialNumber => "RhinoHost stand-in";

        public static void WriteLine(string message) => Out.WriteLine(message);

        /// <summary>Reads a typed line, and shows it when it was not typed at a terminal.</summary>
        internal static string ReadLine()
        {
            string line = In.ReadLine();
            if (line != null && (In != Console.In || Console.IsInputRedirected))
                Out.WriteLine(line);
            return line;
        }

        /// <summary>The stand-in has no UI thread: the method runs at once on the caller's thread.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            try
            {
                method.DynamicInvoke(args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class RhinoDoc
    {
        private static uint lastSerialNumber;

        internal RhinoDoc()
        {
            RuntimeSerialNumber = ++lastSerialNumber;
            Objects = new ObjectTable(this);
            Views = new ViewTable();
        }

        public static RhinoDoc ActiveDoc { get; private set; }
        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        public uint RuntimeSerialNumber { get; }
        public RenderSettings RenderSettings { get; } = new RenderSettings();
        public ObjectTable Objects { get; }
        public ViewTable Views { get; }

        internal static void SetActiveDoc(RhinoDoc doc)
        {
            ActiveDoc = doc;
            ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(doc));
        }

        internal void OnSelectionChanged(RhinoObject obj, bool selected)
        {
            var args = new RhinoObjectSelectionEventArgs(this, obj, selected);
            (selected ? SelectObjects : DeselectObjects)?.Invoke(this, args);
        }

        internal void OnDeselectAll(int count) => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count));
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc doc;
        private readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        internal void Add(RhinoObject obj)
        {
            obj.Document = doc;
            objects.Add(obj);
        }

        public RhinoObject Find(Guid objectId) => objects.FirstOrDefault(o => o.Id == objectId);

        /// <summary>
        /// Both flags are ignored, since no lights or grips exist here; in Rhino they decide
        /// whether selected lights and grips are included.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => objects.Where(o => o.IsSelected(false) > 0).ToList();

        public int UnselectAll()
        {
            var selected = GetSelectedObjects(false, false).ToList();
            selected.ForEach(o => o.selected = false);
            doc.OnDeselectAll(selected.Count);
            return selected.Count;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTable
    {
        private readonly List<RhinoView> views = new List<RhinoView>();

        internal void Add(RhinoView view) => views.Add(view);

        public RhinoView Find(string mainViewportName, bool compareCaseSensitive) =>
            views.FirstOrDefault(v => string.Equals(v.ActiveViewport.Name, mainViewportName,
                compareCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));

        /// <summary>The stand-in draws only when a view is captured.</summary>
        public void Redraw() { }
    }
}
