// Stand-in for the Rhino application, the host's part and no more: it opens a scene file as the
// active document, loads a plug-in the way Rhino does (constructs its PlugIn, calls OnLoad, creates
// each Command) and runs the commands typed on standard input, one a line. "Open <scene>" opens
// another document; "Exit" or the end of input ends it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.PlugIns;

namespace RhinoHost
{
    public class Host
    {
        private readonly Dictionary<string, Command> commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public Host(TextReader input, TextWriter output)
        {
            RhinoApp.In = input;
            RhinoApp.Out = TextWriter.Synchronized(output);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: RhinoHost.exe <plug-in.rhp> <scene file>");
                return 2;
            }
            var host = new Host(Console.In, Console.Out);
            host.Open(args[1]);
            if (!host.Load(Assembly.LoadFrom(args[0])))
                return 1;
            RhinoApp.WriteLine("Type a command and Enter; Exit ends.");
            host.RunAll();
            return 0;
        }

        /// <summary>
        /// Reads a scene: "view name width height" and "object x y width height depth r,g,b selected
        /// [user string key=value]" lines, rectangles in view pixels, depth from 0 (near) to 1 (far).
        /// </summary>
        public void Open(string scenePath)
        {
            var doc = new RhinoDoc();
            foreach (string raw in File.ReadAllLines(scenePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] f = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
                if (f[0] == "view")
                {
                    doc.Views.Add(new RhinoView(doc, f[1], new Size(int.Parse(f[2]), int.Parse(f[3]))));
                    continue;
                }
                var obj = new RhinoObject(new Rectangle(int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3]), int.Parse(f[4])),
                    double.Parse(f[5], CultureInfo.InvariantCulture));
                int[] rgb = f[6].Split(',').Select(int.Parse).ToArray();
                obj.Attributes.ObjectColor = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
                if (f.Length > 8)
                {
                    int eq = f[8].IndexOf('=');
                    obj.Attributes.SetUserString(f[8].Substring(0, eq), f[8].Substring(eq + 1));
                }
                doc.Objects.Add(obj);
                obj.Select(f[7] == "1");
            }
            RhinoDoc.SetActiveDoc(doc);
        }

        public bool Load(Assembly plugInAssembly)
        {
            Type[] types;
            try
            {
                types = plugInAssembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types built on libraries this machine lacks (the WPF views) are passed over.
                types = e.Types.Where(t => t != null).ToArray();
            }
            types = types.Where(t => !t.IsAbstract).ToArray();

            var plugIn = (PlugIn)Activator.CreateInstance(types.Single(t => DerivesFrom(t, typeof(PlugIn))));
            foreach (var type in types.Where(t => DerivesFrom(t, typeof(Command))))
            {
                var command = (Command)Activator.CreateInstance(type);
                commands[command.EnglishName] = command;
            }

            string errorMessage = "";
            if (plugIn.Load(ref errorMessage) != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"Unable to load {plugInAssembly.GetName().Name}: {errorMessage}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks the base types, so that no other type of the plug-in is loaded in full.
        /// </summary>
        private static bool DerivesFrom(Type type, Type baseType)
        {
            for (var t = type.BaseType; t != null; t = t.BaseType)
                if (t == baseType)
                    return true;
            return false;
        }

        /// <summary>Runs one typed line; a command's own prompts read the lines after it.</summary>
        public Result Run(string commandLine)
        {
            string name = commandLine.Trim();
            if (name.StartsWith("Open ", StringComparison.OrdinalIgnoreCase))
            {
                Open(name.Substring(5).Trim());
                return Result.Success;
            }
            if (!commands.TryGetValue(name, out var command))
            {
                RhinoApp.WriteLine($"Unknown command: {name}");
                return Result.Nothing;
            }
            try
            {
                return command.Run(RhinoDoc.ActiveDoc, RunMode.Interactive);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"{name} failed: {e.Message}");
                return Result.Failure;
            }
        }

        public void RunAll()
        {
            while (true)
            {
                RhinoApp.Out.Write("Command: ");
                string line = RhinoApp.ReadLine();
                if (line == null || line.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase))
                    return;
                if (line.Trim().Length > 0)
                    Run(line);
            }
        }
    }
}
