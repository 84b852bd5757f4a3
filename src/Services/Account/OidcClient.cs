/*
 * Talks to an OpenID Connect realm's discovery, device-authorization, token and end-session
 * endpoints, turning each HTTP exchange into either a value or an exception. Every public call
 * first gets the discovery document through GetDiscoveryAsync, which fetches it once, caches it
 * and requires its issuer to match the configured realm. Every request passes through SendAsync,
 * which sorts replies three ways: a 2xx answer carries JSON, an OAuth error object becomes an
 * Answer with Error set, and anything else is thrown. Refusals therefore reach callers as outcome
 * records, while timeouts, 5xx statuses and malformed bodies arrive as HttpRequestException or
 * OidcProtocolException.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace BrabeVio.Services.Account;

/// <summary>
/// Speaks the realm's OpenID Connect endpoints directly.
///
/// The realm publishes its own endpoints, so nothing here names a path. What the launcher
/// keeps is the issuer and the client's id. The discovery document is fetched once and
/// its <c>issuer</c> must be the realm itself.
///
/// Sign-in uses the device authorization grant: the user approves the launcher on the
/// realm's own page while the launcher polls for the answer.
/// </summary>
public sealed class OidcClient : IOidcClient
{
    /// <summary>RFC 8628 §3.4</summary>
    public const string DeviceCodeGrant = "urn:ietf:params:oauth:grant-type:device_code";

    /// <summary>RFC 8628 §3.5: "add 5 seconds to the current polling interval".</summary>
    public static readonly TimeSpan SlowDownStep = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Used when the device authorization answer has no numeric interval.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(5);

    private readonly HttpClient _http;
    private readonly Uri _realm;
    private readonly string _clientId;
    private readonly string _scope;
    /// <summary>
    /// Every wait between device polls goes through this, so a test can pass a delay that returns
    /// at once; it defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Stays null until the first fetch succeeds, then is reused for the client's lifetime; a
    /// failed fetch leaves it null so the next call tries again.
    /// </summary>
    private OidcDiscovery? _discovery;
    private readonly SemaphoreSlim _discoveryGate = new(1, 1);

    public OidcClient(HttpClient http, Uri realm, string clientId, string scope,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _http = http;
        _realm = realm.AbsoluteUri.EndsWith('/') ? realm : new Uri(realm.AbsoluteUri + "/");
        _clientId = clientId;
        _scope = scope;
        _delay = delay ?? Task.Delay;
    }

    /// <remarks>
    /// RFC 8414 §3: the document is served under the issuer, wherever the issuer
    /// points.
    /// </remarks>
    public async Task<OidcDiscovery> GetDiscoveryAsync(CancellationToken ct = default)
    {
        // Lock-free fast path; once cached, the discovery document is returned without touching
        // the gate.
        if (_discovery is not null) return _discovery;

        await _discoveryGate.WaitAsync(ct);
        // Rechecked under the gate so concurrent first callers share a single fetch instead of
        // each sending one.
        try { return _discovery ??= await FetchDiscoveryAsync(ct); }
        finally { _discoveryGate.Release(); }
    }

    private async Task<OidcDiscovery> FetchDiscoveryAsync(CancellationToken ct)
    {
        var url = new Uri(_realm, ".well-known/openid-configuration");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        var answer = await SendAsync(request, expectObject: true, ct);
        // Here an OAuth error object also counts as a failure, because no refusal is a valid
        // discovery answer.
        if (!answer.IsSuccess)
            throw new OidcProtocolException($"{url} answered {(int)answer.Status} {answer.Error}, not a discovery document.");

        var root = answer.Json!.Value;
        var issuer = RequiredUri(root, "issuer", url);

        if (!string.Equals(issuer.AbsoluteUri.TrimEnd('/'), _realm.AbsoluteUri.TrimEnd('/'), StringComparison.Ordinal))
            throw new OidcProtocolException($"{url} names the issuer {issuer}, not {_realm}.");

        // All three endpoints are required; a realm that lacks any of them fails discovery as a
        // whole.
        var deviceAuthorizationEndpoint = RequiredUri(root, "device_authorization_endpoint", url);
        var tokenEndpoint = RequiredUri(root, "token_endpoint", url);
        var endSessionEndpoint = RequiredUri(root, "end_session_endpoint", url);

        return new OidcDiscovery(issuer, deviceAuthorizationEndpoint, tokenEndpoint, endSessionEndpoint);
    }

    public async Task<DeviceRequest> RequestDeviceAuthorizationAsync(CancellationToken ct = default)
    {
        var discovery = await GetDiscoveryAsync(ct);
        var answer = await PostFormAsync(discovery.DeviceAuthorizationEndpoint, expectObject: true, ct,
            ("client_id", _clientId), ("scope", _scope));
        // A refusal carries only the error code, not its description, and no authorization.
        if (!answer.IsSuccess)
            return new DeviceRequest(null, answer.Error);

        var root = answer.Json!.Value;
        var endpoint = discovery.DeviceAuthorizationEndpoint;

        var deviceCode = RequiredString(root, "device_code", endpoint);
        var userCode = RequiredString(root, "user_code", endpoint);

        // The verification page must be an https page on the realm's own host.
        var verification = RealmPage(RequiredString(root, "verification_uri", endpoint), "verification_uri", endpoint);

        // The prefilled link is optional, but when present it faces the same https and host check
        // as verification_uri.
        var complete = OptionalString(root, "verification_uri_complete");
        return new DeviceRequest(new DeviceAuthorization(
            DeviceCode: deviceCode,
            UserCode: userCode,
            VerificationUri: verification,
            VerificationUriComplete: complete is null ? null : RealmPage(complete, "verification_uri_complete", endpoint),
            ExpiresIn: TimeSpan.FromSeconds(RequiredInt(root, "expires_in", endpoint)),
            Interval: root.TryGetProperty("interval", out var interval) && interval.ValueKind == JsonValueKind.Number
                ? TimeSpan.FromSeconds(interval.GetInt32())
                : DefaultInterval),
            null);
    }

    /// <remarks>
    /// RFC 8628 §3.5: every poll is a full <c>POST</c> to the token endpoint, at most
    /// once per <c>interval</c>, and the refusal for polling too soon adds five seconds to it.
    /// </remarks>
    public async Task<DevicePollOutcome> PollForTokenAsync(DeviceAuthorization authorization,
        CancellationToken ct = default)
    {
        // Waited time sums only the delays, not request time. With ExpiresIn 600 s and interval 5
        // s and no slow_down, the loop polls at most 120 times before reporting Expired.
        var discovery = await GetDiscoveryAsync(ct);
        var interval = authorization.Interval;
        var waited = TimeSpan.Zero;

        while (true)
        {
            if (waited >= authorization.ExpiresIn)
                return new DevicePollOutcome(DevicePollStatus.Expired, null, "expired_token");

            // The delay comes before the first poll as well, so the token endpoint is never asked
            // before one interval has passed.
            await _delay(interval, ct);
            waited += interval;

            var answer = await PostFormAsync(discovery.TokenEndpoint, expectObject: true, ct,
                ("grant_type", DeviceCodeGrant),
                ("device_code", authorization.DeviceCode),
                ("client_id", _clientId));

            if (answer.IsSuccess)
                return new DevicePollOutcome(DevicePollStatus.SignedIn,
                    ReadTokens(answer.Json!.Value, discovery.TokenEndpoint), null);

            // Error is always non-null here, since IsSuccess is defined as Error being null.
            switch (answer.Error)
            {
                case "authorization_pending":
                    continue;
                case "slow_down":
                    // The increase persists for the rest of the loop: after two slow_down answers
                    // a 5 s interval has become 15 s.
                    interval += SlowDownStep;
                    continue;
                case "expired_token":
                    return new DevicePollOutcome(DevicePollStatus.Expired, null, answer.Error);
                case "access_denied":
                    return new DevicePollOutcome(DevicePollStatus.Denied, null, answer.Error);
                default:
                    // “invalid_grant”, “invalid_client” and the rest mean polling again
                    // changes nothing.
                    return new DevicePollOutcome(DevicePollStatus.Refused, null, answer.Describe());
            }
        }
    }

    /// <remarks>
    /// RFC 6749 §6: a refused refresh token is how the session learns it has ended;
    /// that is an answer, not an exception.
    /// </remarks>
    public async Task<RefreshOutcome> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        var discovery = await GetDiscoveryAsync(ct);
        var answer = await PostFormAsync(discovery.TokenEndpoint, expectObject: true, ct,
            ("grant_type", "refresh_token"),
            ("refresh_token", refreshToken),
            ("client_id", _clientId));

        // Any OAuth error from the token endpoint comes back as a value with the described error;
        // only transport and format faults throw.
        return answer.IsSuccess
            ? new RefreshOutcome(ReadTokens(answer.Json!.Value, discovery.TokenEndpoint), null)
            : new RefreshOutcome(null, answer.Describe());
    }

    public async Task<LogoutOutcome> LogoutAsync(string refreshToken, CancellationToken ct = default)
    {
        var discovery = await GetDiscoveryAsync(ct);
        // expectObject is false because an end-session answer may succeed with an empty body; a
        // non-empty success body must still parse as JSON.
        var answer = await PostFormAsync(discovery.EndSessionEndpoint, expectObject: false, ct,
            ("client_id", _clientId),
            ("refresh_token", refreshToken));

        return answer.IsSuccess ? new LogoutOutcome(true) : new LogoutOutcome(false, answer.Describe());
    }

    private static TokenSet ReadTokens(JsonElement root, Uri endpoint)
    {
        var accessToken = RequiredString(root, "access_token", endpoint);
        // The refresh token is optional here; ExpiresIn must be a whole number of seconds or the
        // answer is rejected.
        return new TokenSet(
            AccessToken: accessToken,
            ExpiresIn: TimeSpan.FromSeconds(RequiredInt(root, "expires_in", endpoint)),
            RefreshToken: OptionalString(root, "refresh_token"),
            Username: ReadUsername(accessToken));
    }

    /// <remarks>
    /// Only the payload segment is read and never the signature. The
    /// <c>preferred_username</c> claim is only shown — no decision rests on it.
    /// </remarks>
    internal static string ReadUsername(string accessToken)
    {
        var parts = accessToken.Split('.');
        // A JWT has exactly three dot-separated parts, so "a.b" or "a.b.c.d" is refused before any
        // decoding.
        if (parts.Length != 3)
            throw new OidcProtocolException("The realm's access token is not a JWT.");

        string preferredUsername;
        try
        {
            // Base64Url decoding throws FormatException on bad characters, which the filter below
            // turns into a protocol exception along with JSON parse errors.
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            preferredUsername = payload.RootElement.TryGetProperty("preferred_username", out var name)
                && name.ValueKind == JsonValueKind.String ? name.GetString()! : "";
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            throw new OidcProtocolException("The realm's access token has a payload that is not JSON.", ex);
        }

        // An absent or non-string claim was turned into "" above, so both cases end up in this one
        // rejection.
        if (string.IsNullOrEmpty(preferredUsername))
            throw new OidcProtocolException("The realm's access token carries no preferred_username; " +
                                            "the talsabex-launcher client's mappers put it there.");

        return preferredUsername;
    }

    /// <remarks>
    /// RFC 8628 §5.2 and RFC 6749 §5.2 both answer a refused request with a JSON
    /// error object, often beside a non-2xx status. 5xx and unparseable bodies are the
    /// distinct transport faults, and surface as exceptions for the caller to class.
    /// </remarks>
    private async Task<Answer> PostFormAsync(Uri url, bool expectObject, CancellationToken ct,
        params (string Name, string Value)[] fields)
    {
        // The request is disposed once the reply has been read; FormUrlEncodedContent
        // percent-encodes every name and value.
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)))
        };
        return await SendAsync(request, expectObject, ct);
    }

    private async Task<Answer> SendAsync(HttpRequestMessage request, bool expectObject, CancellationToken ct)
    {
        HttpResponseMessage response;
        // A TaskCanceledException while the caller's token is still live comes from HttpClient's
        // own timeout, so it is rethrown as an HttpRequestException naming that timeout; a real
        // cancellation passes through unchanged.
        try { response = await _http.SendAsync(request, ct); }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new HttpRequestException($"{request.RequestUri} did not answer within {_http.Timeout.TotalSeconds:0} s.", ex);
        }

        using (response)
        {
            var status = response.StatusCode;
            // Server errors are thrown before the body is read, with the status attached to the
            // exception.
            if ((int)status >= 500)
                throw new HttpRequestException($"{request.RequestUri} answered {(int)status} {response.ReasonPhrase}.",
                    null, status);

            var body = await response.Content.ReadAsStringAsync(ct);
            JsonElement? root = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(body))
                {
                    using var document = JsonDocument.Parse(body);
                    // Cloned because the document is disposed at the end of this block and the
                    // element must outlive it.
                    root = document.RootElement.Clone();
                }
            }
            catch (JsonException ex)
            {
                // A non-JSON body on an error status is ignored here and ends at the final throw
                // for lacking an OAuth error.
                if (response.IsSuccessStatusCode)
                    throw new OidcProtocolException($"{request.RequestUri} answered {(int)status} with a body that is not JSON.", ex);
            }

            if (response.IsSuccessStatusCode)
            {
                // An empty success body leaves root null, which is acceptable only when no object
                // is expected.
                if (expectObject && root is not { ValueKind: JsonValueKind.Object })
                    throw new OidcProtocolException($"{request.RequestUri} answered {(int)status} without a JSON object.");
                return new Answer(status, root, null, null);
            }

            // An error answer counts as a refusal only if it is a JSON object with a string
            // "error"; a 4xx with HTML or an empty body is thrown instead.
            if (root is { ValueKind: JsonValueKind.Object } refusal
                && refusal.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
            {
                return new Answer(status, null, error.GetString(), OptionalString(refusal, "error_description"));
            }

            throw new OidcProtocolException($"{request.RequestUri} answered {(int)status} {response.ReasonPhrase} without an OAuth error.");
        }
    }

    private Uri RealmPage(string value, string name, Uri source)
    {
        // The host is compared case-insensitively and the port is not compared; an http link or a
        // link on another host is rejected.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(uri.Host, _realm.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new OidcProtocolException($"{source} gives {name} as {value}, which is not an https page on {_realm.Host}.");
        }
        return uri;
    }

    private static Uri RequiredUri(JsonElement root, string name, Uri source)
    {
        var value = RequiredString(root, name, source);
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            throw new OidcProtocolException($"{source} gives {name} as {value}, which is not an absolute URL.");
        return uri;
    }

    private static string RequiredString(JsonElement root, string name, Uri source)
    {
        var value = OptionalString(root, name);
        // An empty string counts as missing, just as an absent or non-string property does.
        return string.IsNullOrEmpty(value) ? throw new OidcProtocolException($"{source} answered without {name}.") : value;
    }

    private static int RequiredInt(JsonElement root, string name, Uri source)
    {
        // TryGetInt32 fails on fractions and on values outside int range, so 5.5 or 3000000000 is
        // rejected as well as a string.
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Number
            || !element.TryGetInt32(out var value))
        {
            throw new OidcProtocolException($"{source} answered without a whole number for {name}.");
        }
        return value;
    }

    /// <summary>
    /// Returns null for an absent property and for any non-string value, including JSON null and
    /// numbers.
    /// </summary>
    private static string? OptionalString(JsonElement root, string name)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// Success answers carry Json and leave Error null; refusals carry Error and leave Json null.
    /// </summary>
    private sealed record Answer(HttpStatusCode Status, JsonElement? Json, string? Error, string? ErrorDescription)
    {
        public bool IsSuccess => Error is null;

        /// <summary>
        /// "invalid_grant" with description "Token is not active" becomes "invalid_grant: Token is
        /// not active"; with an empty or missing description it is just "invalid_grant".
        /// </summary>
        public string Describe() => ErrorDescription is { Length: > 0 } ? $"{Error}: {ErrorDescription}" : Error ?? "";
    }
}
