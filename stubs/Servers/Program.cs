// Stands in for the servers and the VR player as programs, the command line of both:
//   dotnet run --project stubs/Servers [-- --port N]        the servers behind the proxy (default port 38080)
//   dotnet run --project stubs/Servers -- player [options]  the VR player peer
using System.Net;
using System.Runtime.InteropServices;
using GarreTra.Stubs.Servers;

using var stop = new CancellationTokenSource();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });

var player = args.Length > 0 && args[0] == "player";
var options = new Dictionary<string, string>();
for (var i = player ? 1 : 0; i < args.Length; i++)
{
    if (!args[i].StartsWith("--")) { Console.Error.WriteLine($"Unexpected argument '{args[i]}'"); return 2; }
    options[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
}
string Option(string name, string fallback) => options.TryGetValue(name, out var v) ? v : fallback;

if (!player)
{
    await using var servers = await StubServers.StartAsync(int.Parse(Option("port", StubServers.DefaultProxyPort.ToString())));
    var proxy = $"http://127.0.0.1:{servers.ProxyPort}";
    Console.WriteLine($"""
        GarreTra servers stand-in: auth-service.example, api.garretra.com, garretra.com, rest.s3for.me, www.handyfeeling.com
          proxy:  {proxy}   (for the app: HTTPS_PROXY={proxy})
          CA:     {servers.CaFile}   (curl -x {proxy} --cacert {servers.CaFile} https://...; .NET trusts it through the user's Root store)
        Ctrl+C stops it.
        """);
    try { await Task.Delay(Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }
    return 0;
}

var playerOptions = new VrPlayerOptions
{
    AppAddress = IPAddress.Parse(Option("app", "127.0.0.1")),
    Proxy = new Uri(Option("proxy", $"http://127.0.0.1:{StubServers.DefaultProxyPort}")),
    Login = Option("token", Option("login", "demo")),
    Password = options.ContainsKey("token") ? null : Option("password", "demo-pass"),
    ScriptFile = Option("script", new VrPlayerOptions().ScriptFile),
    SyncInterval = TimeSpan.FromMilliseconds(int.Parse(Option("interval", "100"))),
    Paused = options.ContainsKey("paused"),
};
using var peer = await VrPlayerPeer.StartAsync(playerOptions);
Console.WriteLine("Commands on standard input: pause | resume | seek SECONDS | stop | commands RTB MANUAL EDGING PAUSED (0/1) | quit");
var input = Task.Run(async () =>
{
    while (await Console.In.ReadLineAsync() is { } line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case "pause": peer.Pause(); break;
                case "resume": peer.Resume(); break;
                case "stop": peer.Stop(); break;
                case "seek": peer.Seek(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)); break;
                case "commands":
                    bool Flag(int i) => words[i] is "1" or "true";
                    await peer.SendCommandsAsync(new PlayerCommands(Flag(1), Flag(2), Flag(3), Flag(4)));
                    break;
                case "quit": stop.Cancel(); return;
                case null: break;
                default: Console.WriteLine($"Unknown command '{line}'"); break;
            }
        }
        catch (Exception e) { Console.WriteLine($"'{line}' failed: {e.Message}"); }
    }
});
try { await Task.Delay(Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }
return 0;
