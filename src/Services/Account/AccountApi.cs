using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrabeVio.Models;
using BrabeVio.Models.Session;

namespace BrabeVio.Services.Account;

/// <summary>
/// The account service's own API, called as the signed-in user: <c>GET /me</c>,
/// <c>PATCH /me</c>, <c>GET /me/progress</c> and <c>POST /me/sessions</c>.
///
/// Every call carries the session's access token; a 401 hands the rejected token back to the
/// session for a refresh and the call is sent once more. Network faults surface as
/// <see cref="HttpRequestException"/> and a success body that breaks the contract as
/// <see cref="JsonException"/>; everything else the service answered is a status.
/// </summary>
public sealed class AccountApi : IAccountApi
{
    /// <summary>
    /// Strict like <see cref="AccountInfo.Parse"/>, so a progress reply missing its games does
    /// not come back as an empty record.
    /// </summary>
    private static readonly JsonSerializerOptions Strict = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
    };

    private readonly HttpClient _http;
    private readonly Uri _api;
    private readonly IAccountSession _session;

    public AccountApi(HttpClient http, Uri api, IAccountSession session)
    {
        _http = http;
        // Without the trailing slash, resolving "me" would replace the base's last path segment.
        _api = api.AbsoluteUri.EndsWith('/') ? api : new Uri(api.AbsoluteUri + "/");
        _session = session;
    }

    public async Task<AccountApiResult> GetMeAsync(CancellationToken ct = default)
    {
        var answer = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, new Uri(_api, "me")), ct);
        return answer.Status switch
        {
            AccountApiStatus.Ok => new AccountApiResult(AccountApiStatus.Ok, AccountInfo.Parse(answer.Body)),
            var status => new AccountApiResult(status, null, answer.Error),
        };
    }

    /// <summary>The service answers the change with the profile as it now stands.</summary>
    public async Task<AccountApiResult> UpdateDisplayNameAsync(string displayName, CancellationToken ct = default)
    {
        var answer = await SendAsync(() => new HttpRequestMessage(HttpMethod.Patch, new Uri(_api, "me"))
        {
            Content = JsonContent.Create(new Dictionary<string, string> { ["display_name"] = displayName }),
        }, ct);
        return answer.Status switch
        {
            AccountApiStatus.Ok => new AccountApiResult(AccountApiStatus.Ok, AccountInfo.Parse(answer.Body)),
            var status => new AccountApiResult(status, null, answer.Error),
        };
    }

    public async Task<ProgressResult> GetProgressAsync(CancellationToken ct = default)
    {
        var answer = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, new Uri(_api, "me/progress")), ct);
        if (answer.Status != AccountApiStatus.Ok)
            return new ProgressResult(answer.Status, null, answer.Error);

        var progress = JsonSerializer.Deserialize<AccountProgress>(answer.Body, Strict)
            ?? throw new JsonException("The account service answered null for the progress.");
        return new ProgressResult(AccountApiStatus.Ok, progress);
    }

    /// <summary>
    /// The session's sid makes the post repeatable: a sid the service already holds comes back as
    /// 409 Conflict, which is <see cref="SessionPostStatus.Repeat"/>.
    /// </summary>
    public async Task<SessionPostResult> PostSessionAsync(SessionReport session, CancellationToken ct = default)
    {
        var answer = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, new Uri(_api, "me/sessions"))
        {
            Content = JsonContent.Create(session),
        }, ct);
        return answer.Status switch
        {
            AccountApiStatus.Ok => new SessionPostResult(SessionPostStatus.Created),
            _ when answer.Code == HttpStatusCode.Conflict => new SessionPostResult(SessionPostStatus.Repeat, answer.Error),
            AccountApiStatus.SignInRequired => new SessionPostResult(SessionPostStatus.SignInRequired, answer.Error),
            AccountApiStatus.Invalid => new SessionPostResult(SessionPostStatus.Refused, answer.Error),
            _ => new SessionPostResult(SessionPostStatus.Failed, answer.Error),
        };
    }

    /// <summary>
    /// Sends with the current access token, and after a 401 once more with the token the session
    /// renews in its place. The request is built anew for the second send, since a sent request
    /// cannot be sent again.
    /// </summary>
    private async Task<Answer> SendAsync(Func<HttpRequestMessage> build, CancellationToken ct)
    {
        var token = await _session.GetAccessTokenAsync(ct);
        if (token is null)
            return new Answer(AccountApiStatus.SignInRequired, null, "Not signed in.", "");

        var answer = await SendOnceAsync(build, token, ct);
        if (answer.Code != HttpStatusCode.Unauthorized) return answer;

        // A null token means the refresh failed and the session is already cleared.
        token = await _session.RefreshAfterUnauthorizedAsync(token, ct);
        return token is null ? answer : await SendOnceAsync(build, token, ct);
    }

    private async Task<Answer> SendOnceAsync(Func<HttpRequestMessage> build, string token, CancellationToken ct)
    {
        using var request = build();
        request.Headers.Authorization = new("Bearer", token);

        HttpResponseMessage response;
        try { response = await _http.SendAsync(request, ct); }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new HttpRequestException($"{request.RequestUri} did not answer within {_http.Timeout.TotalSeconds:0} s.", ex);
        }

        using (response)
        {
            var code = response.StatusCode;
            var body = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
                return new Answer(AccountApiStatus.Ok, code, null, body);

            var worded = ErrorIn(body);
            var error = worded ?? $"{request.Method} {request.RequestUri} answered {(int)code} {response.ReasonPhrase}.";
            // A 4xx the service put in words refuses this request; anything else may pass on a
            // later try.
            var status = code == HttpStatusCode.Unauthorized ? AccountApiStatus.SignInRequired
                : (int)code < 500 && worded is not null ? AccountApiStatus.Invalid
                : AccountApiStatus.Failed;
            return new Answer(status, code, error, body);
        }
    }

    /// <summary>The service words a refusal as <c>{"error": "..."}</c>.</summary>
    private static string? ErrorIn(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement is { ValueKind: JsonValueKind.Object } root
                && root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                && error.GetString() is { Length: > 0 } text ? text : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record Answer(AccountApiStatus Status, HttpStatusCode? Code, string? Error, string Body);
}
