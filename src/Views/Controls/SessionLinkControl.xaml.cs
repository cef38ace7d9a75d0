/*
 * Shows whether a render session is linked: the session's friendly name with open and clear
 * buttons when ready, otherwise a prompt with a create button. It listens to SessionStateChanged
 * only while loaded, and the buttons call RenderSessionServices directly, with the display updated
 * through that event.
 */
using PseudorandomForRhino.SingletonServices;
using PseudorandomForRhino.PseudorandomAPI;
using Rhino.UI;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PseudorandomForRhino.Views.Controls
{
    public partial class SessionLinkControl : UserControl
    {

        public SessionLinkControl()
        {
            InitializeComponent();

            DataContext = this;
        }

        /// <summary>
        /// Runs each time the control is shown, since the Unloaded handler removes what this adds.
        /// </summary>
        private void StatusPanelControl_Loaded(object sender, RoutedEventArgs e)
        {
            RenderSessionServices.Instance.SessionStateChanged += OnRenderSessionChanged;
            // Shows the session state as it is now, since the event only fires on later changes.
            OnRenderSessionChanged();
        }

        private void OnRenderSessionChanged()
        {
            // The update runs on this control's UI thread whichever thread raises
            // SessionStateChanged.
            Dispatcher.Invoke(() =>
            {
                // Both branches set all three buttons, so either the create button alone or the
                // open and clear buttons together are visible.
                if (RenderSessionServices.Instance.SessionIsReady)
                {
                    RenderSessionTextBlock.Text = RenderSessionServices.Instance.FriendlyName;
                    ClearRenderSessionButton.Visibility = Visibility.Visible;
                    OpenRenderSessionButton.Visibility = Visibility.Visible;
                    CreateRenderSessionButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    RenderSessionTextBlock.Text = "Click to link a new session.";
                    ClearRenderSessionButton.Visibility = Visibility.Collapsed;
                    OpenRenderSessionButton.Visibility = Visibility.Collapsed;
                    CreateRenderSessionButton.Visibility = Visibility.Visible;
                }
            });
        }

        private void StatusPanelControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing stops the service from holding and updating a control that is no
            // longer shown; the Loaded handler subscribes again.
            RenderSessionServices.Instance.SessionStateChanged -= OnRenderSessionChanged;
        }

        private async void CreateRenderSessionButton_Click(object sender, RoutedEventArgs e)
        {
            // The result is not used here; the text and buttons change only when
            // SessionStateChanged fires.
            await RenderSessionServices.Instance.InitializeRenderSession();
        }

        private void OpenRenderSessionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Failures from GetURL and from starting the browser both end in a message box
                // with the full exception text.
                string url = RenderSessionServices.Instance.GetURL();

                // Open the URL in the default web browser
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void ClearRenderSessionButton_Click(object sender, RoutedEventArgs e)
        {
            // Display confirmation message box
            MessageBoxResult result = MessageBox.Show(
                "Are you sure you want to clear the render session?",
                "Confirmation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // If user confirms, proceed with clearing the render session
            if (result == MessageBoxResult.Yes)
            {
                // Any answer other than Yes leaves the session as it is.
                RenderSessionServices.Instance.ClearRenderSession();
            }
        }
    }
}
