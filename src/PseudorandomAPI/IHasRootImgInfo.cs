/*
 * Contract for requests that carry a root image as a string.
 */
using System.Text.Json.Serialization;

namespace PseudorandomForRhino.PseudorandomAPI
{
    public interface IHasRootImgInfo
    {
        public string ImgRoot { get; set; }
    }
}
