/*
 * Prints the stored personal access token, the logged-in flag, and the user id and name held by
 * the UserServices singleton.
 */
using Rhino;
using Rhino.Commands;
using PseudorandomForRhino;
using PseudorandomForRhino.PseudorandomAPI;
using PseudorandomForRhino.SingletonServices;

namespace PseudorandomForRhino.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public class PseudorandomUserInfo : Command
    {

        public PseudorandomUserInfo()
        {
        }

        public override string EnglishName => "PseudorandomUserInfo";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("PersonalAccessToken: " + UserServices.Instance.PersonalAccessToken);
            RhinoApp.WriteLine($"UserIsLoggedIn: {UserServices.Instance.UserIsLoggedIn}");
            // UserProfile is dereferenced directly, so it must be non-null when this command runs,
            // even for a user who is not logged in.
            RhinoApp.WriteLine("UserId: " + UserServices.Instance.UserProfile.UserId);
            RhinoApp.WriteLine("Name: " + UserServices.Instance.UserProfile.Name);
            return Result.Success;

        }
    }
}
