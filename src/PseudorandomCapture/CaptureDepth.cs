/*
 * Captures a grayscale depth image from a named Rhino view. The view is found and prepared, its
 * z-buffer is read through the "Shaded" display mode, and the view is restored. The image is then
 * resized to the target minimum dimension and handed back through the ref parameter.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Drawing;

namespace PseudorandomForRhino.PseudorandomCapture
{
    #region Depth Map Capture

    internal class CaptureDepth : CaptureBase
    {
        /// <summary>
        /// Capture a depth map from the named view and return a Bitmap
        /// </summary>
        /// <param name="viewName"></param>
        /// <param name="returnBitmap"></param>
        /// <returns>true for success</returns>
        public bool DoCapture(string viewName, ref Bitmap returnBitmap)
        {
            var view = GetView(viewName);
            if (view is object)
            {
                ViewSetup(view, targetMinDimension);

                DisplayModeDescription displayMode = DisplayModeDescription.FindByName("Shaded");

                Bitmap depthMapSmall;
                // The capture object is disposed before ViewTeardown runs, so the view is restored
                // only after the z-buffer read has finished.
                using (ZBufferCapture grabZBuffer = new ZBufferCapture(view.ActiveViewport))
                {
                    grabZBuffer.SetDisplayMode(displayMode.Id);

                    depthMapSmall = grabZBuffer.GrayscaleDib();
                }


                ViewTeardown(view);
                // hacky way to ensure correct dimensions

                var img = ResizeToDimension(depthMapSmall, targetMinDimension);

                returnBitmap = img;
                return true;
            }
            else
            {
                // An unknown view name is reported by throwing rather than by returning false, so
                // callers only ever see true from this method.
                throw new PseudorandomCaptureException(string.Format("Invalid view: {0}.", viewName));
            }
        }
    }

    #endregion
}
