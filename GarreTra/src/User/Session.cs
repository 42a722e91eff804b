using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Essentials;
using GarreTra.Core;
using GarreTra.System;

namespace GarreTra.User
{
    /// <summary>
    /// A class representing a user's session.
    /// </summary>
    public sealed class Session : BindingsNotifierObject
    {
        /// <summary>
        /// The types of login.
        /// </summary>
        public enum LoginType
        {
            /// <summary>
            /// First-time login.
            /// </summary>
            First,
            /// <summary>
            /// Saved token but try login again.
            /// </summary>
            Saved
        }

        /// <summary>
        /// Token constant that retrieves from the local storage
        /// </summary>
        private const string SESSION_ID_KEY = "session_id";

        // An event ID when a user was updated. Mainly informed when a user was logged in or out.
        public event EventHandler<bool> UserUpdated = (object sender, bool loggedIn) => { };

        /// <summary>
        /// Required at construction; used for the IP address and unique id that every login request
        /// sends.
        /// </summary>
        private readonly IDevice systemTools;
        private readonly Settings _settings;
        private bool loggedIn = false;
        private ApiLoginResponse response;
        /// <summary>
        /// Replaced on each Login call; Restore checks it to avoid starting a second login while
        /// one is running or has succeeded.
        /// </summary>
        private TaskCompletionSource<bool> loginTask;

        // The URL string to access the API endpoint for user login
        private readonly string LOGIN_URL = "https://auth-service.example/api_auth/login";

        /// <summary>
        /// Base constructor.
        /// </summary>
        /// <param name="device">A system tools interface.</param>
        /// <param name="settings">The application settings.</param>
        public Session(IDevice device, Settings settings)
        {
            systemTools = device ?? throw new ArgumentNullException(nameof(device));
            _settings = settings;
        }

        /// <summary>
        /// A property that get value if a user is logged in.
        /// </summary>
        public bool LoggedIn {
            get => loggedIn;
            private set => SetProperty(ref loggedIn, value);
        }

        public ApiLoginResponse ApiResponse
        {
            get => response;
            private set => SetProperty(ref response, value);
        }

        public async Task LoadSession()
        {
            // Load returns null both when nothing is stored and when reading fails, and both cases
            // take the branch below.
            var sessionId = await LocalData.Load<string>(SESSION_ID_KEY);
            if (sessionId == null)
            {
                LocalData.Clear(SESSION_ID_KEY);
                throw new AuthenticationException("No saved keys found");
            }
            try
            {
                await Login(LoginType.Saved, sessionId, null, true);
            }
            catch (AuthenticationException)
            {
                // With no IP address the failure is treated as connectivity, so the saved session
                // is kept for a later retry and only the exception is rethrown.
                var ipAddress = systemTools.GetIPAddress();
                if (string.IsNullOrEmpty(ipAddress))
                {
                    throw;
                }

                // Here the server rejected the saved session, so it is removed and the player is
                // hidden before listeners learn of the logout.
                LocalData.Clear(SESSION_ID_KEY);
                _settings.ShowPlayer = false;
                LoggedIn = false;
                UserUpdated.Invoke(this, LoggedIn);
                throw;
            }
        }

