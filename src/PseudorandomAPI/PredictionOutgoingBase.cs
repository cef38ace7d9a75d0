using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json.Serialization;
using System.Linq;
using System.Text.Json;
using Rhino;


namespace PseudorandomForRhino.PseudorandomAPI
{
    /// <summary>
    /// Prompt strings are never null: their setters turn null into an empty string.
    /// </summary>
    public class PredictionOutgoingBase : IHasBasicPrompts, IHasDepthInfo, IHasSemanticInfo
    {
        // Defaults to error to force setting of type in inherited class
        [JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>
        /// The empty-string backing values mean prompts serialize as "" rather than being left out.
        /// </summary>
        private string _pmtStyle = string.Empty;
        [JsonPropertyName("pmtStyle")]
        public string PmtStyle
        {
            get => _pmtStyle;
            set => _pmtStyle = value ?? string.Empty;
        }

        private string _pmtScene = string.Empty;
        [JsonPropertyName("pmtScene")]
        public string PmtScene
        {
            get => _pmtScene;
            set => _pmtScene = value ?? string.Empty;
        }

        private string _pmtNegative = string.Empty;
        [JsonPropertyName("pmtNegative")]
        public string PmtNegative
        {
            get => _pmtNegative;
            set => _pmtNegative = value ?? string.Empty;
        }

        [JsonPropertyName("imgDepth")]
        public string ImgDepth { get; set; }
        public void SetImgDepth(Bitmap bitmap)
        {
            ImgDepth = ConvertBitmapToBase64Png(bitmap);
        }

        public void SetImgDepth(string depth)
        {
            ImgDepth = depth;
        }


        [JsonPropertyName("mapSemanticStr")]
        public string MapSemanticStr { get; set; }
        public void SetMapSemanticStr(List<ColorMapping> mapSemanticList)
        {
            // An empty or null mapping list is stored as "", not null, so the field is still sent.
            MapSemanticStr = ConvertMapSemanticToString(mapSemanticList) ?? string.Empty;
        }

        /// <summary>
        /// Converts a Bitmap to a base64 string representing a PNG image.
        /// </summary>
        protected string ConvertBitmapToBase64Png(Bitmap bitmap)
        {
            // A null bitmap gives a null image string, which the payload serializer then leaves
            // out.
            if (bitmap == null) return null;
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Converts a list of ColorMappings to a string format compatible with API requirements.
        /// </summary>
        protected string ConvertMapSemanticToString(List<ColorMapping> mapSemanticList)
        {
            if (mapSemanticList == null ||
                !mapSemanticList.Any())
                return null;

            // Each entry is written as prompt{r,g,b} and entries are joined with "|". For example,
            // wall with 255,0,0 and sky with 0,0,255 give "wall{255,0,0}|sky{0,0,255}".
            return string.Join("|", mapSemanticList.Select(cm =>
                $"{cm.prompt}{{{cm.color[0]},{cm.color[1]},{cm.color[2]}}}"
            ));
        }

        // Virtual method to set default values. Can be overridden in derived classes.
        protected virtual void SetBaseDefaultValues(Bitmap imgDepth, List<ColorMapping> mapSemanticList)
        {
            // Type is set to "error" so that a subclass which forgets to set its own type is
            // visible in the request.
            Type = "error";
            PmtStyle = "";
            PmtScene = "";
            PmtNegative = "";
            SetImgDepth(imgDepth);
            SetMapSemanticStr(mapSemanticList);
        }

        public virtual string ToJSON()
        {
            // Each subclass overrides this, so a base-typed reference serializes its request; only
            // a plain base object, which has no request type, lands here.
            throw new InvalidOperationException("ToJSON: This method should never be called.");
        }
    }
}
