/*
 * Job states read and written as their member names, because JsonStringEnumConverter is used here
 * without a naming policy.
 */
using System.Text.Json.Serialization;

namespace PseudorandomForRhino.PseudorandomAPI
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum Status
    {
        error,
        pending,
        starting,
        processing,
        succeeded,
        canceling,
        canceled,
        failed
    }
}
