/*
 * Keeps the prompt settings of PredictionKickoffSettings saved per Rhino document. Each settings
 * change event writes its value under a fixed key into an ArchivableDictionary, which sits in the
 * active document's RenderSettings.UserDictionary under a key built from the assembly name and
 * version. When the active document changes, the settings are reset and then reloaded from that
 * document's dictionary, with saving switched off so the reload is not written back. OriginId
 * tracks the active document's runtime serial number.
 */
using Rhino.Collections;
using Rhino;
using System;
using System.Reflection;

namespace PseudorandomForRhino.SingletonServices
{
    public class DocumentServices
    {
        /// <summary>
        /// Lazy builds the single instance on the first read of Instance, so the constructor's
        /// subscriptions exist only from then on.
        /// </summary>
        private static readonly Lazy<DocumentServices> lazy = new Lazy<DocumentServices>(() => new DocumentServices());
        public static DocumentServices Instance => lazy.Value;

        public string OriginId { get; private set; }
        public string OriginPluginVersion { get; private set; }
        public event Action OriginIdChanged;

        /// <summary>
        /// False only while OnDocumentChanged resets and reloads settings; every change handler
        /// checks it before storing.
        /// </summary>
        private bool doListenForPredictionKickoffUpdates = true;

        private string userDictionaryKey;

        /// <summary>
        /// Reads RhinoDoc.ActiveDoc, so an active document must exist when Instance is first read.
        /// </summary>
        private DocumentServices()
        {
            // OriginIdChanged has no subscribers yet at this point, since no caller can hold the
            // instance before the constructor returns.
            UpdateOriginId();
            SetOriginPluginVersion();

            RhinoDoc.ActiveDocumentChanged += OnDocumentChanged;

            PredictionKickoffSettings.Instance.PmtStyleChanged += OnPmtStyleChanged;
            PredictionKickoffSettings.Instance.PmtSceneChanged += OnPmtSceneChanged;
            PredictionKickoffSettings.Instance.PmtNegativeChanged += OnPmtNegativeChanged;
            PredictionKickoffSettings.Instance.FinishChanged += OnFinishChanged;
            PredictionKickoffSettings.Instance.FidelityChanged += OnFidelityChanged;
            PredictionKickoffSettings.Instance.FigurationChanged += OnFigurationChanged;
            PredictionKickoffSettings.Instance.SeedSetExplicitlyChanged += OnSeedSetExplicitlyChanged;
            PredictionKickoffSettings.Instance.SeedChanged += OnSeedChanged;
            PredictionKickoffSettings.Instance.NumSeedVariationsChanged += OnNumSeedVariationsChanged;
            PredictionKickoffSettings.Instance.ViewNameChanged += OnViewNameChanged;

            var assembly = Assembly.GetExecutingAssembly();
            var assemblyName = assembly.GetName().Name;
            var assemblyVersion = assembly.GetName().Version.ToString();
            // The key is the assembly name, an underscore and the four-part assembly version, so
            // settings saved under one assembly version are not found under another.
            this.userDictionaryKey = $"{assemblyName}_{assemblyVersion}";
        }

        private void UpdateOriginId()
        {
            OriginId = RhinoDoc.ActiveDoc.RuntimeSerialNumber.ToString();
            OriginIdChanged?.Invoke();
        }

        private void SetOriginPluginVersion()
        {
            // Null when the assembly carries no informational version attribute.
            OriginPluginVersion = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        }

        private void OnDocumentChanged(object sender, DocumentEventArgs e)
        {
            UpdateOriginId();

            // With the flag on, each value set by ReinitializeValues and by the reload that raises
            // its change event would be written straight back, so defaults could overwrite stored
            // values before they are read. Resetting first means keys missing from the new
            // document's dictionary keep their default values.
            doListenForPredictionKickoffUpdates = false;
            PredictionKickoffSettings.Instance.ReinitializeValues();
            ApplySettingsFromDictionary();
            doListenForPredictionKickoffUpdates = true;
        }

        /// <summary>
        /// Every handler below follows this pattern; its key string must match the one read back in
        /// ApplySettingsFromDictionary, or the value is saved but never restored.
        /// </summary>
        private void OnPmtStyleChanged(string newValue)
        {
            if (doListenForPredictionKickoffUpdates){
                StoreValue("PmtStyle", newValue);
            }
        }

        private void OnPmtSceneChanged(string newValue)
        {
            if (doListenForPredictionKickoffUpdates) {
                StoreValue("PmtScene", newValue);
            }
        }

        private void OnPmtNegativeChanged(string newValue)
        {
            if (doListenForPredictionKickoffUpdates) {
                StoreValue("PmtNegative", newValue);
            }
        }

        private void OnFinishChanged(double newValue)
        {
            if (doListenForPredictionKickoffUpdates) {
                StoreValue("Finish", newValue);
            }
        }

        private void OnFidelityChanged(double newValue)
        {
            if (doListenForPredictionKickoffUpdates) { 
                StoreValue("Fidelity", newValue);
            }
        }

        private void OnFigurationChanged(double newValue)
        {
            if (doListenForPredictionKickoffUpdates) { 
                StoreValue("Figuration", newValue);
            }
        }

