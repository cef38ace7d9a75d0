/*
 * Prints the entries that the plugin stores in the active document's render-settings user
 * dictionary. The entry is looked up under a key built from the executing assembly's name and
 * version, so data written under another version's key is not found. One of three outcomes is
 * printed: each key/value pair of the nested dictionary, a note that it is empty, or a note that
 * the key is missing.
 */
using System.Reflection;
using Rhino;
using Rhino.Commands;
using PseudorandomForRhino;
using PseudorandomForRhino.PseudorandomAPI;
using System;
using PseudorandomForRhino.SingletonServices;
using Rhino.Display;
using Rhino.Input;
using System.Diagnostics.Eventing.Reader;
using System.Security.Policy;
using Rhino.UI;
using Rhino.Render;
using System.Collections.Generic;
using Rhino.Collections;

namespace PseudorandomForRhino.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public class PseudorandomPrintDocumentUserDict : Command
    {

        public PseudorandomPrintDocumentUserDict()
        {
        }

        public override string EnglishName => "PseudorandomPrintDocumentUserDict";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Print the contents of the Userdata Dictionary
            PrintUserDictionaryContents(doc);

            return Result.Success;
        }

        private void PrintUserDictionaryContents(RhinoDoc doc)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string assemblyName = assembly.GetName().Name;
            string version = assembly.GetName().Version.ToString();
            string userdataKey = $"{assemblyName}_{version}";

            ArchivableDictionary userDictionary = doc.RenderSettings.UserDictionary;
            if (userDictionary.ContainsKey(userdataKey))
            {
                ArchivableDictionary predictionJobsDictionary = userDictionary.GetDictionary(userdataKey);
                // A null nested dictionary and one with a zero count both lead to the "empty"
                // message.
                if (predictionJobsDictionary != null && predictionJobsDictionary.Count > 0)
                {

                    foreach (KeyValuePair<string, object> kvp in predictionJobsDictionary)
                    {

                        // Each value is printed with its own ToString, so values are not expanded
                        // further.
                        RhinoApp.WriteLine($"{kvp.Key}: {kvp.Value}");
                    }
                }
                else
                {
                    RhinoApp.WriteLine("The dictionary exists, but it is empty.");
                }
            }
            else
            {
                RhinoApp.WriteLine("NO DICT");
            }
        }
    }
}
