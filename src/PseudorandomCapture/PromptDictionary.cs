using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Rhino;
using PseudorandomForRhino.PseudorandomAPI;

namespace PseudorandomForRhino.PseudorandomCapture
{
    /// <summary>
    /// Prompt Dict for capture. 
    /// key,value is Color,( prompt, List[guid] )
    /// </summary>
    public class PromptDictionary
    {
        // ResolutionController consumes this to build the Dict lazily, therefore it must remain public static
        public static string promptKey = "Pseudorandom Prompt";

        /// <summary>
        /// Keyed by colour, so each colour holds exactly one prompt. Add with an existing colour
        /// replaces its entry.
        /// </summary>
        private Dictionary<Color, Tuple<String, List<Guid>>> _dictionary = new Dictionary<Color, Tuple<String, List<Guid>>>();

        public PromptDictionary() { }

        public void Add(Color color, String prompt, List<Guid> guids)
        {
            this._dictionary[color] = new Tuple<String, List<Guid>>(prompt, guids);
        }

        public bool Remove(Color color)
        {
            return _dictionary.Remove(color);
        }

        /// <summary>
        /// Objects sharing an identical prompt string are grouped, and the comparison is
        /// case-sensitive. Objects without the user string are left out.
        /// </summary>
        public static PromptDictionary ExtractFromRhinoDoc(string promptKey, RhinoDoc doc)
        {
            PromptDictionary dictionary = new PromptDictionary();

            Dictionary<string, List<Guid>> promptGuidDict = new Dictionary<string, List<Guid>>();
            foreach (var rhinoObj in doc.Objects)
            {
                var prompt = rhinoObj.Attributes.GetUserStrings().Get(promptKey);
                if (prompt != null)
                {
                    if (promptGuidDict.ContainsKey(prompt))
                    {
                        promptGuidDict[prompt].Add(rhinoObj.Id);
                    }
                    else
                    {
                        promptGuidDict[prompt] = new List<Guid> { rhinoObj.Id };
                    }
                }
            }

            // Generate distinct colors for each unique prompt and populate the dictionary
            var distinctColors = UtilsColor.GenerateDistinctColors(promptGuidDict.Count);
            var colorIndex = 0;
            foreach (var kvp in promptGuidDict)
            {
                // Assumes GenerateDistinctColors returns at least promptGuidDict.Count unique
                // colours. A repeated colour would silently drop a prompt group.
                dictionary._dictionary[distinctColors[colorIndex++]] = new Tuple<String, List<Guid>>(kvp.Key, kvp.Value);
            }

            return dictionary;
        }

        /// <summary>
        /// List of color-prompt tuples for pruposes such as serialisation, avoids the need to run multiple methods.
        /// </summary>
        public List<ColorMapping> ColorMappings
        {
            get
            {
                var cm = new List<ColorMapping>();

                foreach (var pair in this._dictionary)
                {
                    // Colour is sent as R,G,B only and alpha is dropped, e.g. (255,10,20,30)
                    // becomes [10,20,30].
                    var colorMapping = new ColorMapping
                    {
                        color = new int[] { pair.Key.R, pair.Key.G, pair.Key.B },
                        prompt = pair.Value.Item1
                    };
                    cm.Add(colorMapping);
                }
                return cm;
            }
        }

        /// <summary>
        /// returns a copy of the dictionary
        /// </summary>
        public Dictionary<Color, Tuple<String, List<Guid>>> ColorPromptObjectDict
        {
            get
            {
                // A shallow copy. The tuples and guid lists are shared with this instance.
                return new Dictionary<Color, Tuple<String, List<Guid>>>(this._dictionary);
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var pair in _dictionary)
            {
                Color color = pair.Key;
                String prompt = pair.Value.Item1;
                // The doubled braces produce literal braces, e.g. "{10,20,30} ".
                string colorString = $"{{{color.R},{color.G},{color.B}}} ";
                sb.Append(colorString);
                sb.Append(prompt);
                sb.Append(" |");
            }
            // Remove the last "|" if at least one entry was appended
            if (sb.Length > 0)
            {
                // Removes only the trailing "|", so the output ends in a space, e.g. "{1,2,3} a
                // |{4,5,6} b".
                sb.Length -= 1;
            }
            return sb.ToString();
        }

    }
}
