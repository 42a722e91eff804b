/*
 * A Xamarin.Forms page that hosts a web view. It keeps the saved address in sync with the view and
 * turns the page player's JavaScript messages into play, pause and time updates on Status. When a
 * video and project id pair arrives, it posts the pair to the site's API, using the session cookie
 * as a bearer token. It then downloads the first listed script, parses it as a Funscript and gives
 * it to Status on the main thread. The page also pauses playback when hidden and resumes it when
 * shown, handles the back button, and signs in with deep-link tokens.
 */
using GarreTra.User;
using GarreTra.Toys.Platforms.Handy;
using GarreTra.Player;
using GarreTra.Source;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebPage : ContentPage
    {
        /// <summary>
        /// Url here holds the last address the view showed. It is written on every address change
        /// and read again in OnAppearing.
        /// </summary>
        private readonly Settings settings;
        /// <summary>
        /// Supplies the session id that LoadScriptAsync sends as the bearer token.
        /// </summary>
        private readonly ICookieContainer cookieContainer;

        /// <summary>
        /// Run inside the page through EvaluateJavascript by OnAppearing and OnDisappearing.
        /// </summary>
        private const string PlayCommand = "vrPlayerSettings.play();";
        private const string PauseCommand = "vrPlayerSettings.pause();";

        /// <summary>
        /// Set only when the page hid while playing, and cleared on every OnAppearing, so it
        /// resumes at most once per hide.
        /// </summary>
        private bool resumePlaybackOnAppearing;
        /// <summary>
        /// The last pair passed to OnVideoChanged, used to skip repeated loads and to drop script
        /// results for a video no longer shown.
        /// </summary>
        private string videoId = string.Empty;
        private string projectId = string.Empty;
        /// <summary>
        /// Holds the last message whose kind matched none of the known cases.
        /// </summary>
        private string extraInfo = string.Empty;

        private Session session;

        public WebPlayerSource Status { get; }

        public string Url => webViewElement.Uri;

        /// <summary>
        /// Makes deep links open the development portal instead of the live one.
        /// </summary>
        public bool ChangeUrlToDevelopment { get; set; }

        /// <summary>
        /// status, settings, cookieContainer and handyController must not be null, but session is
        /// stored unchecked. The controller is not kept; only its StateUpdate messages are
        /// forwarded as toasts.
        /// </summary>
        public WebPage(WebPlayerSource status, Settings settings, ICookieContainer cookieContainer, HandyDeviceController handyController, Session session)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.cookieContainer = cookieContainer ?? throw new ArgumentNullException(nameof(cookieContainer));
            if (handyController is null)
                throw new ArgumentNullException(nameof(handyController));

            this.session = session;
            handyController.StateUpdate += (_, message) => DisplayToastAsync(message);

            // With no saved address, the site's home page is used and saved.
            if(string.IsNullOrEmpty(settings.Url))
                settings.Url = "https://garretra.com/";

            Status = status ?? throw new ArgumentNullException(nameof(status));

            InitializeComponent();

            webViewElement.Uri = settings.Url;

            webViewElement.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(webViewElement.Uri))
                {
                    settings.Url = webViewElement.Uri;
                    UrlEntry.Text = webViewElement.Uri;

                    Status.OnStop();
                    // The ids start as empty strings, so even the first call with nulls passes the
                    // equality check, stores nulls and resets Status without loading anything.
                    OnVideoChanged(null, null);
                    webViewElement.RegisterAction(DisplayDataFromJavascript);
                }
            };

            webViewElement.RegisterAction(DisplayDataFromJavascript);
        }

        public void NavigateTo(string url)
        {
            if(IsValidUrl(ref url))
                webViewElement.NavigateTo(url, false);
            else
                _ = DisplayToastAsync("Invalid URL");
        }

        /// <summary>
        /// Signs the session in with the deep link's token, when there is one, and then opens url
        /// in the browser tab. The sign-in ends off the main thread, so the pages are changed on it.
        /// </summary>
        public async Task WebViewTokenHandling(string url, string token)
        {
            try
            {
                // With a null or empty token, sign-in is skipped and the url is opened directly.
                if (!string.IsNullOrEmpty(token))
                {
                    await session.Login(Session.LoginType.First, token, null);
                    await MainThread.InvokeOnMainThreadAsync(() => { settings.ShowPlayer = true; });
                }
            }
            catch (AuthenticationException authException)
            {
                // Ok still opens the page, without the sign-in; Cancel goes back to the main page.
                if (!await MainThread.InvokeOnMainThreadAsync(() => App.Current.MainPage.DisplayAlert(
                    "Authentication failed",
                    authException.Message,
                    "Ok",
                    "Cancel")))
                {
                    App.Current.NavigateToMainPage();
                    return;
                }
            }
            catch (Exception exception)
            {
                // Any other failure shows its message and returns to the main page without opening
                // the url.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await App.Current.MainPage.DisplayAlert("OpenDeeplinkWithUri failed", exception.Message, "Ok");
                    App.Current.NavigateToMainPage();
                });
                return;
            }

            // Reached after a successful sign-in, when there is no token, or when the user picked
            // Ok after an authentication failure.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                settings.ShowWebBrowser = true;
                App.Current.NavigateToBrowser(url);
            });
        }

        private bool IsValidUrl(ref string urlString)
        {
            if (string.IsNullOrWhiteSpace(urlString))
                return false;

            if (!urlString.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !urlString.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                urlString = "https://" + urlString;

            if (Uri.TryCreate(urlString, UriKind.Absolute, out Uri uri))
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    return true;

            return false;
        }

        private void UrlEntry_Completed(object sender, EventArgs e) => NavigateTo(UrlEntry.Text);

        private void OnClearUrlClicked(object sender, EventArgs e) => UrlEntry.Text = string.Empty;

        /// <summary>
        /// The address entry is refreshed from settings. Play is sent only if OnDisappearing paused
        /// the player and it has not started again since.
        /// </summary>
        protected override void OnAppearing()
        {
            UrlEntry.Text = settings.Url;

            if(!Status.IsPlaying && resumePlaybackOnAppearing)
                webViewElement.EvaluateJavascript(PlayCommand);

            resumePlaybackOnAppearing = false;
        }

        protected override void OnDisappearing()
        {
            if(Status.IsPlaying)
            {
                resumePlaybackOnAppearing = true;
                webViewElement.EvaluateJavascript(PauseCommand);
            }
        }

        /// <summary>
        /// Runs on the main thread because it changes Status and the id fields. A null message
        /// clears the ids to empty strings.
        /// </summary>
        private void DisplayDataFromJavascript(string data) => Device.InvokeOnMainThreadAsync(() =>
        {
            if(data is null)
            {
                videoId = string.Empty;
                projectId = string.Empty;
                Status.Reset();
                return;
            }

            // Messages look like "Kind|a|b". Empty fields are kept, so "VideoId||p" still has three
            // entries, an empty scene among them.
            var split = data.Split('|');
            switch(split[0])
            {
                case WebPlayerEventType.Play:
                    Status.OnStart();
                    break;
                case WebPlayerEventType.Pause:
                    Status.OnStop();
                    break;
                case WebPlayerEventType.Time:
                    // A Time message without a value carries no time and is ignored.
                    if (split.Length > 1 && split[1].Length > 0)
                        Status.UpdateTime(split[1]);
                    break;
                case WebPlayerEventType.VideoProjectId:
                    // For example, "Kind|12|7" calls OnVideoChanged("12", "7").
                    OnVideoChanged(split[1], split[2]);
                    break;
                default:
                    extraInfo = data;
                    break;
            }
        });

        /// <summary>
        /// A repeat of the current pair does nothing. Otherwise the pair is stored and Status is
        /// reset, and a load starts only when both ids are non-blank.
        /// </summary>
        private void OnVideoChanged(string videoId, string projectId)
        {
            if (this.videoId == videoId && this.projectId == projectId)
                return;

            this.videoId = videoId;
            this.projectId = projectId;

            Status.Reset();
            // The ids and the address are read here, on the main thread, and handed to the load.
            if (!string.IsNullOrWhiteSpace(videoId) && !string.IsNullOrWhiteSpace(projectId))
                _ = Task.Run(() => LoadScriptAsync(webViewElement.Uri, videoId, projectId));
        }

        private async Task LoadScriptAsync(string url, string videoId, string projectId)
        {
            if (url is null)
                return;

            using var handler = new HttpClientHandler();
            using var httpClient = new HttpClient(handler);

            try
            {
                var pageUri = new Uri(url);
                var siteHost = pageUri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? pageUri.Host.Substring(4) : pageUri.Host;
                var siteAuthority = pageUri.Authority.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? pageUri.Authority.Substring(4) : pageUri.Authority;

                // Without a session cookie the method returns quietly, with no toast.
                string sessionId = await cookieContainer.GetSessionId(url, Settings.SessionIdKey);
                if (string.IsNullOrEmpty(sessionId))
                    return;

                var authenticationHeaderValue = new AuthenticationHeaderValue("Bearer", sessionId);
                httpClient.DefaultRequestHeaders.Authorization = authenticationHeaderValue;

                string userAgent = $"Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Ubuntu Chromium/40.0.2214.111 Chrome/40.0.2214.111 Safari/537.36 HMD/[SLR13.10]";
                // The typed User-Agent list is cleared, then the whole string is added without
                // header validation.
                httpClient.DefaultRequestHeaders.UserAgent.Clear();
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);

                var body = new FormUrlEncodedContent
                (
                    new global::System.Collections.Generic.Dictionary<string, string>
                    {
                        { "sceneId", videoId },
                        { "project", projectId }
                    }
                );

                var httpResponse = await httpClient.PostAsync($"https://api.{siteAuthority}/api_scripts/getListByScene", body);

                var responseText = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                var response = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<ScriptInfo>>(responseText);
                // Only the first listed script is used. An empty list throws, which ends in the
                // failure toast.
                var script = response?.list?.FirstOrDefault();
                if (script is null)
                    throw new Exception($"{response.code}:{response.status}");

                var scriptUri = new Uri(script.link);
                string scriptText;
                // The bearer-token client is used only for https links on the site host or one of
                // its subdomains. Any other link is fetched by a client that carries just the
                // User-Agent.
                if (IsSiteHost(scriptUri, siteHost))
                {
                    scriptText = await httpClient.GetStringAsync(scriptUri);
                }
                else
                {
                    using var downloadClient = new HttpClient();
                    downloadClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
                    scriptText = await downloadClient.GetStringAsync(scriptUri);
                }
                // A null parse result is turned into an exception so it reaches the same failure
                // toast.
                var funscript = Funscript.Deserialize(script.title, scriptText) ?? throw new Newtonsoft.Json.JsonSerializationException();
                // Status is touched only on the main thread, because this method runs through
                // Task.Run, and only while the page still shows the video the script is for.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (this.videoId == videoId && this.projectId == projectId)
                        Status.SetFunscript(funscript);
                });
            }
            catch(Exception)
            {
                // Request, parse and download failures all give this one toast; the exception
                // details are not shown.
                await DisplayToastAsync("Failed to load script.");
            }
        }

        /// <summary>
        /// Goes back in the view's history first. Otherwise it opens the home page unless that page
        /// is already shown, and only then falls back to the default back handling.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (webViewElement.CustomCanGoBack)
            {
                webViewElement.GoBack();
                return true;
            }

            Uri homePage = new Uri("https://garretra.com/");
            // Host, path and query are compared without case, so a change of scheme or fragment
            // alone still counts as the home page.
            if (Uri.Compare(new Uri(webViewElement.Uri), homePage, UriComponents.Host | UriComponents.Path | UriComponents.Query, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
            {
                webViewElement.NavigateTo(homePage.AbsoluteUri, true);
                return true;
            }

            return base.OnBackButtonPressed();
        }

        private static bool IsSiteHost(Uri uri, string siteHost) =>
            uri.Scheme == Uri.UriSchemeHttps
            && (uri.Host.Equals(siteHost, StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith("." + siteHost, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Marshals to the main thread, so background code such as LoadScriptAsync and the
        /// StateUpdate handler can call it.
        /// </summary>
        private Task DisplayToastAsync(string message) =>
            MainThread.InvokeOnMainThreadAsync(() =>
                ToastPositioner.DisplayToastAsync(message, 3000)
            );
    }
}
