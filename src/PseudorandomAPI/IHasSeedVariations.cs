/*
 * Contract for requests that carry a count of seed variations.
 */
using System.Text.Json.Serialization;

namespace PseudorandomForRhino.PseudorandomAPI
{
    public interface IHasSeedVariations
    {
        public int NumSeedVariations { get; set; }
    }
}
