/*
 * Starts a semantic render by turning the PredictionKickoffSettings singleton's settings for the
 * active document into an outgoing semantic prediction plus a scaled image size, then handing both
 * to RenderRequestServices. The constructor stores the instance Rhino creates in the static
 * Instance property.
 */
using Rhino;
using Rhino.UI;
using Rhino.Render;
using Rhino.Commands;
using PseudorandomForRhino.RenderRequests;
using PseudorandomForRhino.SingletonServices;

namespace PseudorandomForRhino.Commands
{
    public class PseudorandomRender : Command
    {
        public PseudorandomRender()
        {
            Instance = this;
        }

        public static PseudorandomRender Instance { get; private set; }

        public override string EnglishName => "PseudorandomRender";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
          
            var (sempri, imgSemanticScaledSize) = PredictionKickoffSettings.Instance.ToSemanticPredictionOutgoing(RhinoDoc.ActiveDoc);
            RenderRequestServices.HandleRenderRequest(sempri, imgSemanticScaledSize);
            RhinoApp.WriteLine("Initiating a Pseudorandom Semantic Render.");
            return Result.Success;
        }
    }

}
