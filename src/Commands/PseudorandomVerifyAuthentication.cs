/*
 * Asks UserServices whether the current user is authenticated and prints either the user's id and
 * name or the returned error message. The check runs on a thread-pool task that is not awaited, so
 * the command returns success before the answer is printed.
 */
using Rhino;
using Rhino.Commands;
using PseudorandomForRhino;
using PseudorandomForRhino.PseudorandomAPI;
using System;
using PseudorandomForRhino.SingletonServices;
using System.Threading.Tasks;

namespace PseudorandomForRhino.Commands
{
    public class PseudorandomVerifyAuthentication : Command
    {

        public PseudorandomVerifyAuthentication()
        {
        }

        public override string EnglishName => "PseudorandomVerifyAuthentication";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            // Run the async code in a Task.
            Task.Run(async () =>
            {
                // The awaited call yields a tuple; its error message is used only on the false
                // branch below.
                var (isAuthenticated, errorMessage) = await UserServices.Instance.VerifyCurrentUserIsAuthenticated();

                if (isAuthenticated)
                {

                    RhinoApp.WriteLine("User is authenticated");
                    RhinoApp.WriteLine("User ID: " + UserServices.Instance.UserProfile.UserId);
                    RhinoApp.WriteLine("Name: " + UserServices.Instance.UserProfile.Name);
                }
                else
                {
                    RhinoApp.WriteLine("User is not authenticated: " + errorMessage);
                }
            });

            // The result does not reflect the authentication outcome, which appears only as
            // console output.
            return Result.Success;

        }
    }
}
