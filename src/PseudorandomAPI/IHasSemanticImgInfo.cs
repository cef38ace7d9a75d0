/*
 * Contract for requests that carry a semantic image as a string.
 */
using System.Net.Http;
using System.Text.Json.Serialization;

namespace PseudorandomForRhino.PseudorandomAPI
{
    public interface IHasSemanticImgInfo
    {
        public string ImgSemantic { get; set; }
    }
}
