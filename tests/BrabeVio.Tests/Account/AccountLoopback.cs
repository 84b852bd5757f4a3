/*
 * In-memory fakes for the account tests. MemoryCredentials keeps secrets in a dictionary; Realm
 * serves a sign-in realm on a Loopback server and records refreshes, logouts and poll waits;
 * SignedIn signs a session in through a Realm and then points AccountApi at a second loopback
 * server. Realm numbers what it issues: each issue bumps a counter n, answers with access token n
 * and refresh token "r{n}", and marks that refresh token live. A refresh grant succeeds only by
 * removing a live token, so each refresh token works once and the stored one rotates.
 */
using System.Text;
using System.Text.Json;
using BrabeVio.Services;
using BrabeVio.Services.Account;

namespace BrabeVio.Tests.Account;

/// <summary>The credential store, kept in memory.</summary>
internal sealed class MemoryCredentials : ICredentialService
{
    public Dictionary<string, string> Stored { get; } = new();
    /// <summary>
    /// A target with no entry reads as null, as the dictionary's default for strings.
    /// </summary>
    public string Read(string target) => Stored.GetValueOrDefault(target)!;
    public void Write(string target, string secret) => Stored[target] = secret;
    /// <summary>
    /// Deleting a target that is not stored does nothing.
    /// </summary>
    public void Delete(string target) => Stored.Remove(target);
}

/// <summary>
/// A sign-in realm under /realms/t/: discovery, device authorization, token (device code and
/// refresh grants, rotating refresh tokens) and end session.
/// </summary>
internal sealed class Realm : IDisposable
{
    /// <summary>
    /// One client serves both realm and API calls; the 10-second timeout makes a loopback that
    /// never answers fail the test instead of hanging it.
    /// </summary>
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public Loopback Server { get; }
    /// <summary>What the device-code polls get, in turn, before tokens are issued.</summary>
    public Queue<string> DevicePolls { get; } = new();
    /// <summary>
    /// Refresh tokens the realm still accepts; tests add "stored" to seed one or clear the set to
    /// make every refresh fail.
    /// </summary>
    public HashSet<string> LiveRefresh { get; } = new();
    /// <summary>
    /// Refresh tokens sent to the logout endpoint, in order.
    /// </summary>
    public List<string> Ended { get; } = new();
    /// <summary>
    /// The delays the OIDC client asked for between device polls, recorded here instead of waited.
    /// </summary>
    public List<TimeSpan> Waits { get; } = new();
    /// <summary>
    /// Seconds sent as expires_in for issued access tokens and for the device code.
    /// </summary>
    public int ExpiresIn { get; init; } = 3600;
    public int DeviceExpiresIn { get; init; } = 600;
    /// <summary>
    /// How many token sets were issued so far; it gives the n in each token.
    /// </summary>
    private int _issued;

    public Realm() => Server = new Loopback(Handle);

    /// <summary>
    /// The issuer ends in a slash, so Issuer + "device" and the other endpoints land under
    /// realms/t/.
    /// </summary>
    public Uri Issuer => new(Server.Base, "realms/t/");
    /// <summary>
    /// The credential key for this issuer and client, the same one the session stores its refresh
    /// token under.
    /// </summary>
    public string Target => AccountSession.CredentialTargetFor(Issuer, TalsabexClient.ClientId);

    /// <summary>
    /// A three-part token whose middle part is base64url JSON holding preferred_username "ana" and
    /// n, so tokens differ by issue order while the first and last parts stay fixed.
    /// </summary>
    public static string AccessToken(int n) =>
        $"e30.{System.Buffers.Text.Base64Url.EncodeToString(Encoding.UTF8.GetBytes($"{{\"preferred_username\":\"ana\",\"n\":{n}}}"))}.sig";

    /// <summary>
    /// The wait delegate records each wait and completes at once, so device polling runs without
    /// delay; staySignedIn is read through a lambda and retired names credential targets the
    /// session may sweep.
    /// </summary>
    public AccountSession Session(MemoryCredentials credentials, bool staySignedIn = true, params string[] retired) =>
        new(new OidcClient(Http, Issuer, TalsabexClient.ClientId, TalsabexClient.Scope,
                (wait, _) => { Waits.Add(wait); return Task.CompletedTask; }),
            credentials, Target, () => staySignedIn, null, retired);

    public async Task<AccountSession> SignedInAsync(MemoryCredentials credentials)
    {
        var session = Session(credentials);
        await SignInAsync(session);
        return session;
    }

    /// <summary>A device sign-in of the session, which the realm grants at the first poll.</summary>
    public static async Task SignInAsync(AccountSession session)
    {
        var request = await session.BeginSignInAsync();
        await session.CompleteSignInAsync(request.Authorization);
    }

    /// <summary>
    /// Requests are told apart by path and, for the token endpoint, by form fields; a device-code
    /// poll takes the next queued error and is issued tokens once the queue is empty.
    /// </summary>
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

    /// <summary>
    /// The first call answers with access token 1 and refresh token r1 and makes r1 live; the
    /// second gives token 2 and r2.
    /// </summary>
    private (int, string) Issue()
    {
        _issued++;
        LiveRefresh.Add($"r{_issued}");
        return (200, Json(new { access_token = AccessToken(_issued), expires_in = ExpiresIn, refresh_token = $"r{_issued}" }));
    }

    /// <summary>
    /// Records which refresh token ended its session and answers 204 with no body.
    /// </summary>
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
    /// <summary>
    /// Realm and credentials exist from construction; Session, Server and Api are set by
    /// StartAsync.
    /// </summary>
    public Realm Realm { get; } = new();
    public MemoryCredentials Credentials { get; } = new();
    public AccountSession Session { get; private set; } = null!;
    public Loopback Server { get; private set; } = null!;
    public AccountApi Api { get; private set; } = null!;

    /// <summary>The profile GET /me answers with.</summary>
    public static string Profile(string displayName, string id = "6f1c2d3e-0000-4000-8000-000000000001") => Realm.Json(new
    {
        id,
        username = "ana",
        display_name = displayName,
        email = "ana@example.org",
        email_verified = true,
        created_at = "2024-03-01T10:00:00Z",
        last_seen_at = "2026-01-02T10:00:00Z",
    });

    /// <summary>
    /// Sign-in runs before the API server starts, so it spends the realm's first issue: the API
    /// sees access token 1 and r1 is stored, until a refresh issues token 2.
    /// </summary>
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
