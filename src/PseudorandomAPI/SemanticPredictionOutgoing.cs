/*
 * Adds to the shared prediction request the semantic image and the step, strength, conditioning
 * and guidance settings that semantic jobs use. SetSemanticBaseDefaultValues fills the common
 * fields through the base defaults, marks the request as semantic and sets the config defaults. It
 * leaves the subtype as a placeholder, which the multiseed and singleseed subclasses overwrite in
 * their own SetDefaultValues. The class has no ToJSON override, so calling ToJSON on a plain
 * instance reaches the base method, which throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json.Serialization;
using static System.Net.Mime.MediaTypeNames;
using Rhino.UI;


namespace PseudorandomForRhino.PseudorandomAPI
{
    public class SemanticPredictionOutgoing : PredictionOutgoingBase, IHasSemanticImgInfo, IHasSemanticConfig
    {
        // Base properties
        [JsonPropertyName("subtype")]
        public string Subtype { get; set; }

        [JsonPropertyName("imgSemantic")]
        public string ImgSemantic { get; set; }
        /// <summary>
        /// A null bitmap yields a null ImgSemantic, which the job payload later leaves out.
        /// </summary>
        public void SetImgSemantic(Bitmap bitmap)
        {
            ImgSemantic = ConvertBitmapToBase64Png(bitmap);
        }

        public void SetImgSemantic(string semantic)
        {
            ImgSemantic = semantic;
        }
        

        // Config properties
        [JsonPropertyName("numInferenceStepsBase")]
        public int NumInferenceStepsBase { get; set; }

        [JsonPropertyName("numInferenceStepsInpaint")]
        public int NumInferenceStepsInpaint { get; set; }

        [JsonPropertyName("numInferenceStepsOutpaint")]
        public int NumInferenceStepsOutpaint { get; set; }

        [JsonPropertyName("strengthInpaint")]
        public double StrengthInpaint { get; set; }

        [JsonPropertyName("strengthOutpaint")]
        public double StrengthOutpaint { get; set; }

        [JsonPropertyName("controlnetConditioningScaleBase")]
        public double ControlnetConditioningScaleBase { get; set; }

        [JsonPropertyName("controlnetConditioningScaleInpaint")]
        public double ControlnetConditioningScaleInpaint { get; set; }

        [JsonPropertyName("controlnetConditioningScaleOutpaint")]
        public double ControlnetConditioningScaleOutpaint { get; set; }

        [JsonPropertyName("controlGuidanceStartBase")]
        public double ControlGuidanceStartBase { get; set; }

        [JsonPropertyName("controlGuidanceEndBase")]
        public double ControlGuidanceEndBase { get; set; }

        [JsonPropertyName("controlGuidanceStartInpaint")]
        public double ControlGuidanceStartInpaint { get; set; }

        [JsonPropertyName("controlGuidanceEndInpaint")]
        public double ControlGuidanceEndInpaint { get; set; }

        [JsonPropertyName("controlGuidanceStartOutpaint")]
        public double ControlGuidanceStartOutpaint { get; set; }

        [JsonPropertyName("controlGuidanceEndOutpaint")]
        public double ControlGuidanceEndOutpaint { get; set; }

        [JsonPropertyName("guidanceScaleBase")]
        public double GuidanceScaleBase { get; set; }

        [JsonPropertyName("guidanceScaleInpaint")]
        public double GuidanceScaleInpaint { get; set; }

        [JsonPropertyName("guidanceScaleOutpaint")]
        public double GuidanceScaleOutpaint { get; set; }


        // Sets the semantic defaults.
        public void SetSemanticBaseDefaultValues(Bitmap imgDepth, Bitmap imgSemantic, List<ColorMapping> mapSemanticList)
        {
            // Base prop defaults
            SetBaseDefaultValues(imgDepth, mapSemanticList);
            // Runs after the base defaults so that it replaces their "error" type.
            Type = "semantic";
            // A placeholder only: PredictionJobInitializationPayload.ToJSON rejects any subtype
            // other than multiseed or singleseed, so a subclass must overwrite it.
            Subtype = "error";
            SetImgSemantic(imgSemantic);

            // Config prop defaults
            NumInferenceStepsBase = 5;
            // The inpaint defaults differ from the base and outpaint ones in two places: 30 steps
            // instead of 5, and a guidance scale of 14.0 instead of 7.0.
            NumInferenceStepsInpaint = 30;
            NumInferenceStepsOutpaint = 5;
            StrengthInpaint = 1.0;
            StrengthOutpaint = 1.0;
            ControlnetConditioningScaleBase = .75;
            ControlnetConditioningScaleInpaint = .75;
            ControlnetConditioningScaleOutpaint = .75;
            // Each guidance start defaults to 0 and each end to .8, so every start stays below its
            // end.
            ControlGuidanceStartBase = 0;
            ControlGuidanceEndBase = .8;
            ControlGuidanceStartInpaint = 0;
            ControlGuidanceEndInpaint = .8;
            ControlGuidanceStartOutpaint = 0;
            ControlGuidanceEndOutpaint = .8;
            GuidanceScaleBase = 7.0;
            GuidanceScaleInpaint = 14.0;
            GuidanceScaleOutpaint = 7.0;
        }
    }
}
