/*
 * Holds the signed-in user for the process: a personal access token and the profile the server
 * returns for it. Initialize loads a token saved by EncryptedDataStorage and starts an unawaited
 * login with it. SetPersonalAccessToken sets a token, verifies it, and saves it only when
 * verification passes. VerifyCurrentUserIsAuthenticated merges three API callbacks into one result
 * through a TaskCompletionSource, and on failure it clears the user and deletes the saved token.
 * UserStateChanged can fire more than once per operation.
 */
using PseudorandomForRhino.PseudorandomAPI;
using Rhino;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace PseudorandomForRhino.SingletonServices
{
    public class UserServices
    {
        public event Action UserStateChanged;

        private static readonly Lazy<UserServices> lazy =
            new Lazy<UserServices>(() => new UserServices());

        private string personalAccessToken;
        private UserProfile userProfile;

        public static UserServices Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        public string PersonalAccessToken => personalAccessToken;

        /// <summary>
        /// A user counts as logged in as soon as a token is set, even before verification has
        /// finished.
        /// </summary>
        public bool UserIsLoggedIn
        {
            get
            {
                return !string.IsNullOrEmpty(personalAccessToken);
            }
        }

        public UserProfile UserProfile => userProfile;

        private UserServices()
        {
            ClearCurrentUser();
            OnUserStateChanged();
        }

        public void Initialize()
        {
            RhinoApp.WriteLine("Pseudorandom - Initializing User Services");

            var storage = new EncryptedDataStorage();

            string savedPAT = storage.ReadData();

            if (!string.IsNullOrEmpty(savedPAT))
            {
                RhinoApp.WriteLine("Pseudorandom - We found a PersonalAccessToken from a previous session. Will attempt to log in with it.");
                // Not awaited, so Initialize returns before the saved token is verified. The
                // outcome shows up later through UserStateChanged.
                _ = SetPersonalAccessToken(savedPAT);
            }

            OnUserStateChanged();
        }

        /// <summary>
        /// By default only the in-memory user is cleared, and the saved token remains for the next
        /// Initialize. Passing true also deletes the encrypted file.
        /// </summary>
        public void ClearCurrentUser(bool destroyLocallyStoredUserData = false)
        {
            personalAccessToken = null;
            userProfile = new UserProfile();

            var storage = new EncryptedDataStorage();
            if (destroyLocallyStoredUserData)
            {
                storage.DestroyData();
            }

            OnUserStateChanged();
        }

        public async Task SetPersonalAccessToken(string newToken)
        {
            // The token is assigned before verification because VerifyCurrentUserIsAuthenticated
            // reads it from this field.
            personalAccessToken = newToken;

            var (passed, errorMessage) = await Instance.VerifyCurrentUserIsAuthenticated();

            if (passed)
            {
                var storage = new EncryptedDataStorage();
                storage.WriteData(personalAccessToken);
                OnUserStateChanged();
                return;
            }
            else
            {
                RhinoApp.WriteLine("Pseudorandom - PersonalAccessToken could not be verified: " + errorMessage);
            }
        }

        protected virtual void OnUserStateChanged()
        {
            UserStateChanged?.Invoke();

        }

        public async Task<(bool validated, string message)> VerifyCurrentUserIsAuthenticated()
        {

            // With no token, the method returns at once without clearing anything or raising
            // events.
            if (string.IsNullOrEmpty(personalAccessToken))
            {
                return (false, "You are not logged in. Open the Pseudorandom Status Panel to login.");
            }

            var taskCompletionSource = new TaskCompletionSource<bool>();
            string serverMessage = "";

            try
            {
                await APIServices.VerifyPATAndUpdateUserDetails(
                    (userProfileJsonElement) =>
                    {
                        try
                        {
                            // The raw JSON is deserialized through the JsonPropertyName mappings
                            // on UserProfile. If that fails, the error is logged and returned as
                            // the failure message.
                            userProfile = JsonSerializer.Deserialize<UserProfile>(userProfileJsonElement.GetRawText());

                            taskCompletionSource.SetResult(true); // Success
                        }
                        catch (Exception ex)
                        {
                            var tempMsg = "Pseudorandom - Error encountered while deserializing user profile: " + ex.Message;
                            RhinoApp.WriteLine(tempMsg);
                            serverMessage = tempMsg;

                            taskCompletionSource.SetResult(false); // Anomaly
                        }
                    },
                    (serverMessageString) =>
                    {
                        // A rejection from the server passes its text back as the returned
                        // message.
                        serverMessage = serverMessageString;
                        taskCompletionSource.SetResult(false); // Anomaly
                    },
                    (errorMessage) =>
                    {
                        RhinoApp.WriteLine("Pseudorandom - An error occurred when attempting to verify current user: " + errorMessage);
                        taskCompletionSource.SetResult(false); // Anomaly
                    }
                );
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Pseudorandom - An exception occurred when authenticating user: " + ex.Message);
                taskCompletionSource.SetResult(false);
                OnUserStateChanged();
            }

            // Whichever callback or the catch block completes the source decides which branch runs
            // next.
            await taskCompletionSource.Task;
            if (taskCompletionSource.Task.Result)
            {
                OnUserStateChanged();
                return (true, null);
            }
            else
            {
                // Any failed verification wipes both the in-memory user and the stored token, so a
                // rejected token is not tried again at the next Initialize.
                ClearCurrentUser(true);
                OnUserStateChanged();

                return (false, serverMessage);
            }
        }
    }








    /// <summary>
    /// Shape of the profile JSON returned by the verification call; each property maps to a
    /// camelCase key.
    /// </summary>
    public class UserProfile
    {
        [System.Text.Json.Serialization.JsonPropertyName("userId")]
        public string UserId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("role")]
        public string Role { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("balance")]
        public double Balance { get; set; }
    }
}