        /// <summary>
        /// An asynchronous function to log in with a user name and password.
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="password">The user password.</param>
        public Task Login(LoginType loginType, string username, string password, bool rememberMe = false)
        {
            // The returned task completes only when the request continuation below finishes, not
            // when this method returns. The continuation completes this call's own task, also when
            // a second login has replaced the field meanwhile.
            var loginTask = this.loginTask = new TaskCompletionSource<bool>();
            try
            {
                var ipAddress = systemTools.GetIPAddress();
                if (string.IsNullOrEmpty(ipAddress))
                {
                    throw new AuthenticationException("Failed to obtain the IP address. Check your Wi-Fi connection.");
                }

                // The IP address is read again here, so the value sent can differ from the one
                // just checked.
                var formData = new Dictionary<string, string>
                {
                    { "proxy_ip", systemTools.GetIPAddress() },
                    { "uniqueId", systemTools.GetUniqueId() },
                    { "deviceName", DeviceInfo.Model },
                    { "hmdType", DeviceInfo.Platform.ToString() },
                };

                switch (loginType)
                {
                    case LoginType.First:
                        // A first login with an empty password sends the username value as a token
                        // instead of credentials.
                        if (!string.IsNullOrEmpty(password))
                        {
                            formData.Add("login", username);
                            formData.Add("password", password);
                        }
                        else
                            formData.Add("token", username);
                        break;
                    case LoginType.Saved:
                        formData.Add("sessionId", username);
                        break;
                }

                // The continuation is not awaited; its result reaches callers only through
                // loginTask. An exception thrown inside it, such as from a UserUpdated handler,
                // fails loginTask through the last continuation.
                SendRequest(formData).ContinueWith(async taskResult =>
                {
                    if (taskResult.IsFaulted)
                    {
                        loginTask.SetException(new AuthenticationException("Unexpected error", taskResult.Exception.InnerException));
                        return;
                    }

                    ApiLoginResponse response = taskResult.Result;

                    // Only status 1 counts as success; any unlisted status becomes an "Unknown
                    // error" carrying the response code.
                    string error = response.UserStatus switch
                    {
                        0 => "Token is expired or invalid credentials",
                        1 => null,
                        -1 => "Your account is blocked",
                        -2 => "Your account is deleted",
                        -3 => "Your account is temporary disabled",
                        -4 => "Your account is blocked due to GDPR",
                        -5 => "Too many connections from the same IP address",
                        -6 => "Too many logins from the same IP addess",
                        _ => $"Unknown error: {response.Code}"
                    };

                    // A valid account still fails when Access is 0, so only premium users reach
                    // the logged-in state.
                    if (string.IsNullOrEmpty(error) && response.Access == 0)
                    {
                        error = $"Access only for Premium users.\nGet Premium access to use this feature.";
                    }

                    if (!string.IsNullOrEmpty(error))
                    {
                        loginTask.SetException(new AuthenticationException(error));
                        return;
                    }

                    // The stored value is SlrSessionId, which LoadSession later sends as
                    // "sessionId" on a Saved login.
                    if (rememberMe && !string.IsNullOrWhiteSpace(response.SlrSessionId))
                    {
                        await LocalData.Save(SESSION_ID_KEY, response.SlrSessionId);
                    }

                    // The response is published before LoggedIn, so handlers of UserUpdated can
                    // already read ApiResponse.
                    ApiResponse = response;
                    LoggedIn = true;
                    UserUpdated.Invoke(this, LoggedIn);
                    loginTask.SetResult(LoggedIn);
                }).Unwrap().ContinueWith(failed => loginTask.TrySetException(failed.Exception!.InnerExceptions),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (AuthenticationException ex)
            {
                loginTask.SetException(ex);
            }
            catch (Exception ex)
            {
                loginTask.SetException(new AuthenticationException("Unexpected error", ex));
            }

            return loginTask.Task;
        }

        /// <summary>
        /// A method to sign out a user.
        /// </summary>
        public void Logout()
        {
            LocalData.Clear(SESSION_ID_KEY); //reset token when logout
            LoggedIn = false;
            UserUpdated.Invoke(this, LoggedIn);
            ApiResponse = null;
            // Logout resets the shared settings through App.Current rather than the injected
            // _settings instance.
            App.Current.Settings.SessionId = string.Empty;
            App.Current.Settings.ShowPlayer = false;
        }

        //Method to sent login name and password to endpoint
        private async Task<ApiLoginResponse> SendRequest(Dictionary<string, string> formData)
        {
            using var content = new FormUrlEncodedContent(formData);
            using var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.Clear();
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/51.0.2704.103 Safari/537.36 GarreTra/{App.VERSION} ({DeviceInfo.Platform})");

            using var responseMessage = await client.PostAsync(LOGIN_URL, content);
            var responseContent = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            var responseObject = JsonConvert.DeserializeObject<ApiLoginResponse>(responseContent);

            if (responseObject == null)
            {
                // JsonConvert returns null for an empty body, which is reported as an exception
                // here.
                throw new NullReferenceException(nameof(responseObject));
            }

            // The session id is written to settings before the status is checked, so even a
            // rejected login can update it.
            if (!string.IsNullOrEmpty(responseObject.SessionID))
            {
                App.Current.Settings.SessionId = responseObject.SessionID;
            }

            return responseObject;
        }

        public async Task Restore()
        {
            try
            {
                if (loginTask != null)
                {
                    // A completed login that left LoggedIn true needs no restore; a pending one is
                    // awaited instead of starting a new one.
                    if (loginTask.Task.IsCompleted && LoggedIn)
                        return;

                    // A failed earlier login rethrows here and is handled by the catch below.
                    if (await loginTask.Task)
                        return;
                }

                await LoadSession();
            }
            catch (Exception e)
            {
                // Authentication failures are returned quietly, and other exceptions are also
                // swallowed by this catch.
                if (e is AuthenticationException)
                {
                    return;
                }
            }
        }
    }
}
