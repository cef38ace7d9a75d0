/*
 * Logs the user out by asking the shared UserServices instance to clear its current user, passing
 * true to ClearCurrentUser, and always reports success.
 */
using Rhino;
using Rhino.Commands;
using PseudorandomForRhino;
using PseudorandomForRhino.PseudorandomAPI;
using Rhino.Input.Custom;
using PseudorandomForRhino.SingletonServices;

namespace PseudorandomForRhino.Commands
{
    public class PseudorandomLogout : Command
    {

        public PseudorandomLogout()
        {
        }

        public override string EnglishName => "PseudorandomLogout";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var userServiceInstance = UserServices.Instance;
            userServiceInstance.ClearCurrentUser(true);
            return Result.Success;
        }

    }
}
