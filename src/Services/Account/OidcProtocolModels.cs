using System;

namespace BrabeVio.Services.Account;

/// <summary>
/// What the account service answered to a device-authorization request (RFC 8628 §3.2). Everything the
/// client knows about an in-flight sign-in: the code it polls with, the code the user copies into a
/// browser, and which page to send them to.
/// </summary>
public sealed record DeviceAuthorization
{
    /// <summary>
    /// The device code and user code are assumed to be non-empty, and both URIs to be absolute. No
    /// checks are made here, so whatever the service sent is stored unchanged.
    /// </summary>
    public DeviceAuthorization(
        string DeviceCode,
        string UserCode,
        Uri VerificationUri,
        Uri VerificationUriComplete,
        TimeSpan ExpiresIn,
        TimeSpan Interval)
    {
        this.DeviceCode = DeviceCode;
        this.UserCode = UserCode;
        this.VerificationUri = VerificationUri;
        this.VerificationUriComplete = VerificationUriComplete;
        this.ExpiresIn = ExpiresIn;
        this.Interval = Interval;
    }

    /// <summary>The opaque code the client polls with. Never shown to the user.</summary>
    public string DeviceCode { get; init; }

    /// <summary>The short code the user matches on the verification page.</summary>
    public string UserCode { get; init; }

    /// <summary>Where to send the user to type in <see cref="UserCode"/>.</summary>
    public Uri VerificationUri { get; init; }

    /// <summary>Where to send the user for a one-click flow, which arrives with the code already in it.</summary>
    public Uri VerificationUriComplete { get; init; }

    /// <summary>How long the service will keep this authorization alive before it has to start over.</summary>
    public TimeSpan ExpiresIn { get; init; }

    /// <summary>The shortest interval the service allows between two polls of the token endpoint.</summary>
    public TimeSpan Interval { get; init; }

    /// <summary>
    /// This lets callers unpack an authorization positionally, in the same order as the constructor
    /// parameters.
    /// </summary>
    public void Deconstruct(
        out string DeviceCode,
        out string UserCode,
        out Uri VerificationUri,
        out Uri VerificationUriComplete,
        out TimeSpan ExpiresIn,
        out TimeSpan Interval)
    {
        DeviceCode = this.DeviceCode;
        UserCode = this.UserCode;
        VerificationUri = this.VerificationUri;
        VerificationUriComplete = this.VerificationUriComplete;
        ExpiresIn = this.ExpiresIn;
        Interval = this.Interval;
    }
}

/// <summary>
/// Starting a device sign-in: either the authorization the user now has, or the reason there isn't one.
/// "It failed" is handed back rather than thrown.
/// </summary>
public sealed record DeviceRequest
{
    /// <summary>
    /// The constructor accepts any combination of values. The documented convention is that Error
    /// is null exactly when Authorization is usable.
    /// </summary>
    public DeviceRequest(DeviceAuthorization Authorization, string Error)
    {
        this.Authorization = Authorization;
        this.Error = Error;
    }

    public DeviceAuthorization Authorization { get; init; }

    /// <summary>
    /// Null when the request worked, otherwise the reason the code could not be obtained.
    /// </summary>
    public string Error { get; init; }

    public void Deconstruct(out DeviceAuthorization Authorization, out string Error)
    {
        Authorization = this.Authorization;
        Error = this.Error;
    }
}

/// <summary>The tokens the account service issued and how long the access token has to live.</summary>
public sealed record TokenSet
{
    /// <summary>
    /// ExpiresIn is relative to when the reply arrived. For example, 3600 seconds received at 12:00
    /// means the access token lapses at 13:00, so store the receipt time alongside it.
    /// </summary>
    public TokenSet(string AccessToken, TimeSpan ExpiresIn, string RefreshToken, string Username)
    {
        this.AccessToken = AccessToken;
        this.ExpiresIn = ExpiresIn;
        this.RefreshToken = RefreshToken;
        this.Username = Username;
    }

    public string AccessToken { get; init; }

