/*
 * Models a prediction job as the server returns it and builds one from a JSON element.
 * FromJsonElement deserializes case-insensitively, so the attribute names here match the server's
 * fields whatever their casing. The nested outgoing request is rebuilt through a custom converter.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;

namespace PseudorandomForRhino.PseudorandomAPI
{
    /// <summary>
    /// Model that represents a PredictionJob
    /// </summary>
    public class PredictionJob
    {
        [JsonPropertyName("jobId")]
        public string JobId { get; set; }

        [JsonPropertyName("sessionId")]
        public string SessionId { get; set; }

        [JsonPropertyName("createdAt")]
        public string CreatedAt { get; set; }

        [JsonPropertyName("updatedAt")]
        public string UpdatedAt { get; set; }

        [JsonPropertyName("userId")]
        public string UserId { get; set; }

        [JsonPropertyName("transactionId")]
        public string TransactionId { get; set; }

        [JsonPropertyName("originEnvironment")]
        public string OriginEnvironment { get; set; }

        [JsonPropertyName("originId")]
        public string OriginId { get; set; }

        [JsonPropertyName("status")]
        public Status Status { get; set; }

        [JsonPropertyName("PredictionOutgoing")]
        // Uses a converter to deserialize the prediction outgoing which is an enherited class.
        [JsonConverter(typeof(PredictionOutgoingConverter))]
        public PredictionOutgoingBase PredictionOutgoing { get; set; }

        /// <summary>
        /// Declared as object, so its content deserializes as a JsonElement rather than as a typed
        /// model.
        /// </summary>
        [JsonPropertyName("PredictionIncoming")]
        public object PredictionIncoming { get; set; }

        [JsonPropertyName("RenderIds")]
        public string[] RenderIds { get; set; }

        /// <summary>
        /// Nullable, so a missing field stays null rather than becoming 0.
        /// </summary>
        [JsonPropertyName("ComputeTime")]
        public double? ComputeTime { get; set; }

        [JsonPropertyName("DeliveryTime")]
        public double? DeliveryTime { get; set; }

        [JsonPropertyName("ErrorMessage")]
        public string ErrorMessage { get; set; }

        [JsonPropertyName("ServerLog")]
        public string ServerLog { get; set; }

        // Expected propertiers from request
        [JsonPropertyName("ExpectedImageCount")]
        public int ExpectedImageCount { get; set; }

        /// <summary>
        /// Like ExpectedImageCount, the width and height stay 0 when the response omits them.
        /// </summary>
        [JsonPropertyName("ExpectedImageWidth")]
        public int ExpectedImageWidth { get; set; }

        [JsonPropertyName("ExpectedImageHeight")]
        public int ExpectedImageHeight { get; set; }


        /// <summary>
        /// Returns the second hyphen-separated segment of JobId; for example, "a-b-c" gives "b". A
        /// null or empty JobId gives null, and an ID with no hyphen throws.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                if (string.IsNullOrEmpty(JobId))    
                    return null;
                
                var parts = JobId.Split('-');
                if (parts.Length < 2)
                    throw new Exception("JobId is an unexpected format");
                    
                return parts[1];
            }
        }
        
        public static PredictionJob FromJsonElement(JsonElement dataElement)
        {
            string rawJson = dataElement.GetRawText();
            try
            {
                // Options are created on each call, and case-insensitive matching lets either
                // "jobId" or "JobId" fill the property.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                return JsonSerializer.Deserialize<PredictionJob>(rawJson, options);
            }
            catch (JsonException e)
            {
                // The raw JSON goes into the message, and the JsonException is kept as the inner
                // exception; FetchPredictionJob reports this through onFailure.
                throw new InvalidOperationException("Failed to deserialize the JSON text: " + rawJson + ". Error: " + e.Message, e);
            }
        }
    }
}
