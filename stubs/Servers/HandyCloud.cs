// Stands in for the Handy cloud API v1, https://www.handyfeeling.com/api/v1/{connectionKey}/{command}, that
// HandyDeviceController calls, with one simulated Handy per known connection key.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;

namespace GarreTra.Stubs.Servers;

/// <summary>The state of one simulated Handy, as the cloud API left it.</summary>
public sealed class HandyDevice
{
    /// <summary>DeviceWorkMode as an integer: Off 0, Automatic 1, Position 2, Calibration 3, Sync 4.</summary>
    public int Mode { get; internal set; }
    public bool Playing { get; internal set; }
    public string? ScriptUrl { get; internal set; }
    public string? ScriptName { get; internal set; }
    /// <summary>The prepared script's points, (ms, position).</summary>
    public IReadOnlyList<(long At, int Position)>? Script { get; internal set; }
}

internal sealed class HandyCloud(ServersData data, FileStore store)
{
    private readonly ConcurrentDictionary<string, HandyDevice> devices = new(
        data.Handy.Devices.ToDictionary(d => d.Key, d => new HandyDevice()));

    public HandyDevice? Get(string key) => devices.TryGetValue(key, out var d) ? d : null;

    public IResult Handle(string key, string command, HttpRequest request)
    {
        if (Get(key) is not { } device)
            return Results.Json(new { cmd = command, connected = false, success = false, error = "Machine not connected" });

        string? Query(string name) => request.Query.TryGetValue(name, out var v) ? v.ToString() : null;
        object Fail(string error) => new { cmd = command, connected = true, success = false, error };
        lock (device)
        {
            object answer = command switch
            {
                "getStatus" => new { cmd = command, connected = true, success = true, mode = device.Mode, playing = device.Playing },
                "getServerTime" => new { cmd = command, connected = true, success = true, serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                "setMode" => int.TryParse(Query("mode"), out var mode) && mode is >= 0 and <= 4
                    ? SetMode(device, mode, command)
                    : Fail($"Invalid mode '{Query("mode")}'"),
                "syncPrepare" => Prepare(device, Query("url"), Query("name"), command) ?? Fail($"Could not download or read the script at '{Query("url")}'"),
                "syncPlay" => device.Script == null
                    ? Fail("No script prepared")
                    : bool.TryParse(Query("play"), out var play)
                        ? Play(device, play, command)
                        : Fail($"Invalid play '{Query("play")}'"),
                _ => Fail($"Unknown command '{command}'")
            };
            return Results.Json(answer);
        }
    }

    private static object SetMode(HandyDevice device, int mode, string command)
    {
        device.Mode = mode;
        if (mode != 4) device.Playing = false;
        return new { cmd = command, connected = true, success = true, mode };
    }

    private static object Play(HandyDevice device, bool play, string command)
    {
        device.Playing = play;
        return new { cmd = command, connected = true, success = true, playing = play };
    }

    /// <summary>Fetches the CSV from the store stand-in and keeps it when every line reads as "ms,position".</summary>
    private object? Prepare(HandyDevice device, string? url, string? name, string command)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "rest.s3for.me"
            || store.Get(Uri.UnescapeDataString(uri.AbsolutePath)) is not { } body)
            return null;
        var points = new List<(long, int)>();
        foreach (var raw in System.Text.Encoding.UTF8.GetString(body).Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var cells = line.Split(',');
            if (cells.Length != 2 || !long.TryParse(cells[0], out var at) || !int.TryParse(cells[1], out var pos) || pos is < 0 or > 100)
                return null;
            points.Add((at, pos));
        }
        if (points.Count == 0) return null;
        device.Script = points;
        device.ScriptUrl = url;
        device.ScriptName = name;
        device.Playing = false;
        return new { cmd = command, connected = true, success = true };
    }
}
