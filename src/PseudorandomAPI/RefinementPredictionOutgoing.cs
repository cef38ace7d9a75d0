/*
 * Outgoing request body for a refinement prediction: a seed, a root image string, and the
 * refinement step and control settings, on top of what PredictionOutgoingBase carries.
 * SetDefaultValues fills the base fields from a depth bitmap and color map, sets Type to
 * "refinement", which is the value PredictionOutgoingConverter matches when reading, encodes the
 * root bitmap, and loads fixed numeric defaults. ToJSON serializes the object with camel-case
 * naming.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Text.Json;
using System.Drawing;
using System;

namespace PseudorandomForRhino.PseudorandomAPI
{
    public class RefinementPredictionOutgoing : PredictionOutgoingBase, IHasSeed, IHasRootImgInfo, IHasRefinementConfig
    {
        [JsonPropertyName("seed")]
        public int Seed { get; set; }

        [JsonPropertyName("imgRoot")]
        public string ImgRoot { get; set; }

        /// <summary>
        /// Encodes the bitmap through ConvertBitmapToBase64Png and replaces any earlier ImgRoot
        /// with the result.
        /// </summary>
        public void SetImgRoot(Bitmap bitmap)
        {
            ImgRoot = this.ConvertBitmapToBase64Png(bitmap);
        }

        /// <summary>
        /// Stores an already prepared string as given, with no encoding.
        /// </summary>
        public void SetImgRoot(string root)
        {
            ImgRoot = root;
        }

        [JsonPropertyName("numInferenceStepsBase")]
        public int NumInferenceStepsBase { get; set; }

        [JsonPropertyName("numInferenceStepsRefiner")]
        public int NumInferenceStepsRefiner { get; set; }

        [JsonPropertyName("strength")]
        public double Strength { get; set; }

        [JsonPropertyName("controlnetConditioningScale")]
        public double ControlnetConditioningScale { get; set; }

        [JsonPropertyName("controlGuidanceStart")]
        public double ControlGuidanceStart { get; set; }

        [JsonPropertyName("controlGuidanceEnd")]
        public double ControlGuidanceEnd { get; set; }


        public void SetDefaultValues(Bitmap imgDepth, Bitmap imgRoot, List<ColorMapping> mapSemanticList)
        {
            // Base defaults run first, so if SetBaseDefaultValues assigns Type, the line below
            // replaces that value.
            this.SetBaseDefaultValues(imgDepth, mapSemanticList);

            Type = "refinement";
            SetImgRoot(imgRoot);

            // Fixed defaults: 30 base steps and 20 refiner steps, strength 1.0, conditioning scale
            // 0.75, guidance from 0.0 to 0.8.
            NumInferenceStepsBase = 30;
            NumInferenceStepsRefiner = 20;
            Strength = 1.0;
            ControlnetConditioningScale = 0.75;
            ControlGuidanceStart = 0.0;
            ControlGuidanceEnd = 0.8;

        }


        public override string ToJSON()
        {
            JsonSerializerOptions options = new()
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            // Serializing this under its own type includes the refinement properties, and each
            // JsonPropertyName attribute takes precedence over the camel-case policy.
            string jsonString = JsonSerializer.Serialize(this, options);
            return jsonString;
        }

    }
}
