/*
 * Contract for the numeric settings of a semantic prediction, grouped by three passes: base,
 * inpaint and outpaint. Each pass has its own conditioning scale, guidance start and end, guidance
 * scale and inference step count, and only inpaint and outpaint have a strength.
 * NumInferenceStepsBase also appears in IHasRefinementConfig, so a class implementing both can
 * satisfy it with one property.
 */
namespace PseudorandomForRhino.PseudorandomAPI
{
    public interface IHasSemanticConfig
    {
        public int NumInferenceStepsBase { get; set; }
        public int NumInferenceStepsInpaint { get; set; }
        public int NumInferenceStepsOutpaint { get; set; }

        public double StrengthInpaint { get; set; }
        public double StrengthOutpaint { get; set; }

        public double ControlnetConditioningScaleBase { get; set; }
        public double ControlnetConditioningScaleInpaint { get; set; }
        public double ControlnetConditioningScaleOutpaint { get; set; }

        public double ControlGuidanceStartBase { get; set; }
        public double ControlGuidanceEndBase { get; set; }
        public double ControlGuidanceStartInpaint { get; set; }
        public double ControlGuidanceEndInpaint { get; set; }
        public double ControlGuidanceStartOutpaint { get; set; }
        public double ControlGuidanceEndOutpaint { get; set; }

        public double GuidanceScaleBase { get; set; }
        public double GuidanceScaleInpaint { get; set; }
        public double GuidanceScaleOutpaint { get; set; }
    }
}
