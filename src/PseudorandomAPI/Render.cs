/*
 * Data shape of a render record from the API, with a JSON name on each property, plus two helpers
 * that turn a JsonElement into one Render or an array of them. Both helpers deserialize the
 * element's raw text with case-insensitive property matching. Each wraps a JsonException in an
 * InvalidOperationException whose message includes the full text.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PseudorandomForRhino.PseudorandomAPI
{
    public class Render
    {
        [JsonPropertyName("renderId")]
        public string RenderId { get; set; }

        [JsonPropertyName("sessionId")]
        public string SessionId { get; set; }

        [JsonPropertyName("jobId")]
        public string JobId { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("userId")]
        public string UserId { get; set; }

        /// <summary>
        /// CreatedAt and Status stay plain strings, so no date parsing and no check against the
        /// Status enum happen here.
        /// </summary>
        [JsonPropertyName("createdAt")]
        public string CreatedAt { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }

        /// <summary>
        /// Width and Height must be JSON numbers; a quoted number raises a JsonException, which is
        /// wrapped below.
        /// </summary>
        [JsonPropertyName("width")]
        public int Width { get; set; }

        [JsonPropertyName("height")]
        public int Height { get; set; }


        public static Render FromJsonElement(JsonElement dataElement)
        {

            string text = dataElement.GetRawText();
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // A JSON null element yields null here rather than an exception.
                var result = JsonSerializer.Deserialize<Render>(text, options);
                return result;
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"Failed to deserialize the JSON text: {text}. Error: {ex.Message}", ex);
            }
        }

        public static Render[] RendersFromAPIResponse(JsonElement dataElement)
        {

            string text = dataElement.GetRawText();
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // The element must be a JSON array; any other kind throws and is wrapped, and an
                // empty array gives a zero-length result.
                var result = JsonSerializer.Deserialize<Render[]>(text, options);
                return result;
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"Failed to deserialize the JSON text: {text}. Error: {ex.Message}", ex);
            }
        }
    }
}
