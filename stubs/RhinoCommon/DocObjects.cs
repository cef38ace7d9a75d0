// Stand-in for Rhino's API (RhinoCommon): document objects and their attributes. An object here is
// a rectangle in view pixels at a depth from 0 (near) to 1 (far).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;

namespace Rhino.DocObjects
{
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }

    public class ObjectAttributes
    {
        private readonly NameValueCollection userStrings = new NameValueCollection();

        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;

        public NameValueCollection GetUserStrings() => new NameValueCollection(userStrings);

        public string GetUserString(string key) => userStrings[key];

        public bool SetUserString(string key, string value)
        {
            userStrings[key] = value;
            return true;
        }
    }

    public class RhinoObject
    {
        internal bool selected;

        internal RhinoObject(Rectangle bounds, double depth)
        {
            Bounds = bounds;
            Depth = depth;
        }

        internal Rectangle Bounds { get; }
        internal double Depth { get; }
        internal RhinoDoc Document { get; set; }

        public Guid Id { get; } = Guid.NewGuid();
        public ObjectAttributes Attributes { get; set; } = new ObjectAttributes();

        /// <summary>
        /// Commits nothing and only reports whether the object belongs to a document; in Rhino this
        /// call is what applies edited attributes to the document.
        /// </summary>
        public bool CommitChanges() => Document != null;

        public int IsSelected(bool checkSubObjects) => selected ? 1 : 0;

        public int Select(bool on)
        {
            if (selected != on)
            {
                selected = on;
                Document?.OnSelectionChanged(this, on);
            }
            return 1;
        }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, RhinoObject obj, bool selected)
        {
            Document = doc;
            RhinoObjects = new[] { obj };
            Selected = selected;
        }

        public RhinoDoc Document { get; }
        public RhinoObject[] RhinoObjects { get; }
        public bool Selected { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count)
        {
            Document = doc;
            ObjectCount = count;
        }

        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }
}
