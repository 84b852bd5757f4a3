namespace BrabeVio.Services.Account;

/// <summary>
/// Holds the realm user between the launcher's requests and puts that user's refresh
/// token in the credential store under <see cref="CredentialTargetFor"/>.
/// </summary>
public sealed class AccountSession : IAccountSession
{
    /// <summary>Renew this long before the access token runs out.</summary>
    public static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(2);

    private readonly IOidcClient _oidc;
    private readonly ICredentialService _credentials;
    private readonly string _credentialTarget;
    /// <summary>
    /// Targets a launcher may have written under before; restore deletes any it still finds there.
    /// </summary>
    private readonly IReadOnlyList<string> _retiredCredentialTargets;
    /// <summary>
    /// Read on every restore and every token acceptance, so unticking the box takes effect without
    /// recreating the session.
    /// </summary>
    private readonly Func<bool> _staySignedIn;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Serialises every read and change of the tokens below and of the credential store; events are
    /// raised only after it is released.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private string? _accessToken;
    private DateTimeOffset _accessExpiresAt;
    private string? _refreshToken;

    public AccountSession(IOidcClient oidc, ICredentialService credentials, string credentialTarget,
        Func<bool> staySignedIn, TimeProvider? clock = null,
        IReadOnlyList<string>? retiredCredentialTargets = null)
    {
        _oidc = oidc;
        _credentials = credentials;
        _credentialTarget = credentialTarget;
        _retiredCredentialTargets = retiredCredentialTargets ?? Array.Empty<string>();
        _staySignedIn = staySignedIn;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Where the sign-in for <paramref name="realm"/> and <paramref name="clientId"/> is kept.
    /// Naming both keeps a pointed-elsewhere launcher from presenting a saved session it
    /// never signed in to.
    /// </summary>
    public static string CredentialTargetFor(Uri realm, string clientId)
        => $"BrabeVio_{clientId}@{realm.Host}" +
           realm.AbsolutePath.TrimEnd('/');

    /// <summary>
    /// Null once the session has been cleared, so a null access token is the signed-out state for
    /// every caller.
    /// </summary>
    public bool IsSignedIn => _accessToken is not null;
    public string? Username { get; private set; }

    public event Action<bool>? AuthStateChanged;

    public async Task<RestoreOutcome> RestoreAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Runs before the stay-signed-in check so old targets are swept even when nothing is
            // restored.
            var removedRetired = ForgetRetiredLocked();

            if (!_staySignedIn())
            {
                // The box is unticked: sweep what a previous session left behind.
                _credentials.Delete(_credentialTarget);
                return RestoreOutcome.SignedOut;
            }

            var stored = _credentials.Read(_credentialTarget);
            // A swept old target with no current one reports RetiredRealm, so the caller can tell the
            // user a saved sign-in went away.
            if (stored is null) return removedRetired ? RestoreOutcome.RetiredRealm : RestoreOutcome.SignedOut;

            var refresh = await _oidc.RefreshAsync(stored, ct);
            if (!refresh.Refreshed)
            {
                // A refresh token the realm says is invalid kills the session.
                _credentials.Delete(_credentialTarget);
                return RestoreOutcome.SignedOut;
            }

            // The stored token is passed on because a refresh answer may omit a new refresh token.
            Accept(refresh.Tokens!, stored);
        }
        finally { _gate.Release(); }

