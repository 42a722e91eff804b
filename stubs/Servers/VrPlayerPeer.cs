// Stands in for the VR video player on the same network as the phone: it signs in like the headset to get the
// account's funscript crypto key, plays a funscript at real speed and sends SyncPackets to the app's UDP 38887,
// answers the app's sync and funscript requests (the script encrypted, to TCP 38897), and sends CommandsStatus
// frames to TCP 38882.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarreTra.Stubs.Servers;

public sealed class VrPlayerOptions
{
    /// <summary>Where the app is.</summary>
    public IPAddress AppAddress { get; set; } = IPAddress.Loopback;
    public int SyncPort { get; set; } = 38887;
    public int FunscriptPort { get; set; } = 38897;
    public int CommandsPort { get; set; } = 38882;
    public TimeSpan SyncInterval { get; set; } = TimeSpan.FromMilliseconds(100);
    public string Login { get; set; } = "demo";
    /// <summary>Null or empty: Login is sent as a sign-in token.</summary>
    public string? Password { get; set; } = "demo-pass";
    /// <summary>The proxy to reach the sign-in service through; null: HttpClient.DefaultProxy.</summary>
    public Uri? Proxy { get; set; }
    public string ScriptFile { get; set; } = Path.Combine(ServersData.DataFolder, "scripts", "wave.funscript");
    /// <summary>Start paused at 0 instead of playing.</summary>
    public bool Paused { get; set; }
    /// <summary>Where to print what the player does; null: Console.Out.</summary>
    public TextWriter? Log { get; set; }
}

/// <summary>The CommandsStatus frame the player sends (CommandsReceiverV3 reads it).</summary>
public sealed record PlayerCommands(bool ReturnToBase, bool ManualMode, bool EdgingMode, bool ScriptPaused);

public sealed class VrPlayerPeer : IDisposable
{
    private readonly VrPlayerOptions options;
    private readonly TextWriter log;
    private readonly Socket udp = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly CancellationTokenSource stop = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly SemaphoreSlim commandsLock = new(1, 1);
    private readonly string script;
    private TcpClient? commands;
    private int sendingScript;
    private bool playing, stopped;
    private double basePosition, baseTime;

    public string CryptoKey { get; }
    public string ScriptName { get; }
    /// <summary>The script's length in seconds (its last action).</summary>
    public double Duration { get; }
    public int FunscriptsSent { get; private set; }

    private VrPlayerPeer(VrPlayerOptions options, string cryptoKey)
    {
        this.options = options;
        log = options.Log ?? Console.Out;
        CryptoKey = cryptoKey;
        ScriptName = Path.GetFileName(options.ScriptFile);
        script = File.ReadAllText(options.ScriptFile);
        using var json = JsonDocument.Parse(script);
        Duration = json.RootElement.GetProperty("actions").EnumerateArray().Select(a => a.GetProperty("at").GetDouble()).DefaultIfEmpty(0).Max() / 1000;
        playing = !options.Paused;
        udp.Bind(new IPEndPoint(IPAddress.Any, 0));
    }

    /// <summary>Signs in as options.Login through the proxy, then starts playing and sending.</summary>
    public static async Task<VrPlayerPeer> StartAsync(VrPlayerOptions options)
    {
        var peer = new VrPlayerPeer(options, await SignInAsync(options));
        peer.Print($"signed in as {options.Login}; playing {peer.ScriptName} ({peer.Duration:0.0} s); sync packets to {options.AppAddress}:{options.SyncPort} from UDP port {((IPEndPoint)peer.udp.LocalEndPoint!).Port}");
        _ = peer.SyncLoopAsync();
        _ = peer.ReceiveLoopAsync();
        return peer;
    }

    private static async Task<string> SignInAsync(VrPlayerOptions options)
    {
        using var handler = new HttpClientHandler();
        if (options.Proxy != null) handler.Proxy = new WebProxy(options.Proxy);
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        var form = new Dictionary<string, string>
        {
            ["proxy_ip"] = "127.0.0.1", ["uniqueId"] = "vr-player-stand-in", ["deviceName"] = "VR player stand-in", ["hmdType"] = "VrPlayer"
        };
        if (string.IsNullOrEmpty(options.Password)) form["token"] = options.Login;
        else { form["login"] = options.Login; form["password"] = options.Password; }
        var response = await http.PostAsync("https://auth-service.example/api_auth/login", new FormUrlEncodedContent(form));
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = json.RootElement;
        if (root.GetProperty("userStatus").GetInt32() != 1)
            throw new InvalidOperationException($"Sign-in refused: {root.GetProperty("status").GetString()} (userStatus {root.GetProperty("userStatus").GetInt32()})");
        return root.GetProperty("funscriptCryptoKey").GetString()!;
    }

    /// <summary>The playback position in seconds.</summary>
    public double Position { get { lock (clock) { Advance(); return basePosition; } } }

    public void Pause() { lock (clock) { Advance(); playing = false; } Print($"paused at {Position:0.00} s"); }

    /// <summary>Plays on (from the start after the end or a Stop), and sends sync packets again.</summary>
    public void Resume()
    {
        lock (clock)
        {
            Advance();
            if (stopped || basePosition >= Duration) basePosition = 0;
            stopped = false;
            playing = true;
        }
        Print($"playing from {Position:0.00} s");
    }

