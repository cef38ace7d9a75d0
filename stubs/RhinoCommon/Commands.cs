// Stand-in for Rhino's API (RhinoCommon): commands, plug-ins and typed input.
using System;
using Rhino.Commands;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    [Flags]
    public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styleFlags) { Styles = styleFlags; }
        public Style Styles { get; }
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>How the host starts a typed command.</summary>
        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 0, ErrorShowDialog = 1, ErrorNoDialog = 2 }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>How the host loads the plug-in.</summary>
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, String = 14 }
}

namespace Rhino.Input.Custom
{
    using Rhino.Input;

    /// <summary>Reads the next typed line; the end of input cancels.</summary>
    public class GetString
    {
        private string prompt = "";
        private string result;
        private GetResult getResult = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) { this.prompt = prompt; }

        /// <summary>
        /// Prints the prompt and reads one line from RhinoApp.In, whereas Rhino's getter waits at
        /// its command line and takes Escape as a cancel; here only the end of input gives Cancel.
        /// </summary>
        public GetResult Get()
        {
            RhinoApp.Out.Write(prompt + ": ");
            result = RhinoApp.ReadLine();
            getResult = result == null ? GetResult.Cancel : GetResult.String;
            return getResult;
        }

        public string StringResult() => result;

        public Result CommandResult() =>
            getResult == GetResult.Cancel ? Result.Cancel : getResult == GetResult.String ? Result.Success : Result.Nothing;
    }
}