        AuthStateChanged?.Invoke(true);
        return RestoreOutcome.Restored;
    }

    /// <summary>
    /// Caller must hold the gate. Returns true only if at least one old target held a credential.
    /// </summary>
    private bool ForgetRetiredLocked()
    {
        var removed = false;
        foreach (var target in _retiredCredentialTargets)
        {
            if (_credentials.Read(target) is null) continue;
            _credentials.Delete(target);
            removed = true;
        }

        return removed;
    }

    public Task<DeviceRequest> BeginSignInAsync(CancellationToken ct = default)
        => _oidc.RequestDeviceAuthorizationAsync(ct);

    public async Task<DevicePollOutcome> CompleteSignInAsync(DeviceAuthorization authorization,
        CancellationToken ct = default)
    {
        var outcome = await _oidc.PollForTokenAsync(authorization, ct);
        // Pending, expired, denied and refused outcomes leave the session untouched.
        if (outcome.Status != DevicePollStatus.SignedIn) return outcome;

        // Once the realm has handed tokens over, this sign-in is finished even if a
        // cancellation arrives: keeping it out of the success path would save nothing.
        await _gate.WaitAsync(CancellationToken.None);
        // A fresh sign-in has no earlier refresh token to fall back on.
        try { Accept(outcome.Tokens!, previousRefresh: null); }
        finally { _gate.Release(); }

        AuthStateChanged?.Invoke(true);
        return outcome;
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        bool signedOut;
        string? token;
        try
        {
            if (_accessToken is null) return null;
            // With a two-minute margin, a token expiring at 10:05 is handed out until just after
            // 10:03 and renewed from then on.
            if (_accessExpiresAt - _clock.GetUtcNow() > RefreshMargin) return _accessToken;

            // A failed refresh has already cleared the session, so the token read next is null.
            signedOut = !await RefreshLockedAsync(ct);
            token = _accessToken;
        }
        finally { _gate.Release(); }

        // Raised outside the gate so a handler can call back into the session without deadlocking.
        if (signedOut) AuthStateChanged?.Invoke(false);
        return token;
    }

    public async Task<string?> RefreshAfterUnauthorizedAsync(string rejected, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        bool signedOut;
        string? token;
        try
        {
            // Already signed out; another caller's failed refresh may have cleared the session
            // meanwhile.
            if (_accessToken is null) return null;

            // Another caller refreshed while this one waited on the gate.
            if (!string.Equals(_accessToken, rejected, StringComparison.Ordinal)) return _accessToken;

            // The rejected token is still current, so it is renewed even if its expiry time has
            // not come.
            signedOut = !await RefreshLockedAsync(ct);
            token = _accessToken;
        }
        finally { _gate.Release(); }

        if (signedOut) AuthStateChanged?.Invoke(false);
        return token;
    }

    /// <summary>
    /// Touches only the store; the session in memory stays signed in.
    /// </summary>
    public void ForgetStoredSignIn()
    {
        _credentials.Delete(_credentialTarget);
    }

    public async Task<LogoutOutcome> SignOutAsync(CancellationToken ct = default)
    {
        string? refresh;
        bool wasSignedIn;
        // The local session is ended before the network round-trip.
        await _gate.WaitAsync(ct);
        try
        {
            // Falls back to the stored token so signing out still ends the server session when
            // nothing was restored.
            refresh = _refreshToken ?? _credentials.Read(_credentialTarget);
            wasSignedIn = _accessToken is not null;
            ClearLocked();
        }
        finally { _gate.Release(); }

        if (wasSignedIn) AuthStateChanged?.Invoke(false);
        // With no refresh token there is no server session to end, which counts as a successful
        // logout.
        return refresh is null ? new LogoutOutcome(true) : await _oidc.LogoutAsync(refresh, ct);
    }

    /// <summary>
    /// Runs under the gate for the whole exchange, so two callers never spend the same
    /// refresh token.
    /// </summary>
    private async Task<bool> RefreshLockedAsync(CancellationToken ct)
    {
        // A token set that never carried a refresh token cannot be renewed, so the session ends
        // here.
        if (_refreshToken is null)
        {
            ClearLocked();
            return false;
        }

        var outcome = await _oidc.RefreshAsync(_refreshToken, ct);
        if (!outcome.Refreshed)
        {
            ClearLocked();
            return false;
        }

        Accept(outcome.Tokens!, _refreshToken);
        return true;
    }

    private void Accept(TokenSet tokens, string? previousRefresh)
    {
        _accessToken = tokens.AccessToken;
        _accessExpiresAt = _clock.GetUtcNow() + tokens.ExpiresIn;
        // Keeps the earlier refresh token when the realm does not rotate it.
        _refreshToken = tokens.RefreshToken ?? previousRefresh;
        Username = tokens.Username;

        // The store only ever holds the current refresh token, and only while the box is ticked.
        if (_refreshToken is not null && _staySignedIn())
            _credentials.Write(_credentialTarget, _refreshToken);
        else
            _credentials.Delete(_credentialTarget);
    }

    private void ClearLocked()
    {
        _accessToken = null;
        _refreshToken = null;
        Username = null;
        // Clearing memory also clears the store, so a dead session is never restored on the next
        // run.
        _credentials.Delete(_credentialTarget);
    }
}
