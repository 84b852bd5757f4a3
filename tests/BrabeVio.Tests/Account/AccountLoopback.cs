using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BrabeVio.Services;
using BrabeVio.Services.Account;

namespace BrabeVio.Tests.Account;

/// <summary>One request as a loopback server saw it.</summary>
internal sealed record SeenRequest(string Method, string Path, string? Auth, string Body)
{
    public string Form(string name) => System.Web.HttpUtility.ParseQueryString(Body)[name] ?? "";
}

/// <summary>An HttpListener on 127.0.0.1 that answers each request with what the test's handler returns.</summary>
internal sealed class Loopback : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<SeenRequest, (int Status, string Body)> _handle;
    public List<SeenRequest> Seen { get; } = new();
    public Uri Base { get; }

    public Loopback(Func<SeenRequest, (int Status, string Body)> handle)
    {
        _handle = handle;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Base = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Base.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            using var reader = new StreamReader(context.Request.InputStream);
            var request = new SeenRequest(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
                context.Request.Headers["Authorization"], await reader.ReadToEndAsync());
            lock (Seen) Seen.Add(request);
            (int Status, string Body) answer;
            try { answer = _handle(request); }
            catch (Exception ex) { answer = (599, ex.Message); }

            context.Response.StatusCode = answer.Status;
            var bytes = Encoding.UTF8.GetBytes(answer.Body);
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>The credential store, kept in memory.</summary>
internal sealed class MemoryCredentials : ICredentialService
{
    public Dictionary<string, string> Stored { get; } = new();
    public string Read(string target) => Stored.GetValueOrDefault(target)!;
    public void Write(string target, string secret) => Stored[target] = secret;
    public void Delete(string target) => Stored.Remove(target);
}

/// <summary>
/// A sign-in realm under /realms/t/: discovery, device authorization, token (device code and
/// refresh grants, rotating refresh tokens) and end session.
/// </summary>
internal sealed class Realm : IDisposable
{
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public Loopback Server { get; }
    /// <summary>What the device-code polls get, in turn, before tokens are issued.</summary>
    public Queue<string> DevicePolls { get; } = new();
    public HashSet<string> LiveRefresh { get; } = new();
    public List<string> Ended { get; } = new();
    public List<TimeSpan> Waits { get; } = new();
    public int ExpiresIn { get; init; } = 3600;
    public int DeviceExpiresIn { get; init; } = 600;
    private int _issued;

    public Realm() => Server = new Loopback(Handle);

    public Uri Issuer => new(Server.Base, "realms/t/");
    public string Target => AccountSession.CredentialTargetFor(Issuer, TalsabexClient.ClientId);

    public static string AccessToken(int n) =>
        $"e30.{System.Buffers.Text.Base64Url.EncodeToString(Encoding.UTF8.GetBytes($"{{\"preferred_username\":\"ana\",\"n\":{n}}}"))}.sig";

    public AccountSession Session(MemoryCredentials credentials, bool staySignedIn = true, params string[] retired) =>
        new(new OidcClient(Http, Issuer, TalsabexClient.ClientId, TalsabexClient.Scope,
                (wait, _) => { Waits.Add(wait); return Task.CompletedTask; }),
            credentials, Target, () => staySignedIn, null, retired);

    public async Task<AccountSession> SignedInAsync(MemoryCredentials credentials)
    {
        var session = Session(credentials);
        var request = await session.BeginSignInAsync();
        await session.CompleteSignInAsync(request.Authorization);
        return session;
    }

    private (int, string) Handle(SeenRequest r) => r.Path switch
    {
        "/realms/t/.well-known/openid-configuration" => (200, Json(new
        {
            issuer = Issuer.AbsoluteUri,
            device_authorization_endpoint = Issuer + "device",
            token_endpoint = Issuer + "token",
            end_session_endpoint = Issuer + "logout",
        })),
        "/realms/t/device" => (200, Json(new
        {
            device_code = "dc-1",
            user_code = "ABCD-EFGH",
            verification_uri = $"https://{Issuer.Host}/realms/t/device",
            expires_in = DeviceExpiresIn,
            interval = 5,
        })),
        "/realms/t/token" when r.Form("grant_type") == OidcClient.DeviceCodeGrant && r.Form("device_code") == "dc-1" =>
            DevicePolls.TryDequeue(out var error) ? (400, Json(new { error })) : Issue(),
        "/realms/t/token" when r.Form("grant_type") == "refresh_token" && LiveRefresh.Remove(r.Form("refresh_token")) => Issue(),
        "/realms/t/token" => (400, Json(new { error = "invalid_grant", error_description = "Token is not active" })),
        "/realms/t/logout" => Logout(r.Form("refresh_token")),
        _ => (404, ""),
    };

    private (int, string) Issue()
    {
        _issued++;
        LiveRefresh.Add($"r{_issued}");
        return (200, Json(new { access_token = AccessToken(_issued), expires_in = ExpiresIn, refresh_token = $"r{_issued}" }));
    }

    private (int, string) Logout(string refresh)
    {
        Ended.Add(refresh);
        return (204, "");
    }

    public static string Json(object value) => JsonSerializer.Serialize(value);

    public void Dispose() => Server.Dispose();
}

/// <summary>A session signed in through the realm, and AccountApi against a loopback API.</summary>
internal sealed class SignedIn : IDisposable
{
    public Realm Realm { get; } = new();
    public MemoryCredentials Credentials { get; } = new();
    public AccountSession Session { get; private set; } = null!;
    public Loopback Server { get; private set; } = null!;
    public AccountApi Api { get; private set; } = null!;

    public static async Task<SignedIn> StartAsync(Func<SeenRequest, (int Status, string Body)> api)
    {
        var signedIn = new SignedIn();
        signedIn.Session = await signedIn.Realm.SignedInAsync(signedIn.Credentials);
        signedIn.Server = new Loopback(api);
        signedIn.Api = new AccountApi(Realm.Http, signedIn.Server.Base, signedIn.Session);
        return signedIn;
    }

    public void Dispose()
    {
        Realm.Dispose();
        Server?.Dispose();
    }
}
