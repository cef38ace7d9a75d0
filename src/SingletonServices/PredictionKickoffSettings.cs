/*
 * Holds the process-wide settings for a prediction request and turns them into an outgoing
 * request. Construction first applies local defaults, then starts an unawaited fetch of server
 * defaults; any values it finds overwrite the local ones through the same property setters. Three
 * 0-to-1 sliders (Finish, Fidelity and Figuration) are clamped and mapped linearly onto parameters
 * for the base, inpaint and outpaint stages. Those derived values can be read, but their setters
 * throw. Each settable property raises its change event only when the value differs.
 * ToSemanticPredictionOutgoing captures the view and copies all of this into a request.
 */
using PseudorandomForRhino.PseudorandomAPI;
using PseudorandomForRhino.PseudorandomCapture;
using Rhino;
using System;
using System.Drawing;
using System.IO.MemoryMappedFiles;



namespace PseudorandomForRhino.SingletonServices
{
    internal class PredictionKickoffSettings : IHasBasicPrompts, IHasSeed, IHasSeedVariations, IHasSemanticConfig
    {
        #region Singleton Pattern

        /// <summary>
        /// Lazy creates the single instance on first access to Instance, which runs the constructor
        /// and so also starts the server fetch.
        /// </summary>
        private static readonly Lazy<PredictionKickoffSettings> _instance = new(() => new PredictionKickoffSettings());
        public static PredictionKickoffSettings Instance => _instance.Value;

        /// <summary>
        /// seedSetExplicitly decides which request type ToSemanticPredictionOutgoing builds: one
        /// with a fixed Seed, or one with a count of seed variations.
        /// </summary>
        private bool seedSetExplicitly;
        private string viewName;
        private int seed;
        private int numSeedVariations;

        /// <summary>
        /// The derived fields below are written only by the Finish, Fidelity and Figuration
        /// setters. They stay at zero until those setters run, and the constructor makes that
        /// happen through ReinitializeValues.
        /// </summary>
        private double finish;
        private int numInferenceStepsBase;
        private int numInferenceStepsInpaint;
        private int numInferenceStepsOutpaint;

        private double fidelity;
        private double controlnetConditioningScaleBase;
        private double controlnetConditioningScaleInpaint;
        private double controlnetConditioningScaleOutpaint;

        /// <summary>
        /// Control guidance starts at 0 for every stage; only the end point is driven by Fidelity.
        /// </summary>
        private readonly double controlGuidanceStartBase = 0.0;
        private double controlGuidanceEndBase;
        private readonly double controlGuidanceStartInpaint = 0.0;
        private double controlGuidanceEndInpaint;
        private readonly double controlGuidanceStartOutpaint = 0.0;
        private double controlGuidanceEndOutpaint;

        private double figuration;
        private double guidanceScaleBase;
        private double guidanceScaleInpaint;
        private double guidanceScaleOutpaint;

        private string pmtStyle = string.Empty;
        private string pmtScene = string.Empty;
        private string pmtNegative = string.Empty;

        // base = txt2img/img2img

        private int[] numInferenceStepsBaseMinMax = { 1, 6 };
        /// <summary>
        /// Like the base pair above, each MinMax array holds the value at slider 0 followed by the
        /// value at slider 1. Step counts are truncated to int after interpolation.
        /// </summary>
        private int[] numInferenceStepsInpaintMinMax = { 15, 45 };
        private int[] numInferenceStepsOutpaintMinMax = { 5, 10 };

        /// <summary>
        /// Strength stays fixed at 1.0 for inpaint and outpaint and is not tied to any slider.
        /// </summary>
        private readonly double strengthInpaint = 1.0;
        private readonly double strengthOutpaint = 1.0;

        /// <summary>
        /// Fidelity drives these conditioning-scale ranges and the guidance-end ranges below.
        /// </summary>
        private double[] controlnetConditioningScaleBaseMinMax = { 0.75, 1.0 };
        private double[] controlnetConditioningScaleInpaintMinMax = { 0.75, 1.0 };
        private double[] controlnetConditioningScaleOutpaintMinMax = { 0.75, 1.0 };

        private double[] controlGuidanceEndBaseMinMax = { 0.25, 1.0 };
        private double[] controlGuidanceEndInpaintMinMax = { 0.25, 1.0 };
        private double[] controlGuidanceEndOutpaintMinMax = { 0.25, 1.0 };

        /// <summary>
        /// Figuration drives these guidance-scale ranges; the inpaint range is the widest and
        /// reaches 20.
        /// </summary>
        private double[] guidanceScaleBaseMinMax = { 9.0, 16.0 };
        private double[] guidanceScaleInpaintMinMax = { 9.0, 20.0 };
        private double[] guidanceScaleOutpaintMinMax = { 9.0, 16.0 };

