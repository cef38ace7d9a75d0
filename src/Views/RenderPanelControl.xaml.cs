/*
 * Drives the render panel's WPF view, bound to the shared PredictionKickoffSettings instance. It
 * mirrors that instance's change events into the prompt boxes, sliders, seed controls and count
 * combo box. It also tracks the Rhino selection so the object prompt tab can edit a per-object
 * prompt stored as a user string. Event hookups are made in the Loaded handler and removed in the
 * Unloaded handler, so the singletons and Rhino's static events let go of this control once it is
 * unloaded. The selection handler fills selectedObjectIds, which the prompt commit later walks.
 * The render button checks the three document prompts, builds a request from the settings and the
 * active document, and passes it to RenderRequestServices.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Input;

using Rhino.DocObjects;

using PseudorandomForRhino.SingletonServices;
using PseudorandomForRhino.Views.Panels;
using PseudorandomForRhino.RenderRequests;

namespace PseudorandomForRhino.Views
{
    /// <summary>
    /// Interaction logic for RenderPanelControl.xaml
    /// </summary>
    public partial class RenderPanelControl : UserControl
    {
        /// <summary>
        /// Ids of the objects found selected at the last selection event. The list is replaced on
        /// each selection change, emptied on deselect-all, and read by the prompt commit.
        /// </summary>
        public List<Guid> selectedObjectIds;

        // Tab indices
        private readonly int ObjectPromptTabIndex = 2; // Tab index for the ObjectPromptTab
        /// <summary>
        /// Left at its default of 0, so moving off the object prompt tab lands on the first tab.
        /// </summary>
        private readonly int DefaultTabIndex;

        public RenderPanelControl()
        {
            InitializeComponent();

            // XAML bindings resolve against the singleton settings, so this control edits the same
            // values the rest of the plugin reads.
            this.DataContext = PredictionKickoffSettings.Instance;
        }

        /// <summary>
        /// Runs each time the control is shown, since the Unloaded handler removes what this adds.
        /// </summary>
        private void RenderPanelControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Each handler below pushes the new value from the settings into its matching control.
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

            UserServices.Instance.UserStateChanged += OnUserChanged;

            // Select and deselect share one handler because it recomputes the selection from the
            // document rather than from the event arguments.
            Rhino.RhinoDoc.SelectObjects += OnSelectObjects;
            Rhino.RhinoDoc.DeselectObjects += OnSelectObjects;
            Rhino.RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;

            // Replays the current count and login state, since changes made while the control was
            // unsubscribed were never delivered here.
            OnNumSeedVariationsChanged(PredictionKickoffSettings.Instance.NumSeedVariations);
            OnUserChanged();
        }

        // On PmtX changed set text from argument
        private void OnPmtStyleChanged(string value)
        {
            StylePromptTextBox.Text = value;
        }

        private void OnPmtSceneChanged(string value)
        {
            ScenePromptTextBox.Text = value;
        }

        private void OnPmtNegativeChanged(string value)
        {
            NegativePromptTextBox.Text = value;
        }

        private void OnFinishChanged(double value)
        {
            FinishSlider.Value = value;
        }

        private void OnFidelityChanged(double value)
        {
            FidelitySlider.Value = value;
        }

        private void OnFigurationChanged(double value)
        {
            FigurationSlider.Value = value;
        }

        private void OnViewNameChanged(string value)
        {
            ViewNameTextBox.Text = value;
        }

        private void OnSelectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            // Reads the whole current selection, with lights and grips excluded, so a partial
            // deselect still leaves the remaining objects listed.
            RhinoObject[] selectedObjects = Rhino.RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false).ToArray();
            bool anySelected = selectedObjects.Length != 0;

            // A fresh list for each event, so ids from an earlier selection never linger.
            selectedObjectIds = new List<Guid>();

            if (anySelected)
            {
                // Any non-empty selection brings the object prompt tab forward, even if the user
                // was on another tab.
                RenderPanelTabControl.SelectedIndex = ObjectPromptTabIndex;

                // Store the GUIDs of the selected objects
                foreach (var obj in selectedObjects)
                {
                    selectedObjectIds.Add(obj.Id);
                }

                // Initialize loop variables
                bool isMulti = selectedObjectIds.Count > 1;
                // The scan reduces the selection's prompts to one value. It is the shared prompt
                // if every non-empty prompt matches, null if two differ, and "" if none is set.
                // Example: prompts "a", "", "a" give "a", while "a", "b" give null.
                string firstMatchingPrompt = null;
                bool isFirstNonEmptyPrompt = true;
                bool allPromptsEmpty = true;

                // Loop through the selected objects and handle UserStrings
                foreach (var obj in selectedObjects)
                {
                    // Missing or empty prompts are skipped, so an object without a prompt never
                    // counts as a mismatch.
                    string prompt = obj.Attributes.GetUserString(PseudorandomCapture.PromptDictionary.promptKey);

                    if (!string.IsNullOrEmpty(prompt))
                    {
                        allPromptsEmpty = false;

                        if (isFirstNonEmptyPrompt)
                        {
                            firstMatchingPrompt = prompt; // Initialize with the first non-empty prompt
                            isFirstNonEmptyPrompt = false; // No longer the first non-empty prompt
                        }
                        else if (firstMatchingPrompt != prompt)
                        {
                            firstMatchingPrompt = null; // Mixed prompt values
                            // Once two prompts differ the result is settled, so the scan stops
                            // early.
                            break;
                        }
                    }
                }

                // Handle the case where all prompt values are empty
                if (allPromptsEmpty)
                {
                    // Turns the all-empty case into "" so a multi-selection with no prompts
                    // reaches the matching branch below instead of the null (mixed) branch.
                    firstMatchingPrompt = "";
                }


                // Update UI text based on the results
                if (!isMulti)
                {
                    // A single object cannot mismatch, so its prompt, or "", is shown directly.
                    SelectionTextBlock.Text = $"1 object is selected.";
                    ObjectPromptTextBox.Text = firstMatchingPrompt;
                }
                else if (firstMatchingPrompt == null)
                {
                    SelectionTextBlock.Text = $"{selectedObjectIds.Count} objects are selected. The selcation includes non-matching prompts. Changes will overwrite local prompt definitions.";
                    // With mixed prompts the box starts empty, and a commit writes its text to
                    // every selected object.
                    ObjectPromptTextBox.Text = "";
                }
                else
                {
                    SelectionTextBlock.Text = $"{selectedObjectIds.Count} objects are selected. Changes will apply to all selected.";
                    ObjectPromptTextBox.Text = firstMatchingPrompt;
                }

                ObjectPromptTab.IsEnabled = true;
            }
            else
            {
                // Leaves the object prompt tab only if it is the current one; any other open tab
                // stays as it is.
                if (RenderPanelTabControl != null)
                {
                    if (RenderPanelTabControl.SelectedIndex == ObjectPromptTabIndex)
                    {
                        // Set the index to the default tab
                        RenderPanelTabControl.SelectedIndex = DefaultTabIndex;
                    }
                }
                ObjectPromptTab.IsEnabled = false;
                SelectionTextBlock.Text = "...";
                selectedObjectIds.Clear();  // Clear the list if no objects are selected
            }
        }





        /// <summary>
        /// Resets the tab, the tab's enabled state, the selection text and the id list the same way
        /// the empty-selection branch does, without querying the document.
        /// </summary>
        private void OnDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            if (RenderPanelTabControl != null)
            {
                if (RenderPanelTabControl.SelectedIndex == ObjectPromptTabIndex)
                {
                    // Set the index to the default tab
                    RenderPanelTabControl.SelectedIndex = DefaultTabIndex;
                }
            }

            ObjectPromptTab.IsEnabled = false;
            SelectionTextBlock.Text = "...";
            // The null-conditional covers a deselect-all that arrives before any selection event
            // has created the list.
            selectedObjectIds?.Clear();  // Clear the list when all objects are deselected
        }

        // Render button click event handler
        private void HandleRenderButtonClick(object sender, RoutedEventArgs e)
        {
            // A null or empty value in any of the three prompts triggers a confirmation. Answering
            // No abandons the render before anything is built.
            string pmtStyle = PredictionKickoffSettings.Instance.PmtStyle;
            string pmtScene = PredictionKickoffSettings.Instance.PmtScene;
            string pmtNegative = PredictionKickoffSettings.Instance.PmtNegative;

            // If any of the pmtStyle, pmtScene, and pmtNegative strings are not set, show a message
            if (string.IsNullOrEmpty(pmtStyle) || string.IsNullOrEmpty(pmtScene) || string.IsNullOrEmpty(pmtNegative))
            {
                // Confirm the user wants to proceed
                MessageBoxResult result = MessageBox.Show(
                    "One or more of the required prompts for this document - meaning the 'Scene', 'Style', and/or 'Negative' prompts - have not been set, which is an... interesting choice. Are you sure you want to continue? Results may be... not so good.",
                    "Pseudorandom = Unset Prompts",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Exclamation
                );
                if (result == MessageBoxResult.No) return;
            }

            try
            {
                // Any exception from building or sending the request is shown in a message box
                // instead of escaping the click handler.
                var (outgoing, imageSize) = PredictionKickoffSettings.Instance.ToSemanticPredictionOutgoing(Rhino.RhinoDoc.ActiveDoc);

                RenderRequestServices.HandleRenderRequest(outgoing, imageSize);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"An error occurred while processing the render request: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Marking Return as handled in the preview stage stops the text box from also processing
        /// the key. The commit then runs as if the prompt had been submitted.
        /// </summary>
        private void HandleObjectPromptTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                HandleObjectPromptTextBoxCommit(sender, e);
            }
        }

        // Set the prompt for the selected objects
        private void HandleObjectPromptTextBoxCommit(object sender, RoutedEventArgs e)
        {
            // Writes the box's text under the same key the selection scan reads, so a mixed
            // selection ends up sharing one prompt. Ids whose objects are no longer found in the
            // active document are skipped.
            foreach (Guid id in selectedObjectIds)
            {
                // Get the object
                RhinoObject obj = Rhino.RhinoDoc.ActiveDoc.Objects.Find(id);

                // If the object is found, set the user string
                if (obj != null)
                {
                    obj.Attributes.SetUserString(PseudorandomCapture.PromptDictionary.promptKey, ObjectPromptTextBox.Text);
                    obj.CommitChanges();
                }
            }
        }

        // Set up the seed toggle
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Checked means an explicit seed, so the seed text box takes the place of the
            // variation count combo box. Unchecking swaps them back.
            CountComboBox.Visibility = Visibility.Collapsed;
            SeedTextBox.Visibility = Visibility.Visible;
        }

        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            CountComboBox.Visibility = Visibility.Visible;
            SeedTextBox.Visibility = Visibility.Collapsed;
        }

        private void StatusPanelLink_Click(object sender, RoutedEventArgs e)
        {
            // Get GUID from StatusPanel type
            var guidAttribute = (System.Runtime.InteropServices.GuidAttribute)Attribute.GetCustomAttribute(typeof(StatusPanel), typeof(System.Runtime.InteropServices.GuidAttribute));
            // Reading the attribute keeps this id in step with the one declared on StatusPanel.
            Guid guid = new Guid(guidAttribute.Value);

            // If panel not visible, open it
            if(!Rhino.UI.Panels.IsPanelVisible(guid))
            {
                // A panel that is already visible is left as it is.
                Rhino.UI.Panels.OpenPanel(guid);
            }
        }

        private void OnSeedSetExplicitlyChanged(bool value)
        {
            SeedSetExplicitlyToggle.IsChecked = value;
        }

        private void OnSeedChanged(int value)
        {
            SeedTextBox.Text = value.ToString();
        }

        private void OnNumSeedVariationsChanged(int value)
        {
            // Maps the count to a zero-based index. A count of 3 selects index 2, and a count of 0
            // gives -1, which clears the selection.
            CountComboBox.SelectedIndex = value - 1;
        }

        private void OnUserChanged()
        {
            // Dispatcher.Invoke runs the visibility swap on this control's UI thread and waits for
            // it, whichever thread raised the user state event.
            this.Dispatcher.Invoke(
                () =>
                {
                    if (UserServices.Instance.UserIsLoggedIn)
                    {
                        BottomBarGridNotReady.Visibility = Visibility.Collapsed;
                        BottomBarGridReady.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        BottomBarGridNotReady.Visibility = Visibility.Visible;
                        BottomBarGridReady.Visibility = Visibility.Collapsed;
                    }
                }
            );
        }

        /// <summary>
        /// Removes every subscription made in the Loaded handler. A handler left attached would
        /// keep this control referenced and still updating after it leaves the view.
        /// </summary>
        private void RenderPanelControl_Unloaded(object sender, RoutedEventArgs e)
        {
            PredictionKickoffSettings.Instance.PmtStyleChanged -= OnPmtStyleChanged;
            PredictionKickoffSettings.Instance.PmtSceneChanged -= OnPmtSceneChanged;
            PredictionKickoffSettings.Instance.PmtNegativeChanged -= OnPmtNegativeChanged;
            PredictionKickoffSettings.Instance.FinishChanged -= OnFinishChanged;
            PredictionKickoffSettings.Instance.FidelityChanged -= OnFidelityChanged;
            PredictionKickoffSettings.Instance.FigurationChanged -= OnFigurationChanged;
            PredictionKickoffSettings.Instance.SeedSetExplicitlyChanged -= OnSeedSetExplicitlyChanged;
            PredictionKickoffSettings.Instance.SeedChanged -= OnSeedChanged;
            PredictionKickoffSettings.Instance.NumSeedVariationsChanged -= OnNumSeedVariationsChanged;
            PredictionKickoffSettings.Instance.ViewNameChanged -= OnViewNameChanged;

            UserServices.Instance.UserStateChanged -= OnUserChanged;

            Rhino.RhinoDoc.SelectObjects -= OnSelectObjects;
            Rhino.RhinoDoc.DeselectObjects -= OnSelectObjects;
            Rhino.RhinoDoc.DeselectAllObjects -= OnDeselectAllObjects;
        }

        private void ViewNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