    /// <summary>The access token's lifetime, not the deadline.</summary>
    public TimeSpan ExpiresIn { get; init; }

    /// <summary>
    /// Exchanging this token later produces a RefreshOutcome.
    /// </summary>
    public string RefreshToken { get; init; }

    /// <summary>The account's name.</summary>
    public string Username { get; init; }

    public void Deconstruct(out string AccessToken, out TimeSpan ExpiresIn, out string RefreshToken, out string Username)
    {
        AccessToken = this.AccessToken;
        ExpiresIn = this.ExpiresIn;
        RefreshToken = this.RefreshToken;
        Username = this.Username;
    }
}

/// <summary>
/// What one poll of the token endpoint concluded.
/// </summary>
public sealed record DevicePollOutcome
{
    /// <summary>
    /// Both Tokens and Error default to null, so a still-pending poll can be built from the status
    /// alone.
    /// </summary>
    public DevicePollOutcome(DevicePollStatus Status, TokenSet Tokens = null, string Error = null)
    {
        this.Status = Status;
        this.Tokens = Tokens;
        this.Error = Error;
    }

    /// <summary>Where the sign-in stands.</summary>
    public DevicePollStatus Status { get; init; }

    /// <summary>
    /// This is only meaningful for a status that ends the sign-in with success. Otherwise it is
    /// left at its null default.
    /// </summary>
    public TokenSet Tokens { get; init; }

    /// <summary>
    /// The reason the poll did not produce tokens, when there is one.
    /// </summary>
    public string Error { get; init; }

    public void Deconstruct(out DevicePollStatus Status, out TokenSet Tokens, out string Error)
    {
        Status = this.Status;
        Tokens = this.Tokens;
        Error = this.Error;
    }
}

/// <summary>
/// The outcome of refreshing a session: a new set of tokens, or why there is none.
/// </summary>
public sealed record RefreshOutcome
{
    /// <summary>
    /// Tokens and Error are passed separately, and nothing ties one to the other.
    /// </summary>
    public RefreshOutcome(TokenSet Tokens, string Error)
    {
        this.Tokens = Tokens;
        this.Error = Error;
    }

    /// <summary>New tokens, or null when the refresh failed.</summary>
    public TokenSet Tokens { get; init; }

    /// <summary>
    /// The reason the refresh failed, when it did.
    /// </summary>
    public string Error { get; init; }

    /// <summary><c>true</c> when the tokens were renewed.</summary>
    public bool Refreshed => Tokens != null;

    /// <summary>
    /// The Refreshed property is left out, so deconstruction yields the same pair the constructor
    /// takes.
    /// </summary>
    public void Deconstruct(out TokenSet Tokens, out string Error)
    {
        Tokens = this.Tokens;
        Error = this.Error;
    }
}

/// <summary>
/// What asking the service to end a session came to.
/// </summary>
public sealed record LogoutOutcome
{
    /// <summary>
    /// Error defaults to null, which fits the case where Ended is true.
    /// </summary>
    public LogoutOutcome(bool Ended, string Error = null)
    {
        this.Ended = Ended;
        this.Error = Error;
    }

    /// <summary>Whether the service confirmed the session is gone.</summary>
    public bool Ended { get; init; }

    /// <summary>Why it could not be confirmed when <see cref="Ended"/> is false.</summary>
    public string Error { get; init; }

    /// <summary>
    /// This lets callers unpack the outcome positionally, as (ended, error).
    /// </summary>
    public void Deconstruct(out bool Ended, out string Error)
    {
        Ended = this.Ended;
        Error = this.Error;
    }
}

/// <summary>
/// A reply from the account service that does not match what the service documents.
/// </summary>
public sealed class OidcProtocolException : Exception
{
    /// <summary>
    /// The inner exception is optional, so a malformed-reply case without an underlying cause can
    /// still be raised.
    /// </summary>
    public OidcProtocolException(string message, Exception inner = null)
        : base(message, inner)
    {
    }
}
