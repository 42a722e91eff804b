// Stands in for the outside HTTPS servers GarreTra calls: auth-service.example, api.garretra.com and
// garretra.com, rest.s3for.me and www.handyfeeling.com, all on one local Kestrel HTTPS listener behind a
// CONNECT proxy on 127.0.0.1. The app reaches them unchanged through the standard proxy setting.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GarreTra.Stubs.Servers;

public sealed class StubServers : IAsyncDisposable
{
    public const int DefaultProxyPort = 38080;

    private readonly WebApplication app;
    private readonly ConnectProxy proxy;
    private readonly AuthService auth;
    private readonly FileStore store;
    private readonly HandyCloud handy;
    private readonly CertificateAuthority ca;

    private StubServers(WebApplication app, ConnectProxy proxy, AuthService auth, FileStore store, HandyCloud handy, CertificateAuthority ca)
    {
        this.app = app;
        this.proxy = proxy;
        this.auth = auth;
        this.store = store;
        this.handy = handy;
        this.ca = ca;
    }

    /// <summary>The proxy to set as HttpClient.DefaultProxy (tests) or HTTPS_PROXY (a run).</summary>
    public Uri ProxyUri => new($"http://127.0.0.1:{proxy.Port}");
    public int ProxyPort => proxy.Port;
    /// <summary>The stand-in CA as PEM, for curl --cacert; .NET trusts it through the CurrentUser Root store.</summary>
    public string CaFile => ca.CaFile;

    /// <summary>Every sign-in the sign-in service answered, in order.</summary>
    public IReadOnlyList<SignIn> SignIns => auth.SignIns;
    /// <summary>Gives an account premium access (access 1) for its later sign-ins, or takes it away.</summary>
    public void MakePremium(string login, bool premium = true) => auth.MakePremium(login, premium);
    /// <summary>A new sessionID for the account, as when the user signs in on the web site (the auth_jwt cookie).</summary>
    public string IssueSessionId(string login) => auth.IssueSession(login);

    /// <summary>The files the store keeps, by path "/{bucket}/{key}".</summary>
    public IReadOnlyDictionary<string, byte[]> StoredFiles => store.Files;

    /// <summary>The simulated Handy for a connection key, or null for a key the cloud does not know.</summary>
    public HandyDevice? GetHandy(string key) => handy.Get(key);

    /// <summary>Starts the hosts and the proxy (port 0: a free one). Each request served is written to the console.</summary>
    public static async Task<StubServers> StartAsync(int proxyPort = 0)
    {
        var log = Console.Out;
        void Log(string line) { lock (log) log.WriteLine("[servers] " + line); }

        var ca = new CertificateAuthority();
        var data = ServersData.Load();
        var auth = new AuthService(data, Log);
        var store = new FileStore(data);
        var handy = new HandyCloud(data, store);
        var catalogue = new ScriptCatalogue(data, auth);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0,
            l => l.UseHttps(h => h.ServerCertificateSelector = (_, name) => ca.For(string.IsNullOrEmpty(name) ? "localhost" : name))));
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            await next(context);
            var r = context.Request;
            Log($"{r.Method} https://{r.Host}{r.Path}{r.QueryString} -> {context.Response.StatusCode}");
        });
        app.MapPost("/api_auth/login", auth.LoginAsync).RequireHost("auth-service.example");
        app.MapPost("/api_scripts/getListByScene", catalogue.GetListBySceneAsync).RequireHost("api.garretra.com");
        app.MapGet("/scripts/{file}", catalogue.GetScript).RequireHost("garretra.com");
        app.MapPut("/{bucket}/{**key}", store.PutAsync).RequireHost("rest.s3for.me");
        app.MapGet("/api/v1/{key}/{command}", (string key, string command, HttpRequest r) => handy.Handle(key, command, r))
            .RequireHost("www.handyfeeling.com");

        await app.StartAsync();
        var httpsPort = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        ConnectProxy proxy;
        try { proxy = new ConnectProxy(proxyPort, httpsPort, Log); }
        catch { await app.DisposeAsync(); throw; }
        return new StubServers(app, proxy, auth, store, handy, ca);
    }

    public async ValueTask DisposeAsync()
    {
        await proxy.DisposeAsync();
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
