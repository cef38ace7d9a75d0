/*
 * Semantic request that asks for several seed variations. SetDefaultValues applies the semantic
 * defaults first and then sets the multiseed subtype and four variations. This order matters
 * because the semantic defaults reset Subtype to a placeholder.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using static System.Net.Mime.MediaTypeNames;
using Rhino.UI;


namespace PseudorandomForRhino.PseudorandomAPI
{
    // Inherits from SemanticPredictionOutgoing and adds SeedVariations property
    public class SemanticPredictionOutgoingMultiseed : SemanticPredictionOutgoing, IHasSeedVariations
    {
        [JsonPropertyName("numSeedVariations")]
        public int NumSeedVariations { get; set; }


        // Sets semantic multiseed default values by calling SetSemanticBaseDefaultValues() and then setting multiseed defaults.
        public void SetDefaultValues(Bitmap imgDepth, Bitmap imgSemantic, List<ColorMapping> mapSemanticList)
        {
            SetSemanticBaseDefaultValues(
                imgDepth,
                imgSemantic,
                mapSemanticList
            );
            Subtype = "multiseed";
            NumSeedVariations = 4;
        }


        public override string ToJSON()
        {
            var serializerOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            // Serializes under the runtime class with camel case, where explicit JsonPropertyName
            // attributes take precedence. Nulls are kept here and dropped only when the job
            // payload serializes again.
            return JsonSerializer.Serialize(this, serializerOptions);
        }
    }
}
