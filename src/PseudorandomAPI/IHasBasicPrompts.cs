/*
 * Contract for requests that carry style, scene and negative prompts.
 */
namespace PseudorandomForRhino.PseudorandomAPI
{
    public interface IHasBasicPrompts
    {
        string PmtStyle { get; set; }
        string PmtScene { get; set; }
        string PmtNegative { get; set; }
    }
}
