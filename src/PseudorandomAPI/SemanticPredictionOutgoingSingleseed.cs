/*
 * Semantic request for a single seed. SetDefaultValues applies the semantic defaults and then sets
 * the singleseed subtype and a Seed of -1. The subtype is set last because the semantic defaults
 * reset it to a placeholder.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using static System.Net.Mime.MediaTypeNames;
using Rhino.UI;


namespace PseudorandomForRhino.PseudorandomAPI
{
    // Inherits from SemanticPredictionOutgoing and adds Seed property
    public class SemanticPredictionOutgoingSingleseed : SemanticPredictionOutgoing, IHasSeed
    {
        [JsonPropertyName("seed")]
        public int Seed { get; set; }


        // Sets semantic singleseed default values by calling SetSemanticBaseDefaultValues() and then setting singleseed defaults.
        public void SetDefaultValues(Bitmap imgDepth, Bitmap imgSemantic, List<ColorMapping> mapSemanticList)
        {
            SetSemanticBaseDefaultValues(
                imgDepth,
                imgSemantic,
                mapSemanticList
            );
            Subtype = "singleseed";
            Seed = -1;
        }

        public override string ToJSON()
        {
            var serializerOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            // Uses the same camel-case serialization as the multiseed request, so the payload's
            // round trip through this JSON keeps seed.
            return JsonSerializer.Serialize(this, serializerOptions);
        }
    }
}
