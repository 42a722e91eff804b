// Stands in for the sign-in service, https://auth-service.example/api_auth/login, that Session calls:
// checks a password, a sign-in token or a saved session against its accounts and answers ApiLoginResponse.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;

namespace GarreTra.Stubs.Servers;

/// <summary>One sign-in as the service saw it.</summary>
public sealed record SignIn(string Kind, string? Login, string? ProxyIp, string? HmdType, int Access);

internal sealed class AuthService
{
    private readonly List<Account> accounts;
    private readonly ConcurrentDictionary<string, Account> sessions = new();      // sessionID -> account
    private readonly ConcurrentDictionary<string, Account> savedSessions = new(); // slrSessionId -> account
    private readonly ConcurrentDictionary<string, bool> premium = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<SignIn> signIns = new();
    private readonly Action<string> log;

    public AuthService(ServersData data, Action<string> log) => (accounts, this.log) = (data.Accounts, log);

    public IReadOnlyList<SignIn> SignIns { get { lock (signIns) return signIns.ToList(); } }

    public void MakePremium(string login, bool isPremium) =>
        premium[Find(login)?.Login ?? throw new ArgumentException($"No account '{login}'")] = isPremium;

    /// <summary>The account a sessionID (the Bearer token of the catalogue) was issued to, or null.</summary>
    public Account? BySession(string? sessionId) =>
        sessionId != null && sessions.TryGetValue(sessionId, out var account) ? account : null;

    /// <summary>Issues a new sessionID to the account, as each successful sign-in does.</summary>
    public string IssueSession(string login)
    {
        var account = Find(login) ?? throw new ArgumentException($"No account '{login}'");
        var id = Guid.NewGuid().ToString("N");
        sessions[id] = account;
        return id;
    }

    private Account? Find(string? login) =>
        accounts.FirstOrDefault(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));

    public async Task<IResult> LoginAsync(HttpRequest request)
    {
        var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        string? Field(string name) => form.TryGetValue(name, out var v) ? v.ToString() : null;

        string kind;
        Account? account;
        if (Field("login") is { } login)
        {
            kind = "password";
            account = Find(login);
            if (account != null && account.Password != Field("password")) account = null;
        }
        else if (Field("token") is { } token)
        {
            kind = "token";
            account = accounts.FirstOrDefault(a => a.Token.Length > 0 && a.Token == token);
        }
        else if (Field("sessionId") is { } saved)
        {
            kind = "session";
            account = savedSessions.TryGetValue(saved, out var a) ? a : null;
        }
        else
        {
            kind = "none";
            account = null;
        }

        object answer;
        int userStatus, access = 0;
        if (account == null)
        {
            userStatus = 0;
            answer = new { code = 401, status = kind switch
            {
                "password" => "Wrong login or password",
                "token" => "Token is invalid or expired",
                "session" => "Session is invalid or expired",
                _ => "No credentials given"
            }, userStatus };
        }
        else if (account.Status != 1)
        {
            userStatus = account.Status;
            answer = new { code = 403, status = "Account is not active", userName = account.UserName, userStatus };
        }
        else
        {
            userStatus = 1;
            access = premium.TryGetValue(account.Login, out var paid) && paid ? 1 : 0;
            var slrSessionId = kind == "session" ? Field("sessionId")! : Guid.NewGuid().ToString("N");
            savedSessions[slrSessionId] = account;
            answer = new
            {
                code = 200,
                status = access == 1 ? "OK" : "OK, no premium access",
                userName = account.UserName,
                sessionID = IssueSession(account.Login),
                userStatus,
                access,
                funscriptCryptoKey = account.CryptoKey,
                slrSessionId
            };
        }

        var signIn = new SignIn(kind, account?.Login, Field("proxy_ip"), Field("hmdType"), access);
        lock (signIns) signIns.Add(signIn);
        log($"sign-in by {kind} as {account?.Login ?? "(no account)"} from proxy_ip {signIn.ProxyIp} ({signIn.HmdType}): userStatus {userStatus}, access {access}");
        return Results.Json(answer);
    }
}
