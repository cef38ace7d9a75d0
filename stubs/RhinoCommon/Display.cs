// Stand-in for Rhino's API (RhinoCommon): views, display modes and captures. A capture paints each
// object's rectangle, the farthest first: in its object colour, or in a grey set by its depth.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.DocObjects;

namespace Rhino.Display
{
    public class DisplayModeDescription
    {
        /// <summary>
        /// Only these three modes exist until ImportFromFile adds one, whereas Rhino ships with
        /// more built-in display modes.
        /// </summary>
        private static readonly List<DisplayModeDescription> modes = new List<DisplayModeDescription>
        {
            new DisplayModeDescription(new Guid("1fea7d1c-2d2e-4c7e-9d7d-f6a8ad3a1f3a"), "Wireframe"),
            new DisplayModeDescription(new Guid("8bc8debe-c83b-4c47-b13c-9db074510cac"), "Shaded"),
            new DisplayModeDescription(new Guid("cae60bae-2d51-4299-a5d4-e3c4ab1aa6d0"), "Rendered"),
        };

        private DisplayModeDescription(Guid id, string englishName)
        {
            Id = id;
            EnglishName = englishName;
        }

        public Guid Id { get; }
        public string EnglishName { get; }

        private static DisplayModeDescription[] GetDisplayModes()
        {
            lock (modes) return modes.ToArray();
        }

        public static DisplayModeDescription FindByName(string englishName) =>
            GetDisplayModes().FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));

        public static DisplayModeDescription GetDisplayMode(Guid id) => GetDisplayModes().FirstOrDefault(m => m.Id == id);

        /// <summary>Adds the mode that a display mode file describes; Guid.Empty when it describes none.</summary>
        public static Guid ImportFromFile(string filename)
        {
            string text = File.ReadAllText(filename);
            Match id = Regex.Match(text, @"^\s*\[DisplayMode\\([0-9a-fA-F-]{36})\]", RegexOptions.Multiline);
            Match name = Regex.Match(text, @"^\s*Name=(.*?)\s*$", RegexOptions.Multiline);
            if (!id.Success || !name.Success)
                return Guid.Empty;
            var mode = new DisplayModeDescription(new Guid(id.Groups[1].Value), name.Groups[1].Value);
            lock (modes) modes.Add(mode);
            return mode.Id;
        }

        public static bool DeleteDisplayMode(Guid id)
        {
            lock (modes) return modes.RemoveAll(m => m.Id == id) > 0;
        }
    }

    public class RhinoViewport
    {
        internal RhinoViewport(RhinoView parentView, string name)
        {
            ParentView = parentView;
            Name = name;
        }

        public RhinoView ParentView { get; }
        public string Name { get; set; }
        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Wireframe");
    }

    public class RhinoView
    {
        private readonly RhinoDoc doc;
        /// <summary>The size that the scene's rectangles are given in.</summary>
        private readonly Size sceneSize;

        internal RhinoView(RhinoDoc doc, string name, Size size)
        {
            this.doc = doc;
            sceneSize = size;
            Size = size;
            ActiveViewport = new RhinoViewport(this, name);
        }

        public RhinoViewport ActiveViewport { get; }
        public Size Size { get; set; }

        /// <summary>
        /// The mode argument is ignored: every capture paints object colours on white, whereas
        /// Rhino draws the view in the given display mode.
        /// </summary>
        public Bitmap CaptureToBitmap(Size size, DisplayModeDescription mode) =>
            Paint(size, Color.White, obj => obj.Attributes.ObjectColor);

        internal Bitmap Paint(Size size, Color background, Func<RhinoObject, Color> colorOf)
        {
            var bitmap = new Bitmap(size.Width, size.Height);
            double scaleX = (double)size.Width / sceneSize.Width, scaleY = (double)size.Height / sceneSize.Height;
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(background);
                foreach (var obj in doc.Objects.OrderByDescending(o => o.Depth))
                {
                    var r = obj.Bounds;
                    using (var brush = new SolidBrush(colorOf(obj)))
                        graphics.FillRectangle(brush, (float)(r.X * scaleX), (float)(r.Y * scaleY), (float)(r.Width * scaleX), (float)(r.Height * scaleY));
                }
            }
            return bitmap;
        }
    }

    public class ZBufferCapture : IDisposable
    {
        private readonly RhinoViewport viewport;

        public ZBufferCapture(RhinoViewport viewport) { this.viewport = viewport; }

        /// <summary>
        /// An empty body, unlike Rhino, where this sets the display mode that the depth capture is
        /// drawn in.
        /// </summary>
        public void SetDisplayMode(Guid modeId) { }

        /// <summary>The stand-in holds no native buffer to free.</summary>
        public void Dispose() { }

        /// <summary>Near objects light, far ones dark, the background black.</summary>
        public Bitmap GrayscaleDib()
        {
            var view = viewport.ParentView;
            return view.Paint(view.Size, Color.Black, obj =>
            {
                int grey = (int)Math.Round(255 * (1 - Math.Max(0, Math.Min(1, obj.Depth))));
                return Color.FromArgb(255, grey, grey, grey);
            });
        }
    }
}
