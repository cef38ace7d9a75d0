/*
 * Reads and writes the polymorphic PredictionOutgoingBase as JSON. Reading parses the value into a
 * JsonDocument, checks its "type" and, for semantic requests, its "subtype", compared in lower
 * case, then deserializes the raw text again as the matching concrete class. Any other shape
 * throws a JsonException. Writing serializes the object under its runtime type.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PseudorandomForRhino.PseudorandomAPI
{
    public class PredictionOutgoingConverter : JsonConverter<PredictionOutgoingBase>
    {
        public override PredictionOutgoingBase Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
            {
                JsonElement root = doc.RootElement;

                if (root.TryGetProperty("type", out JsonElement typeElement))
                {
                    string type = typeElement.GetString().ToLower();
                    // A semantic type with no subtype or an unknown subtype falls through to the
                    // throw at the end.
                    if (type == "semantic" && root.TryGetProperty("subtype", out JsonElement subtypeElement))


                    {
                        string subtype = subtypeElement.GetString().ToLower();

                        if (subtype == "singleseed")
                        {
                            // The nested Deserialize calls receive no options, so the caller's
                            // options do not reach the concrete classes.
                            return JsonSerializer.Deserialize<SemanticPredictionOutgoingSingleseed>(root.GetRawText());
                        }
                        if (subtype == "multiseed")
                        {
                            return JsonSerializer.Deserialize<SemanticPredictionOutgoingMultiseed>(root.GetRawText());
                        }
                    }
                    else if (type == "refinement")
                    {
                        // Refinement needs no subtype; for example, {"type":"Refinement"} matches
                        // after lowering.
                        return JsonSerializer.Deserialize<RefinementPredictionOutgoing>(root.GetRawText());
                    }
                }
                throw new JsonException($"Failed to deserialize '{root.GetRawText()}' to a PredictionOutgoingBase subtype.");
            }
        }

        public override void Write(Utf8JsonWriter writer, PredictionOutgoingBase value, JsonSerializerOptions options)
        {
            // Passing value.GetType() makes the serializer write the subclass's properties, not
            // only those declared on the base type.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
