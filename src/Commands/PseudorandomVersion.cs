/*
 * Prints four identity values of the executing assembly: informational version, file version,
 * assembly version and simple name. The first two come from optional attributes read with ?., so a
 * missing attribute prints an empty value instead of throwing.
 */
using System.Reflection;
using Rhino;
using Rhino.Commands;
using PseudorandomForRhino;
using PseudorandomForRhino.PseudorandomAPI;
using System;

namespace PseudorandomForRhino.Commands
{
    public class PseudorandomVersion : Command
    {

        public PseudorandomVersion()
        {
        }

        public override string EnglishName => "PseudorandomVersion";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var informationalVersion = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            var fileVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            // The assembly version is the four-part binding version and can differ from the other
            // two values, e.g. informational 1.2.0-beta beside assembly version 1.2.0.0.
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            var assemblyName = Assembly.GetExecutingAssembly().GetName().Name.ToString();

            RhinoApp.WriteLine($"InformationalVersion: {informationalVersion}");
            RhinoApp.WriteLine($"FileVersion: {fileVersion}");
            RhinoApp.WriteLine($"AssemblyVersion: {assemblyVersion}");
            RhinoApp.WriteLine($"AssemblyName: {assemblyName}");
            return Result.Success;
        }
    }
}
