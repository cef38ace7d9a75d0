/*
 * Contract for requests that carry a single integer seed value.
 */
using System.Text.Json.Serialization;

namespace PseudorandomForRhino.PseudorandomAPI
{
    public interface IHasSeed
    {
        public int Seed { get; set; }
    }
}
