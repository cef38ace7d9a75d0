/*
 * Contract for requests that carry a depth image as a string.
 */
using System.Text.Json.Serialization;

namespace PseudorandomForRhino.PseudorandomAPI
{
    public interface IHasDepthInfo
    {
        public string ImgDepth { get; set; }
    }
}
