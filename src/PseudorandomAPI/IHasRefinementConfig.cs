/*
 * Contract for the refinement settings: inference step counts for the base and refiner passes,
 * strength, conditioning scale, and the guidance start and end.
 */
namespace PseudorandomForRhino.PseudorandomAPI
{
    public interface IHasRefinementConfig
    {
        public int NumInferenceStepsBase { get; set; }
        public int NumInferenceStepsRefiner { get; set; }
        public double Strength { get; set; }
        public double ControlnetConditioningScale { get; set; }
        public double ControlGuidanceStart { get; set; }
        public double ControlGuidanceEnd { get; set; }
    }
}
