/*
 * Contracts for the player's account: status enums for API calls, device-authorization polls,
 * restoring a stored sign-in and posting sessions, plus interfaces for the account API, the
 * signed-in session and the OpenID Connect device-flow client. They declare shapes only. Every
 * asynchronous member takes an optional cancellation token that defaults to none.
 */
namespace BrabeVio.Services.Account;

using BrabeVio.Models.Session;

/// <summary>How an account API call came back.</summary>
public enum AccountApiStatus
{
    Ok,
    SignInRequired,
    Invalid,
    Failed,
}

/// <summary>How a device-authorization poll ended.</summary>
public enum DevicePollStatus
{
    SignedIn,
    Expired,
    Denied,
    Refused,
}

/// <summary>How restoring a stored sign-in went.</summary>
public enum RestoreOutcome
{
    SignedOut,
    Restored,
    RetiredRealm,
}

/// <summary>How posting a played session went.</summary>
public enum SessionPostStatus
{
    Created,
    Repeat,
    Refused,
    SignInRequired,
    Failed,
}

/// <summary>The account's own API.</summary>
public interface IAccountApi
{
    /// <summary>
    /// Profile reads and display-name updates share the AccountApiResult shape. Posting a session
    /// and reading progress each have their own result type.
    /// </summary>
    Task<AccountApiResult> GetMeAsync(CancellationToken ct = default);
    Task<AccountApiResult> UpdateDisplayNameAsync(string displayName, CancellationToken ct = default);
    Task<SessionPostResult> PostSessionAsync(SessionReport session, CancellationToken ct = default);
    Task<ProgressResult> GetProgressAsync(CancellationToken ct = default);
}

/// <summary>The signed-in account session.</summary>
public interface IAccountSession
{
    bool IsSignedIn { get; }
    string Username { get; }
    event Action<bool> AuthStateChanged;
    Task<RestoreOutcome> RestoreAsync(CancellationToken ct = default);
    Task<DeviceRequest> BeginSignInAsync(CancellationToken ct = default);
    Task<DevicePollOutcome> CompleteSignInAsync(DeviceAuthorization authorization, CancellationToken ct = default);
    Task<string> GetAccessTokenAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes the token string that was rejected and returns a token string, the same type
    /// GetAccessTokenAsync returns.
    /// </summary>
    Task<string> RefreshAfterUnauthorizedAsync(string rejected, CancellationToken ct = default);
    void ForgetStoredSignIn();
    Task<LogoutOutcome> SignOutAsync(CancellationToken ct = default);
}

/// <summary>The OpenID Connect device flow against the account realm.</summary>
public interface IOidcClient
{
    /// <summary>
    /// Each step of the device flow is a separate call. Refresh and logout both take the refresh
    /// token as a plain string.
    /// </summary>
    Task<OidcDiscovery> GetDiscoveryAsync(CancellationToken ct = default);
    Task<DeviceRequest> RequestDeviceAuthorizationAsync(CancellationToken ct = default);
    Task<DevicePollOutcome> PollForTokenAsync(DeviceAuthorization authorization, CancellationToken ct = default);
    Task<RefreshOutcome> RefreshAsync(string refreshToken, CancellationToken ct = default);
    Task<LogoutOutcome> LogoutAsync(string refreshToken, CancellationToken ct = default);
}
