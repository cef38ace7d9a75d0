/*
 * Pairs a prompt string with a color held as three ints.
 */
using System.Text.Json.Serialization;

namespace PseudorandomForRhino.PseudorandomAPI
{
    public class ColorMapping
    {
        public string prompt { get; set; }
        public int[] color { get; set; } = new int[3];


    }
}