        private void OnSeedSetExplicitlyChanged(bool newValue)
        {
            if (doListenForPredictionKickoffUpdates) { 
                StoreValue("SeedSetExplicitly", newValue);
            } 
        }

        private void OnSeedChanged(int newValue)
        {
            if (doListenForPredictionKickoffUpdates) {
                StoreValue("Seed", newValue);
            }
        }

        private void OnNumSeedVariationsChanged(int newValue)
        {
            if (doListenForPredictionKickoffUpdates) {
                StoreValue("NumSeedVariations", newValue);
            }
        }

        private void OnViewNameChanged(string newValue)
        {
            if (doListenForPredictionKickoffUpdates) {
                StoreValue("ViewName", newValue);
            }
        }

        /// <summary>
        /// Writes one value into the active document's plug-in dictionary, creating and attaching
        /// the dictionary if the document has none, then sets the dictionary under the plug-in key
        /// again.
        /// </summary>
        private void StoreValue(string key, object value)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            ArchivableDictionary dictionary = GetOrCreateDictionary(doc);

            // The four cases match the handlers' types: strings for the prompts and view name,
            // doubles for Finish, Fidelity and Figuration, a bool for SeedSetExplicitly and ints
            // for Seed and NumSeedVariations; any other type throws.
            if (value is string)
            {
                dictionary.Set(key, (string)value);
            }
            else if (value is double)
            {
                dictionary.Set(key, (double)value);
            }
            else if (value is bool)
            {
                dictionary.Set(key, (bool)value);
            }
            else if (value is int)
            {
                dictionary.Set(key, (int)value);
            }
            else
            {
                throw new InvalidOperationException("Unsupported value type");
            }

            doc.RenderSettings.UserDictionary.Set(userDictionaryKey, dictionary);
        }

        /// <summary>
        /// Each key is applied only if present and of the expected type; a missing key, or one
        /// holding another type such as an int stored under Finish, leaves the value set by
        /// ReinitializeValues.
        /// </summary>
        private void ApplySettingsFromDictionary()
        {
            ArchivableDictionary dictionary = GetOrCreateDictionary(RhinoDoc.ActiveDoc);

            if (dictionary != null)
            {
                if (dictionary.TryGetValue("PmtStyle", out var pmtStyle))
                {
                    if (pmtStyle is string)
                    {
                        PredictionKickoffSettings.Instance.PmtStyle = (string)pmtStyle;
                    }
                }
                if (dictionary.TryGetValue("PmtScene", out var pmtScene))
                {
                    if (pmtScene is string)
                    {
                        PredictionKickoffSettings.Instance.PmtScene = (string)pmtScene;
                    }
                }
                if (dictionary.TryGetValue("PmtNegative", out var pmtNegative))
                {
                    if (pmtNegative is string)
                    {
                        PredictionKickoffSettings.Instance.PmtNegative = (string)pmtNegative;
                    }
                }
                if (dictionary.TryGetValue("Finish", out var finish) && finish is double finishVal)
                {
                    PredictionKickoffSettings.Instance.Finish = finishVal;
                }
                if (dictionary.TryGetValue("Fidelity", out var fidelity) && fidelity is double fidelityVal)
                {
                    PredictionKickoffSettings.Instance.Fidelity = fidelityVal;
                }
                if (dictionary.TryGetValue("Figuration", out var figuration) && figuration is double figurationVal)
                {
                    PredictionKickoffSettings.Instance.Figuration = figurationVal; 
                }
                if (dictionary.TryGetValue("SeedSetExplicitly", out var seedSetExplicitly) && seedSetExplicitly is bool seedSetExplicitlyVal)
                {
                    PredictionKickoffSettings.Instance.SeedSetExplicitly = seedSetExplicitlyVal;
                }
                if (dictionary.TryGetValue("Seed", out var seed) && seed is int seedVal)
                {
                    PredictionKickoffSettings.Instance.Seed = seedVal;
                }
                if (dictionary.TryGetValue("NumSeedVariations", out var numSeedVariations) && numSeedVariations is int numSeedVariationsVal)
                {
                    PredictionKickoffSettings.Instance.NumSeedVariations = numSeedVariationsVal;
                }
                if (dictionary.TryGetValue("ViewName", out var viewName))
                {
                    if (viewName is string)
                    {
                        PredictionKickoffSettings.Instance.ViewName = (string)viewName;
                    }
                }
            }
        }

        /// <summary>
        /// On a document without the plug-in key, an empty dictionary is created and attached, so
        /// merely reading settings adds an empty entry to that document.
        /// </summary>
        private ArchivableDictionary GetOrCreateDictionary(RhinoDoc doc)
        {
            if (doc.RenderSettings.UserDictionary.ContainsKey(this.userDictionaryKey))
            {
                return doc.RenderSettings.UserDictionary.GetDictionary(this.userDictionaryKey);
            }
            else
            {
                var dictionary = new ArchivableDictionary();
                doc.RenderSettings.UserDictionary.Set(this.userDictionaryKey, dictionary);
                return dictionary;
            }
        }

        /// <summary>
        /// Has no body; calling it requires reading Instance, which builds the singleton and makes
        /// its subscriptions.
        /// </summary>
        public void Initialize()
        {
            // Do nothing
        }
    }
}
