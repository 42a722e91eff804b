// Stands in for the internet between the phone and the servers: an HTTP CONNECT proxy on 127.0.0.1 that
// tunnels every host name to the one local HTTPS listener holding all the stand-in hosts.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GarreTra.Stubs.Servers;

internal sealed class ConnectProxy : IAsyncDisposable
{
    private readonly TcpListener listener;
    private readonly int httpsPort;
    private readonly Action<string> log;
    private readonly CancellationTokenSource stop = new();
    private readonly Task acceptLoop;

    public int Port { get; }

    public ConnectProxy(int port, int httpsPort, Action<string> log)
    {
        this.httpsPort = httpsPort;
        this.log = log;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        acceptLoop = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) { return; }
            _ = TunnelAsync(client);
        }
    }

    private async Task TunnelAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var down = client.GetStream();
                var head = await ReadHeadAsync(down);
                var parts = head.Split(' ');
                if (parts.Length < 3 || parts[0] != "CONNECT")
                {
                    log($"proxy: refused '{head}' (only CONNECT is served)");
                    await down.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), stop.Token);
                    return;
                }
                // The host and port named in the CONNECT line are never used: every tunnel goes to
                // the local HTTPS listener on httpsPort, whereas the real network would reach the
                // host the client asked for.
                using var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, httpsPort, stop.Token);
                var up = upstream.GetStream();
                await down.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"), stop.Token);
                var toServer = Pipe(down, up, upstream.Client);
                var toClient = Pipe(up, down, client.Client);
                await Task.WhenAll(toServer, toClient);
            }
            catch (Exception) { /* the tunnel ends with either side */ }
        }
    }

    private async Task Pipe(Stream from, Stream to, Socket toSocket)
    {
        try
        {
            await from.CopyToAsync(to, stop.Token);
            toSocket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception) { toSocket.Close(); }
    }

    /// <summary>Reads the request line and headers, up to the blank line; returns the request line.</summary>
    private async Task<string> ReadHeadAsync(Stream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 16384)
        {
            if (await stream.ReadAsync(one, stop.Token) == 0) break;
            head.Add(one[0]);
            if (head.Count >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r') break;
        }
        var text = Encoding.ASCII.GetString(head.ToArray());
        return text.Split("\r\n")[0];
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Stop();
        await acceptLoop;
    }
}
