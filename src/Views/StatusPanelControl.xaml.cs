using System.Windows;
using System.Windows.Controls;

using PseudorandomForRhino.SingletonServices;

namespace PseudorandomForRhino.Views
{
    public partial class StatusPanelControl : UserControl
    {
        public StatusPanelControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs each time the control is shown, since the Unloaded handler removes what this adds.
        /// </summary>
        private void StatusPanelControl_Loaded(object sender, RoutedEventArgs e)
        {
            UserServices.Instance.UserStateChanged += OnUserStateChanged;
            OnUserStateChanged();
        }

        private void OnUserStateChanged()
        {
            // Runs on the dispatcher because the event may arrive from another thread.
            this.Dispatcher.Invoke(
                () =>
                {
                    // Set row definitions of parent grid based upon whether user is logged in
                    ChangeRowDefinitions(UserServices.Instance.UserIsLoggedIn);

                    if (UserServices.Instance.UserIsLoggedIn)
                    {
                        JobsTab.IsEnabled = true;
                    }
                    else
                    {
                        JobsTab.IsEnabled = false;

                        // Set current tab to UserTab
                        RenderPanelTabControl.SelectedItem = UserTab;
                    }
                }
            );
        }

        private void ChangeRowDefinitions(bool showSessionLinkPanel)
        {
            // Present or hide the session link panel
            if (showSessionLinkPanel)
            {
                MainGridLowerRow.Visibility = Visibility.Visible;
                // The lower row is given a fixed 65-pixel height while logged in, and 0 when
                // logged out, so it takes no space.
                MainGrid.RowDefinitions[1].Height = new GridLength(65);
            }
            else
            {
                MainGridLowerRow.Visibility = Visibility.Collapsed;
                MainGrid.RowDefinitions[1].Height = new GridLength(0);
            }
        }

        private void StatusPanelControl_Unloaded(object sender, RoutedEventArgs e)
        {
            UserServices.Instance.UserStateChanged -= OnUserStateChanged;
        }
    }
}
