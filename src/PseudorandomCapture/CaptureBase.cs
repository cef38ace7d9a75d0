using System;
using System.Drawing;
using Rhino;
using Rhino.Display;

namespace PseudorandomForRhino.PseudorandomCapture
{
    /// <summary>
    /// Shared view handling for the captures: finds the named view, sizes it for the capture and
    /// puts it back afterwards, and scales a capture to the target dimension.
    /// </summary>
    internal class CaptureBase
    {
        /// <summary>
        /// The smaller side, in pixels, of every captured image.
        /// </summary>
        protected int targetMinDimension = 512;

        /// <summary>
        /// The view being captured, set by ViewSetup and cleared by ViewTeardown.
        /// </summary>
        protected RhinoView TargetView;

        private Size originalViewSize;

        /// <summary>
        /// Null when the active document has no view of that name.
        /// </summary>
        protected RhinoView GetView(string viewName)
        {
            return RhinoDoc.ActiveDoc.Views.Find(viewName, false);
        }

        /// <summary>
        /// Sizes the view so its smaller side is minDimension, keeping its proportions.
        /// </summary>
        protected void ViewSetup(RhinoView view, int minDimension)
        {
            TargetView = view;
            originalViewSize = view.Size;
            view.Size = ScaledSize(view.Size, minDimension);
        }

        protected void ViewTeardown(RhinoView view)
        {
            view.Size = originalViewSize;
            TargetView = null;
        }

        /// <summary>
        /// Scales the bitmap so its smaller side is minDimension, keeping its proportions.
        /// </summary>
        protected Bitmap ResizeToDimension(Bitmap bitmap, int minDimension)
        {
            var size = ScaledSize(bitmap.Size, minDimension);
            if (size == bitmap.Size)
                return bitmap;
            return new Bitmap(bitmap, size);
        }

        private static Size ScaledSize(Size size, int minDimension)
        {
            double scale = (double)minDimension / Math.Min(size.Width, size.Height);
            return new Size((int)Math.Round(size.Width * scale), (int)Math.Round(size.Height * scale));
        }
    }
}
