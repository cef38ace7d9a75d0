/*
 * Builds the request body that starts a prediction job: session ID, plugin origin details,
 * expected image count and size, and the outgoing prediction settings. The constructor fills the
 * origin fields from DocumentServices. ToJSON produces the string that
 * InitializeAndVerifyPredictionJob posts.
 */
using PseudorandomForRhino.SingletonServices;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PseudorandomForRhino.PseudorandomAPI
{
    public class PredictionJobInitializationPayload<T> where T : PredictionOutgoingBase
    {
        [JsonPropertyName("sessionId")]
        public string SessionId { get; set; }

        [JsonPropertyName("originId")]
        public string OriginId { get; set; }

        [JsonPropertyName("originEnvironment")]
        public string OriginEnvironment { get; set; }

        [JsonPropertyName("originPluginVersion")]
        public string OriginPluginVersion { get; set; }

        // Expected props
        [JsonPropertyName("expectedImageCount")]
        public int ExpectedImageCount { get; set; }

        [JsonPropertyName("expectedImageCount")]
        public int ExpectedImageWidth { get; set; }

        [JsonPropertyName("expectedImageCount")]
        public int ExpectedImageHeight { get; set; }

        [JsonPropertyName("predictionOutgoing")]
        public T PredictionOutgoing { get; set; }

        public PredictionJobInitializationPayload(string renderSessionId, int expectedImageCount, int expectedImageWidth, int expectedImageHeight, T predictionOut)
        {
            SessionId = renderSessionId;
            // Origin values are read once here, so later changes in DocumentServices do not reach
            // an existing payload.
            OriginId = DocumentServices.Instance.OriginId;
            OriginEnvironment = "rhino";
            OriginPluginVersion = DocumentServices.Instance.OriginPluginVersion;

            ExpectedImageCount = expectedImageCount;
            ExpectedImageWidth = expectedImageWidth;
            ExpectedImageHeight = expectedImageHeight;

            PredictionOutgoing = predictionOut;
        }

        // Use a custom serializer options instance to ignore null values and format JSON
        // Not using the PredictionOutgoingBase ToJSON method, so I can ignore null values as is specific to this payload and to align this useage with the inherited classes that have nullable types
        public string ToJSON()
        {
            // WhenWritingNull drops null properties of the nested request, such as ImgDepth when
            // no depth bitmap was given, while empty strings such as a blank MapSemanticStr are
            // still written. The camel-case policy names the anonymous members, so
            // ExpectedImageWidth is sent as expectedImageWidth.
            var serializerOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            // Declared as object, so the serializer writes the properties of the runtime type,
            // including subclass fields such as seed or numSeedVariations.
            object predictionOut = null;

            // Each case round-trips the request through its concrete type under these options.
            switch (PredictionOutgoing)
            {
                // A null PredictionOutgoing matches no case and throws at the default.
                case SemanticPredictionOutgoing semanticOut:
                    // The Subtype string, not the runtime class, picks the branch, so the cast
                    // throws InvalidCastException if the two disagree. The placeholder subtype
                    // "error" set by SetSemanticBaseDefaultValues falls through to the default and
                    // throws.
                    switch (semanticOut.Subtype)
                    {
                        case "multiseed":
                            predictionOut = JsonSerializer.Deserialize<SemanticPredictionOutgoingMultiseed>(((SemanticPredictionOutgoingMultiseed)semanticOut).ToJSON(), serializerOptions);
                            break;
                        case "singleseed":
                            predictionOut = JsonSerializer.Deserialize<SemanticPredictionOutgoingSingleseed>(((SemanticPredictionOutgoingSingleseed)semanticOut).ToJSON(), serializerOptions);
                            break;
                        default:
                            throw new InvalidOperationException("Unsupported semantic subtype");
                    }
                    break;
                case RefinementPredictionOutgoing refinementOut:
                    predictionOut = JsonSerializer.Deserialize<RefinementPredictionOutgoing>(refinementOut.ToJSON(), serializerOptions);
                    break;
                default:
                    throw new InvalidOperationException("Unsupported prediction outgoing type");
            }

            // Serialize final object
            return JsonSerializer.Serialize(new
            {
                SessionId,
                OriginId,
                OriginEnvironment,
                OriginPluginVersion,
                ExpectedImageCount,
                ExpectedImageWidth,
                ExpectedImageHeight,
                predictionOutgoing = predictionOut
            }, serializerOptions);
        }
    }
}
