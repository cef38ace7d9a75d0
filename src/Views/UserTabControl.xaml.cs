/*
 * Shows either the token login form or the signed-in user's name and balance, depending on the
 * UserServices login state. The Loaded handler subscribes to user state changes and refreshes
 * once, and Unloaded removes the subscription. Login and logout act through the UserServices
 * singleton, then refresh the view directly. Enter in the token box runs the same login path as
 * the button.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using PseudorandomForRhino.SingletonServices;

namespace PseudorandomForRhino.Views
{
    public partial class UserTabControl : UserControl
    {
        public UserTabControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs each time the control is shown, since the Unloaded handler removes what this adds.
        /// </summary>
        private void UserTabControl_Loaded(object sender, RoutedEventArgs e)
        {
            UserServices.Instance.UserStateChanged += OnUserStateChanged;
            OnUserStateChanged();
        }

        private void OnUserStateChanged()
        {
            // Runs the update on this control's UI thread, whichever thread raised the state
            // change.
            this.Dispatcher.Invoke(
                () =>
                {
                    if (UserServices.Instance.UserIsLoggedIn)
                    {
                        LoginContainer.Visibility = Visibility.Collapsed;
                        UserProfileContainer.Visibility = Visibility.Visible;

                        // Shorten long user names
                        int maxNameLength = 20;
                        string name = UserServices.Instance.UserProfile.Name;
                        // Long names are cut to 20 characters in all: a 25-character name keeps
                        // its first 17 characters plus "...". A null name shows "N/A".
                        UserProfileNameRun.Text = name?.Length > maxNameLength
                            ? name.Substring(0, maxNameLength - 3) + "..."
                            : name ?? "N/A";

                        // N0 formats the balance with group separators and no decimals in the
                        // current culture, followed by "s".
                        UserProfileBalanceTextBlock.Text = $"Balance: {UserServices.Instance.UserProfile.Balance:N0}s";
                        LoginContainer.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        LoginContainer.Visibility = Visibility.Visible;
                        UserProfileContainer.Visibility = Visibility.Collapsed;
                        UserProfileNameRun.Text = "N/A";
                        UserProfileBalanceTextBlock.Text = "N/A";
                    }
                }
            );
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The box is cleared and the view refreshed only after the token call completes.
            await UserServices.Instance.SetPersonalAccessToken(TokenTextBox.Text);
            TokenTextBox.Text = "";
            OnUserStateChanged();
        }

        private void LogoutText_MouseUp(object sender, RoutedEventArgs e)
        {
            UserServices.Instance.ClearCurrentUser(true);
            OnUserStateChanged();
        }

        // Open the token creation page in the browser
        private void LoginText_MouseUp(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the operating system open the URL in the default browser
            // instead of treating it as an executable.
            Process.Start(new ProcessStartInfo(APIInfo.tokenCreationRedirectUrl) { UseShellExecute = true });
        }

        private void HandleTokenTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Handling Return here keeps it out of the text box before login starts.
                e.Handled = true;
                LoginButton_Click(sender, e);
            }
        }

        private void UserTabControl_Unloaded(object sender, RoutedEventArgs e)
        {
            UserServices.Instance.UserStateChanged -= OnUserStateChanged;
        }
    }
}