        private PredictionKickoffSettings()
        {
            ReinitializeValues();
            // The fetch is not awaited, so the constructor returns with the local defaults in
            // place. Server values arrive later through the setters and their change events.
            _ = FetchAndSetDefaultsFromServer();
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Assigns through the properties rather than the fields. Setting Finish, Fidelity and
        /// Figuration to 0.5 this way recomputes every derived stage value, and each property whose
        /// value actually changes raises its event.
        /// </summary>
        public void ReinitializeValues()
        {
            PmtScene = "";
            PmtStyle = "";
            PmtNegative = "";

            Finish = 0.5;
            Fidelity = 0.5;
            Figuration = 0.5;

            Seed = -1;
            NumSeedVariations = 4;

            ViewName = "Perspective";
        }

        /// <summary>
        /// Each key under "settings" is optional, and a missing key leaves the current value as it
        /// is. The failure callback and the catch block both only log, so nothing escapes from the
        /// discarded task.
        /// </summary>
        private async System.Threading.Tasks.Task FetchAndSetDefaultsFromServer()
        {
            try
            {
                await APIServices.FetchDefaultKickoffValues(
                    defaultValuesJsonElement =>
                    {
                        if (defaultValuesJsonElement.TryGetProperty("settings", out var settingsElement))
                        {
                            if (settingsElement.TryGetProperty("pmtStyle", out var promptStyleElement))
                            {
                                PmtStyle = promptStyleElement.GetString();
                            }

                            if (settingsElement.TryGetProperty("pmtScene", out var promptSceneElement))
                            {
                                PmtScene = promptSceneElement.GetString();
                            }

                            if (settingsElement.TryGetProperty("pmtNegative", out var promptNegativeElement))
                            {
                                PmtNegative = promptNegativeElement.GetString();
                            }

                            if (settingsElement.TryGetProperty("finish", out var finishElement))
                            {
                                Finish = finishElement.GetDouble();
                            }

                            if (settingsElement.TryGetProperty("fidelity", out var fidelityElement))
                            {
                                Fidelity = fidelityElement.GetDouble();
                            }

                            if (settingsElement.TryGetProperty("figuration", out var figurationElement))
                            {
                                Figuration = figurationElement.GetDouble();
                            }
                        }
                    },
                    message =>
                    {
                        RhinoApp.WriteLine("Pseudorandom - Could not fetch default values from the server. Perhaps unexpected key/value pairs were encountered?");
                    });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Pseudorandom - An exception occurred while fetching default values from the server. Are we connected to the internet? " + ex.Message);
            }
        }

        #endregion

        #region IHasBasicPrompts

        public string PmtStyle
        {
            get => pmtStyle;
            set
            {
                // Assigning the value already held raises no event; the other settable properties
                // follow the same rule.
                if (pmtStyle != value)
                {
                    pmtStyle = value;
                    PmtStyleChanged?.Invoke(pmtStyle);
                }
            }
        }

        public event Action<string> PmtStyleChanged;

        public string PmtScene
        {
            get => pmtScene;
            set
            {
                if (pmtScene != value)
                {
                    pmtScene = value;
                    PmtSceneChanged?.Invoke(pmtScene);
                }
            }
        }

        public event Action<string> PmtSceneChanged;

        public string PmtNegative
        {
            get => pmtNegative;
            set
            {
                if (pmtNegative != value)
                {
                    pmtNegative = value;
                    PmtNegativeChanged?.Invoke(pmtNegative);
                }
            }
        }

        public event Action<string> PmtNegativeChanged;


        #endregion

        #region "Slider Logic"

        public double Finish
        {
            get => finish;
            set
            {
                // The inequality test uses the raw value before clamping. For example, assigning
                // 1.5 while finish is already 1 still recomputes the step counts and raises
                // FinishChanged with 1.
                if (finish != value)
                {
                    value = Math.Max(0, Math.Min(1, value));

                    finish = value;
                    // At 0.5, base steps are Lerp(1, 6, 0.5) = 3.5, truncated to 3. Inpaint steps
                    // are 15 + 30 * 0.5 = 30, and outpaint steps are 7.5, truncated to 7. At 1
                    // they reach 6, 45 and 10.
                    numInferenceStepsBase = (int)Lerp(numInferenceStepsBaseMinMax[0], numInferenceStepsBaseMinMax[1], value);
                    numInferenceStepsInpaint = (int)Lerp(numInferenceStepsInpaintMinMax[0], numInferenceStepsInpaintMinMax[1], value);
                    numInferenceStepsOutpaint = (int)Lerp(numInferenceStepsOutpaintMinMax[0], numInferenceStepsOutpaintMinMax[1], value);

                    FinishChanged?.Invoke(finish);
                }
            }
        }

        public event Action<double> FinishChanged;

        public double Fidelity
        {
            get => fidelity;
            set
            {
                if (fidelity != value)
                {
                    value = Math.Max(0, Math.Min(1, value));

                    fidelity = value;
                    // At 0.5, each conditioning scale is 0.75 + 0.25 * 0.5 = 0.875, and each
                    // guidance end below is 0.25 + 0.75 * 0.5 = 0.625.
                    controlnetConditioningScaleBase = Lerp(controlnetConditioningScaleBaseMinMax[0], controlnetConditioningScaleBaseMinMax[1], value);
                    controlnetConditioningScaleInpaint = Lerp(controlnetConditioningScaleInpaintMinMax[0], controlnetConditioningScaleInpaintMinMax[1], value);
                    controlnetConditioningScaleOutpaint = Lerp(controlnetConditioningScaleOutpaintMinMax[0], controlnetConditioningScaleOutpaintMinMax[1], value);
                    controlGuidanceEndBase = Lerp(controlGuidanceEndBaseMinMax[0], controlGuidanceEndBaseMinMax[1], value);
                    controlGuidanceEndInpaint = Lerp(controlGuidanceEndInpaintMinMax[0], controlGuidanceEndInpaintMinMax[1], value);
                    controlGuidanceEndOutpaint = Lerp(controlGuidanceEndOutpaintMinMax[0], controlGuidanceEndOutpaintMinMax[1], value);

                    FidelityChanged?.Invoke(fidelity);
                }
            }
        }

        public event Action<double> FidelityChanged;

        public double Figuration
        {
            get => figuration;
            set
            {
                if (figuration != value)
                {
                    value = Math.Max(0, Math.Min(1, value));

                    figuration = value;
                    // At 0.5, the base and outpaint guidance scales are 9 + 7 * 0.5 = 12.5, and
                    // the inpaint scale is 9 + 11 * 0.5 = 14.5.
                    guidanceScaleBase = Lerp(guidanceScaleBaseMinMax[0], guidanceScaleBaseMinMax[1], value);
                    guidanceScaleInpaint = Lerp(guidanceScaleInpaintMinMax[0], guidanceScaleInpaintMinMax[1], value);
                    guidanceScaleOutpaint = Lerp(guidanceScaleOutpaintMinMax[0], guidanceScaleOutpaintMinMax[1], value);

                    FigurationChanged?.Invoke(figuration);
                }
            }
        }

        public event Action<double> FigurationChanged;

        #endregion

        #region Specific to PredictionKickoffForm


        /// <summary>
        /// When true, the built request carries Seed; when false, it carries NumSeedVariations
        /// instead.
        /// </summary>
        public bool SeedSetExplicitly
        {
            get => seedSetExplicitly;
            set
            {
                if (seedSetExplicitly != value)
                {
                    seedSetExplicitly = value;
                    SeedSetExplicitlyChanged?.Invoke(seedSetExplicitly);
                }
            }
        }

        public event Action<bool> SeedSetExplicitlyChanged;

        public int Seed
        {
            get => seed; set
            {
                if (seed != value)
                {
                    seed = value;
                    SeedChanged?.Invoke(seed);
                }
            }
        }

        public event Action<int> SeedChanged;

        public int NumSeedVariations
        {
            get => numSeedVariations; set
            {
                if (numSeedVariations != value)
                {
                    numSeedVariations = value;
                    NumSeedVariationsChanged?.Invoke(numSeedVariations);
                }
            }
        }

        public event Action<int> NumSeedVariationsChanged;

        public string ViewName
        {
            get => viewName; set
            {
                if (viewName != value)
                {
                    viewName = value;
                    ViewNameChanged?.Invoke(viewName);
                }
            }
        }

        public event Action<string> ViewNameChanged;

        /// <summary>
        /// Captures depth and semantic images from the view named by the viewName field and builds
        /// a single-seed or multi-seed request from them and the prompt color mappings. It then
        /// copies the current prompts and derived stage values into that request. The capture size
        /// is returned alongside the request.
        /// </summary>
        public (SemanticPredictionOutgoing predIn, Size size) ToSemanticPredictionOutgoing(RhinoDoc doc)
        {
            var captureResult = CaptureServices.DoCapture(doc, viewName);
            var imgDepth = captureResult.ImgDepth;
            var imgSemantic = captureResult.ImgSemantic;
            var promptDict = captureResult.PromptDict;
            var size = captureResult.Size;

            SemanticPredictionOutgoing ret;
            // Only one of Seed or NumSeedVariations reaches the request, depending on the branch
            // taken.
            if (seedSetExplicitly)
            {
                var seedSpecific = new SemanticPredictionOutgoingSingleseed();
                seedSpecific.SetDefaultValues(imgDepth, imgSemantic, promptDict.ColorMappings);
                seedSpecific.Seed = this.Seed;
                ret = seedSpecific;
            }
            else
            {
                var seedRandom = new SemanticPredictionOutgoingMultiseed();
                seedRandom.SetDefaultValues(imgDepth, imgSemantic, promptDict.ColorMappings);
                seedRandom.NumSeedVariations = this.NumSeedVariations;
                ret = seedRandom;
            }

            // These shared values are read when the method is called, so the request reflects the
            // latest prompts and slider positions.
            ret.PmtStyle = this.PmtStyle;
            ret.PmtScene = this.PmtScene;
            ret.PmtNegative = this.PmtNegative;

            ret.NumInferenceStepsBase = this.NumInferenceStepsBase;
            ret.NumInferenceStepsInpaint = this.NumInferenceStepsInpaint;
            ret.NumInferenceStepsOutpaint = this.NumInferenceStepsOutpaint;

            ret.StrengthInpaint = this.StrengthInpaint;
            ret.StrengthOutpaint = this.StrengthOutpaint;

            ret.ControlnetConditioningScaleBase = this.ControlnetConditioningScaleBase;
            ret.ControlnetConditioningScaleInpaint = this.ControlnetConditioningScaleInpaint;
            ret.ControlnetConditioningScaleOutpaint = this.ControlnetConditioningScaleOutpaint;

            ret.ControlGuidanceStartBase = this.ControlGuidanceStartBase;
            ret.ControlGuidanceEndBase = this.ControlGuidanceEndBase;

            ret.ControlGuidanceStartInpaint = this.ControlGuidanceStartInpaint;
            ret.ControlGuidanceEndInpaint = this.ControlGuidanceEndInpaint;

            ret.ControlGuidanceStartOutpaint = this.ControlGuidanceStartOutpaint;
            ret.ControlGuidanceEndOutpaint = this.ControlGuidanceEndOutpaint;

            ret.GuidanceScaleBase = this.GuidanceScaleBase;
            ret.GuidanceScaleInpaint = this.GuidanceScaleInpaint;
            ret.GuidanceScaleOutpaint = this.GuidanceScaleOutpaint;

            return (ret, size);
        }

        /// <summary>
        /// The setters throw NotSupportedException because these values come only from the sliders
        /// or are fixed; only the getters are usable.
        /// </summary>
        public int NumInferenceStepsBase
        {
            get => numInferenceStepsBase;
            set => throw new NotSupportedException();
        }

        public int NumInferenceStepsInpaint
        {
            get => numInferenceStepsInpaint;
            set => throw new NotSupportedException();
        }

        public int NumInferenceStepsOutpaint
        {
            get => numInferenceStepsOutpaint;
            set => throw new NotSupportedException();
        }

        public double StrengthInpaint
        {
            get => strengthInpaint;
            set => throw new NotSupportedException();
        }

        public double StrengthOutpaint
        {
            get => strengthOutpaint;
            set => throw new NotSupportedException();
        }

        public double ControlnetConditioningScaleBase
        {
            get => controlnetConditioningScaleBase;
            set => throw new NotSupportedException();
        }

        public double ControlnetConditioningScaleInpaint
        {
            get => controlnetConditioningScaleInpaint;
            set => throw new NotSupportedException();
        }

        public double ControlnetConditioningScaleOutpaint
        {
            get => controlnetConditioningScaleOutpaint;
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Every stage's control guidance start is the fixed 0.0 held in a readonly field.
        /// </summary>
        public double ControlGuidanceStartBase
        {
            get => controlGuidanceStartBase;
            set => throw new NotSupportedException();
        }

        public double ControlGuidanceEndBase
        {
            get => controlGuidanceEndBase;
            set => throw new NotSupportedException();
        }

        public double ControlGuidanceStartInpaint
        {
            get => controlGuidanceStartInpaint;
            set => throw new NotSupportedException();
        }

        public double ControlGuidanceEndInpaint
        {
            get => controlGuidanceEndInpaint;
            set => throw new NotSupportedException();
        }

        public double ControlGuidanceStartOutpaint
        {
            get => controlGuidanceStartOutpaint;
            set => throw new NotSupportedException();
        }

        public double ControlGuidanceEndOutpaint
        {
            get => controlGuidanceEndOutpaint;
            set => throw new NotSupportedException();
        }

        public double GuidanceScaleBase
        {
            get => guidanceScaleBase;
            set => throw new NotSupportedException();
        }

        public double GuidanceScaleInpaint
        {
            get => guidanceScaleInpaint;
            set => throw new NotSupportedException();
        }

        public double GuidanceScaleOutpaint
        {
            get => guidanceScaleOutpaint;
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Plain linear interpolation with no clamping of its own. The callers clamp t to [0, 1]
        /// first, so results stay within each MinMax pair.
        /// </summary>
        private double Lerp(double min, double max, double t)
        {
            return min + (max - min) * t;
        }

        #endregion
    }
}
