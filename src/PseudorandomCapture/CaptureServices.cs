/*
 * Captures a depth image and then a semantic image of one view, and bundles them with the prompt
 * dictionary and the depth image's size into a CaptureResult; each capture error is shown in a
 * dialog and then rethrown.
 */
using System.Drawing;
using Rhino;
using Rhino.UI;

namespace PseudorandomForRhino.PseudorandomCapture
{
    class CaptureServices
    {
         public class CaptureResult
         {
            public Bitmap ImgDepth { get; set; }
            public Bitmap ImgSemantic { get; set; }
            public PromptDictionary PromptDict { get; set; }
            public Size Size { get; set; }
        
            public CaptureResult(Bitmap imgDepth, Bitmap imgSemantic, PromptDictionary promptDict, Size size)
            {
                ImgDepth = imgDepth;
                ImgSemantic = imgSemantic;
                PromptDict = promptDict;
                Size = size;
            }
        }

        /// <summary>
        /// The prompt dictionary is built once; it colors the semantic capture and is kept in the
        /// result to map those colors back to prompts.
        /// </summary>
        public static CaptureResult DoCapture(RhinoDoc doc, string viewName)
        {

            Bitmap imgDepth = null;
            var captureDepth = new CaptureDepth();
            try
            {
                captureDepth.DoCapture(viewName, ref imgDepth);
            }
            catch (PseudorandomCaptureException e)
            {
                Dialogs.ShowMessage($"PseudorandomCapture exception on depth image: {e.Message}", "Capture Error");
                // A bare throw rethrows the same exception, so callers still see its type and
                // stack after the dialog.
                throw;
            }
            catch (System.Exception e)
            {
                Dialogs.ShowMessage(e.Message, "Capture Error");
                throw;
            }

            // The size comes from the depth image only.
            Size size = new Size(imgDepth.Width, imgDepth.Height);

            var promptDict = PromptDictionary.ExtractFromRhinoDoc(PromptDictionary.promptKey, doc);
            Bitmap imgSemantic = null;
            var captureSemantic = new CaptureSemantic();
            try
            {
                // The boolean result is not checked; a false return leaves ImgSemantic null in the
                // result.
                captureSemantic.DoCapture(viewName, doc, promptDict, ref imgSemantic);
            }
            catch (PseudorandomCaptureException e)
            {
                Dialogs.ShowMessage($"PseudorandomCapture exception on semantic image: {e.Message}", "PseudorandomCapture Error");
                throw;
            }
            catch (System.Exception e)
            {
                Dialogs.ShowMessage(e.Message, "Error");
                throw;
            }

           CaptureResult result = new CaptureResult(imgDepth, imgSemantic, promptDict, size);
           return result;
        }
    }
}