    public void Seek(double seconds) { lock (clock) { Advance(); basePosition = Math.Clamp(seconds, 0, Duration); } Print($"seek to {Position:0.00} s"); }

    /// <summary>Closes the video: no more sync packets, so the app loses the player after its timeout.</summary>
    public void Stop() { lock (clock) { stopped = true; playing = false; basePosition = 0; } Print("stopped"); }

    /// <summary>Sends one CommandsStatus frame on the kept commands connection (connecting again if the app closed it).</summary>
    public async Task SendCommandsAsync(PlayerCommands status)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(status);
        byte[] frame = [.. BitConverter.GetBytes(json.Length), .. json];
        await commandsLock.WaitAsync();
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    if (commands == null || (commands.Client.Poll(0, SelectMode.SelectRead) && commands.Client.Available == 0))
                    {
                        commands?.Dispose();
                        commands = new TcpClient();
                        await commands.ConnectAsync(new IPEndPoint(options.AppAddress, options.CommandsPort));
                    }
                    await commands.GetStream().WriteAsync(frame);
                    break;
                }
                catch (Exception) when (attempt == 0)
                {
                    commands?.Dispose();
                    commands = null;
                }
            }
        }
        finally { commandsLock.Release(); }
        Print($"commands sent to {options.AppAddress}:{options.CommandsPort}: {Encoding.UTF8.GetString(json)}");
    }

    /// <summary>The script text as the app's Decrypt reads it: Base64 of IV then AES-256-CBC cipher text, key SHA-256 of the crypto key.</summary>
    public static string Encrypt(string text, string cryptoKey)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(cryptoKey));
        aes.GenerateIV();
        byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV, PaddingMode.PKCS7);
        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }

    // Moves basePosition to now; at the end of the script it stays there, paused.
    private void Advance()
    {
        var now = clock.Elapsed.TotalSeconds;
        if (playing) basePosition += now - baseTime;
        baseTime = now;
        if (basePosition >= Duration) { basePosition = Duration; playing = false; }
    }

    private byte[] Packet(ushort key)
    {
        float position, speed;
        lock (clock) { Advance(); position = (float)basePosition; speed = playing ? 1f : 0f; }
        var packet = new byte[20];
        BitConverter.TryWriteBytes(packet.AsSpan(0), (ushort)1);
        BitConverter.TryWriteBytes(packet.AsSpan(2), key);
        BitConverter.TryWriteBytes(packet.AsSpan(4), DateTime.UtcNow.ToBinary());
        BitConverter.TryWriteBytes(packet.AsSpan(12), position);
        BitConverter.TryWriteBytes(packet.AsSpan(16), speed);
        return packet;
    }

    private async Task SyncLoopAsync()
    {
        using var timer = new PeriodicTimer(options.SyncInterval);
        var app = new IPEndPoint(options.AppAddress, options.SyncPort);
        try
        {
            do
            {
                bool send;
                lock (clock) send = !stopped;
                if (send)
                    try { await udp.SendToAsync(Packet(0), SocketFlags.None, app, stop.Token); }
                    catch (SocketException) { /* the app is not listening yet */ }
            } while (await timer.WaitForNextTickAsync(stop.Token));
        }
        catch (Exception) when (stop.IsCancellationRequested) { }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64];
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var received = await udp.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), stop.Token);
                if (received.ReceivedBytes != 3) continue;
                var key = BitConverter.ToUInt16(buffer, 1);
                bool live;
                lock (clock) live = !stopped;
                if (!live) continue;
                if (buffer[0] == 1)
                    await udp.SendToAsync(Packet(key), SocketFlags.None, received.RemoteEndPoint, stop.Token);
                else if (buffer[0] == 2 && Interlocked.CompareExchange(ref sendingScript, 1, 0) == 0)
                    _ = SendFunscriptAsync();
            }
            catch (Exception) when (stop.IsCancellationRequested) { return; }
            catch (SocketException) { await Task.Delay(50); }
        }
    }

    private async Task SendFunscriptAsync()
    {
        try
        {
            using var tcp = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            await tcp.ConnectAsync(new IPEndPoint(options.AppAddress, options.FunscriptPort), timeout.Token);
            var name = Encoding.UTF8.GetBytes(ScriptName);
            var body = Encoding.UTF8.GetBytes(Encrypt(script, CryptoKey));
            byte[] frame = [.. BitConverter.GetBytes(name.Length), .. name, .. BitConverter.GetBytes(body.Length), .. body];
            await tcp.GetStream().WriteAsync(frame, timeout.Token);
            FunscriptsSent++;
            Print($"funscript {ScriptName} sent encrypted to {options.AppAddress}:{options.FunscriptPort} ({frame.Length} bytes)");
        }
        catch (Exception e) { Print($"funscript not sent: {e.Message}"); }
        finally { Interlocked.Exchange(ref sendingScript, 0); }
    }

    private void Print(string line) { lock (log) log.WriteLine("[player] " + line); }

    public void Dispose()
    {
        stop.Cancel();
        udp.Dispose();
        commands?.Dispose();
    }
}
