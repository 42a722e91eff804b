/*
 * Drives the toy from the active player over one shared HTTP client, with every API conversation
 * passed through RunAsync so they run one at a time. StartAsync, and changes to the enable flag or
 * the key, run ConnectAsync. ConnectAsync checks status, switches to sync mode and measures the
 * server clock offset, then uploads the script and starts playback. Script and play-state changes
 * run PrepareScriptAsync and PlayAsync, which do nothing unless State is Connected. Failures never
 * leave RunAsync: they become StateUpdate messages, and a HandyDeviceException marked Disconnected
 * also resets State.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarreTra.Core;
using GarreTra.Player;
using GarreTra.Source;
using GarreTra.User;
using Newtonsoft.Json;

namespace GarreTra.Toys.Platforms.Handy
{
    /// <summary>
    /// Lets the Handy follow the active funscript through its cloud API (v1), while Handy is
    /// enabled and a connection key is set. States and errors are told through StateUpdate.
    /// </summary>
    public sealed class HandyDeviceController : IStartStopTask
    {
        private const string ApiUrl = "https://www.handyfeeling.com/api/v1/";
        private const int SyncPrepareTimeout = 30000;

        private readonly ActivePlayerSource activePlayer;
        private readonly Settings settings;
        private readonly HttpClient client = new();
        // One API conversation at a time, so a script is prepared before it is played.
        private readonly SemaphoreSlim apiLock = new(1, 1);

        private HandyState state;
        /// <summary>
        /// Milliseconds added to local Unix time to estimate the server's clock; set by
        /// ConnectAsync and used by PlayAsync.
        /// </summary>
        private long serverTimeOffset;
        private bool isRunning;

        public event EventHandler<string> StateUpdate = delegate { };

        public HandyDeviceController(ActivePlayerSource activePlayer, Settings settings)
        {
            this.activePlayer = activePlayer ?? throw new ArgumentNullException(nameof(activePlayer));
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));

            settings.PropertyChanged += SettingsOnPropertyChanged;
            activePlayer.PropertyChanged += ActivePlayerOnPropertyChanged;
        }

        public string Name => nameof(HandyDeviceController);

        public bool IsRunning => isRunning;

        public HandyState State
        {
            get => state;
            private set
            {
                // Setting the same state again raises no StateUpdate; a change sends, e.g., "Handy
                // connected".
                if (state == value)
                    return;
                state = value;
                StateUpdate(this, $"Handy {value.ToString().ToLowerInvariant()}");
            }
        }

        public Task StartAsync()
        {
            isRunning = true;
            return RunAsync(ConnectAsync);
        }

        public Task StopAsync()
        {
            isRunning = false;
            // Only the local state changes and nothing is sent to the device; later script or play
            // changes then return early.
            return RunAsync(() =>
            {
                State = HandyState.Disconnected;
                return Task.CompletedTask;
            });
        }

        private async void SettingsOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other settings, and any change made while stopped, are ignored.
            if (isRunning && e.PropertyName is nameof(Settings.HandyEnabled) or nameof(Settings.HandyKey))
            {
                await RunAsync(ConnectAsync);
            }
        }

        private async void ActivePlayerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // These run even when stopped, but they return early unless State is Connected.
            switch (e.PropertyName)
            {
                case nameof(ActivePlayerSource.Funscript):
                    await RunAsync(PrepareScriptAsync);
                    break;
                case nameof(ActivePlayerSource.IsPlaying):
                    await RunAsync(PlayAsync);
                    break;
            }
        }

        /// <summary>
        /// Runs one conversation with the API; its failure goes out through StateUpdate.
        /// </summary>
        private async Task RunAsync(Func<Task> action)
        {
            // Waits for any running conversation; e.g. a play change that arrives while a script
            // uploads runs after the upload.
            await apiLock.WaitAsync();
            try
            {
                await action();
            }
            catch (Exception e)
            {
                // Other failures, such as an HTTP error, leave State as it was.
                if (e is HandyDeviceException { Disconnected: true })
                {
                    State = HandyState.Disconnected;
                }
                StateUpdate(this, e.Message);
            }
            finally
            {
                apiLock.Release();
            }
        }

        private async Task ConnectAsync()
        {
            if (!settings.HandyEnabled || string.IsNullOrWhiteSpace(settings.HandyKey))
            {
                State = HandyState.Disconnected;
                return;
            }

            State = HandyState.Connecting;
            await SendAsync("getStatus");
            // Set before the remaining steps because PrepareScriptAsync and PlayAsync return early
            // unless State is Connected.
            State = HandyState.Connected;

            await SendAsync($"setMode?mode={(int)DeviceWorkMode.Sync}");

            // Example: sent at 1000, received at 1200, server said 5000, so the offset is 5000 +
            // 100 - 1200 = 3900, and local 1300 later reads as server 5200.
            long sentAt = LocalTime();
            HandyResponse time = await SendAsync("getServerTime");
            long receivedAt = LocalTime();
            // The server read its clock about half way through the round trip.
            serverTimeOffset = time.serverTime + ((receivedAt - sentAt) / 2) - receivedAt;

            await PrepareScriptAsync();
            if (activePlayer.IsPlaying)
            {
                await PlayAsync();
            }
        }

        /// <summary>
        /// Uploads the active script as CSV ("ms,position" lines, position 0..100) and has the
        /// Handy download it.
        /// </summary>
        private async Task PrepareScriptAsync()
        {
            Funscript? script = activePlayer.Funscript;
            if (State != HandyState.Connected || script is null)
                return;

            var csv = new StringBuilder();
            foreach (TimedPosition action in script.Actions)
            {
                // Example: an action at 1.5 s with position 0.256 becomes "1500,26". Times are
                // truncated to whole milliseconds and positions are rounded, both written with the
                // invariant culture so no locale separators appear.
                csv.Append(((long)action.Time.TotalMilliseconds).ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(((int)Math.Round(action.Position * 100)).ToString(CultureInfo.InvariantCulture))
                    .Append('\n');
            }

            string text = csv.ToString();
            string url = await HandyScriptUploader.Upload(ApiUrl, text);
            // The size is the text's UTF-8 byte count, and a null script name is sent empty; an
            // empty action list still uploads an empty text with size 0.
            await SendAsync($"syncPrepare?url={Uri.EscapeDataString(url)}&name={Uri.EscapeDataString(script.Name ?? string.Empty)}" +
                            $"&size={Encoding.UTF8.GetByteCount(text)}&timeout={SyncPrepareTimeout}");
        }

        /// <summary>
        /// Starts or pauses the Handy at the active source's current time.
        /// </summary>
        private async Task PlayAsync()
        {
            if (State != HandyState.Connected)
                return;

            // The server time at which the device should be at CurrentTime, estimated from the
            // local clock and the measured offset.
            long serverTime = LocalTime() + serverTimeOffset;
            await SendAsync($"syncPlay?play={(activePlayer.IsPlaying ? "true" : "false")}&serverTime={serverTime}" +
                            $"&time={(long)activePlayer.CurrentTime.TotalMilliseconds}");
        }

        /// <summary>
        /// Sends one command for the configured key; a reply with success false or not connected
        /// throws a HandyDeviceException.
        /// </summary>
        private async Task<HandyResponse> SendAsync(string command)
        {
            // Trimmed and escaped because the key forms a path segment of the request URL.
            string key = Uri.EscapeDataString(settings.HandyKey.Trim());
            string json = await client.GetStringAsync($"{ApiUrl}{key}/{command}");
            // GetStringAsync throws on a non-success HTTP status; a JSON null reply is turned into
            // a HandyDeviceException here.
            HandyResponse response = JsonConvert.DeserializeObject<HandyResponse>(json)
                                     ?? throw new HandyDeviceException("Empty reply to " + command);

            if (!response.success || !response.connected)
                throw new HandyDeviceException(response: response);

            return response;
        }

        /// <summary>
        /// Unix milliseconds in UTC, the base of both the offset measurement and PlayAsync's server
        /// time.
        /// </summary>
        private static long LocalTime() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
