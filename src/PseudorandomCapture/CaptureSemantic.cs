/*
 * Produces a semantic map of a named view. Every object is painted near-black, objects tagged with
 * a prompt are painted their PromptDictionary color, and the view is captured in a temporary
 * flat-color display mode and then resized. GeneralSetup saves colors, selection and display mode
 * into the instance fields before changing them, and GeneralTeardown puts them back, so teardown
 * must follow setup on the same instance. Teardown runs on success, when the display mode cannot
 * be created, and on any exception during capture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace PseudorandomForRhino.PseudorandomCapture
{
    class CaptureSemantic : CaptureBase
    {

        /// <summary>
        /// Holds each object's original color and color source by id, filled before any recoloring;
        /// RestoreObjectColorSettings reads it back.
        /// </summary>
        Dictionary<Guid, Tuple<Color, ObjectColorSource>> colorSettings;
        List<Guid> selectedObjectIds;
        Guid userDisplayModeId;

        /// <summary>
        /// Fully opaque (255, 10, 10, 10), used for every object that gets no prompt color.
        /// </summary>
        static readonly Color promptlessColor = Color.FromArgb(255,10,10,10);

         public bool DoCapture(String viewName, RhinoDoc doc, PromptDictionary pDict, ref Bitmap returnBitmap)
         {
             RhinoView view = GetView(viewName);
             if (view == null)
                 return false;

             GeneralSetup(doc, view, pDict);

             // Starts as Guid.Empty; CreateTempFlatColorDisplayMode fills it through ref.
             Guid temporaryDisplayModeId = new Guid();
            if(UtilsDisplayMode.CreateTempFlatColorDisplayMode(ref temporaryDisplayModeId))
             {
                try
                {
                    // Set rendering 
                    view.ActiveViewport.DisplayMode = DisplayModeDescription.GetDisplayMode(temporaryDisplayModeId);
                    DisplayModeDescription modeDescription = DisplayModeDescription.GetDisplayMode(temporaryDisplayModeId);
                    // Capture region of source view
                    Bitmap viewportImage = view.CaptureToBitmap( view.Size, modeDescription);
                    if (viewportImage != null)
                    {
                        // Resize the captured semantic map
                        Bitmap semanticImage = ResizeToDimension(viewportImage, targetMinDimension);
                        returnBitmap = semanticImage;
                        GeneralTeardown(doc, view, temporaryDisplayModeId);
                        return true;
                    }
                    else
                    {
                        // Caught by the catch below, which tears down and rethrows with the
                        // message prefixed.
                        throw new PseudorandomCaptureException("Semantic bitmap is null.");
                    }
                }
                catch (Exception e)
                {
                    GeneralTeardown(doc, view, temporaryDisplayModeId);
                    // Only the message is carried over; the original exception is not attached.
                    throw new PseudorandomCaptureException("Could not capture semantic map: " + e.Message);
                }
            }
            // Reached when the display mode could not be created; teardown still restores the
            // colors and selection changed by setup, and the delete is called with the unfilled
            // id.
            GeneralTeardown(doc, view, temporaryDisplayModeId);
            return false;
        }

        /// <summary>
        /// Order matters: colors are stored before SetObjectColorToPromptDictColorMap overwrites
        /// them, and the display mode is stored before DoCapture switches it.
        /// </summary>
        void GeneralSetup(RhinoDoc doc, RhinoView view,  PromptDictionary pDict)
        {
            StoreObjectColorSettings(doc);
            SetObjectColorToPromptDictColorMap(pDict, doc);
            ViewSetup(view, targetMinDimension); // sets TargetView also
            StoreSelection(doc);
            StoreDisplayMode(view);
        }

        void GeneralTeardown(RhinoDoc doc, RhinoView view, Guid temporaryDisplayModeId)
        {
            // Switches back to the user's mode before deleting the temporary one, so the viewport
            // is not left on a deleted mode.
            RestoreDisplayMode(view, temporaryDisplayModeId);
            RestoreSelection(doc);
            ViewTeardown(view);
            RestoreObjectColorSettings(doc);
            doc.Views.Redraw();
        }

        void StoreDisplayMode(RhinoView view)
        {
            userDisplayModeId = view.ActiveViewport.DisplayMode.Id;
        }

        void RestoreDisplayMode(RhinoView view, Guid temporaryDisplayModeId)
        {
            view.ActiveViewport.DisplayMode = DisplayModeDescription.GetDisplayMode(userDisplayModeId);
            DisplayModeDescription.DeleteDisplayMode(temporaryDisplayModeId);
        }

        void StoreSelection(RhinoDoc doc)
        {
            // Store currently selected guids
            selectedObjectIds = new List<Guid>();
            // The two false arguments leave lights and grips out of the stored selection.
            foreach(var obj in doc.Objects.GetSelectedObjects(false, false))
            {
                selectedObjectIds.Add(obj.Id);
            }
            // Deselect all objects
            doc.Objects.UnselectAll();
        }

        void RestoreSelection (RhinoDoc doc)
        {
            // Objects deleted since StoreSelection are skipped because Find returns null.
            foreach(var id in selectedObjectIds)
            {
                var obj = doc.Objects.Find(id);
                if (obj != null)
                    obj.Select(true);
            }
        }

        public void StoreObjectColorSettings(RhinoDoc doc)
        {
            colorSettings = new Dictionary<Guid, Tuple<Color, ObjectColorSource>>();
            // Two passes, so every original value is stored before any object is changed.
            foreach (RhinoObject obj in doc.Objects)
            {
                colorSettings[obj.Id] = Tuple.Create(obj.Attributes.ObjectColor, obj.Attributes.ColorSource);
            }
            // Objects without a prompt get the promptless color
            foreach (RhinoObject obj in doc.Objects)
            {
                // Switching the source to ColorFromObject lets per-object colors show;
                // SetObjectColorToPromptDictColorMap sets only ObjectColor and relies on this.
                obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                obj.Attributes.ObjectColor = promptlessColor;
                obj.CommitChanges();
            }
        }

        public void SetObjectColorToPromptDictColorMap(PromptDictionary pDict, RhinoDoc doc)
        {
            var colorPromptObjectDict = pDict.ColorPromptObjectDict;
            // An object listed under several colors keeps the last one applied; ids no longer in
            // the document are skipped.
            foreach (var kvp in colorPromptObjectDict)
            {
                Color colorToSet = kvp.Key;
                List<Guid> guids = kvp.Value.Item2;
                foreach (Guid guid in guids)
                {
                    RhinoObject object_in_doc = doc.Objects.Find(guid);
                    if (object_in_doc != null)
                    {
                        object_in_doc.Attributes.ObjectColor = colorToSet;
                        object_in_doc.CommitChanges();
                    }
                }
            }
        }

        public void RestoreObjectColorSettings(RhinoDoc doc)
        {
            foreach (RhinoObject obj in doc.Objects)
            {
                // Objects added after the store keep the color they have now.
                if (colorSettings.ContainsKey(obj.Id))
                {
                    Tuple<Color, ObjectColorSource> colorDetails = colorSettings[obj.Id];
                    obj.Attributes.ObjectColor = colorDetails.Item1;
                    obj.Attributes.ColorSource = colorDetails.Item2;
                    obj.CommitChanges();
                }
            }
        }
    }
}
