/*
 * Prompts for a personal access token on the command line and stores it in the shared UserServices
 * instance. A cancelled or non-string prompt ends the command with the getter's own result, and an
 * empty entry fails with a message.
 */
using Rhino;
using Rhino.Commands;
using PseudorandomForRhino;
using PseudorandomForRhino.PseudorandomAPI;
using System;
using Rhino.Input;
using Rhino.Input.Custom;
using PseudorandomForRhino.SingletonServices;

namespace PseudorandomForRhino.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public class PseudorandomLogin : Command
    {

        public PseudorandomLogin()
        {
        }

        public override string EnglishName => "PseudorandomLogin";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetString tokenGetter = new GetString();
            tokenGetter.SetCommandPrompt("Please enter your personal access token");
            // CommandResult turns the getter's outcome into a matching Result, so pressing Escape
            // is not reported as a plain failure.
            if (tokenGetter.Get() != GetResult.String)
                return tokenGetter.CommandResult();

            string token = tokenGetter.StringResult();

            // Only null or zero-length input is rejected; a token made only of spaces passes
            // through.
            if (string.IsNullOrEmpty(token))
            {
                RhinoApp.WriteLine("Token is empty, please enter a valid token.");
                return Result.Failure;
            }

            var userServiceInstance = UserServices.Instance;
            userServiceInstance.SetPersonalAccessToken(token);

            return Result.Success;
        }
    }
}
