/*
 * Contract for requests that carry the semantic color map as one string, set from a list of
 * ColorMapping entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PseudorandomForRhino.PseudorandomAPI
{
    public interface IHasSemanticInfo
    {
        public string MapSemanticStr { get; set; }

        public void SetMapSemanticStr(List<ColorMapping> mapSemanticList);
    }
}
