/*
 * Runs AccountSession against the loopback Realm with credentials kept in memory: device sign-in
 * through pending and slow-down polls, renewal of an access token inside the expiry margin,
 * restore from a stored refresh token, sign-out, and the restores and device sign-ins that end
 * with nothing signed in and nothing stored. The realm records poll waits instead of sleeping, so
 * each test finishes at once.
 */
using BrabeVio.Services.Account;

namespace BrabeVio.Tests.Account;

public class AccountSessionTests
{
    [Fact]
    public async Task Device_sign_in_then_refresh_keeps_the_current_refresh_token()
    {
        // An access token inside the two-minute margin is renewed on the next read.
        using var realm = new Realm { ExpiresIn = 60 };
        // The first two polls get these errors; the third finds the queue empty and is issued
        // tokens.
        realm.DevicePolls.Enqueue("authorization_pending");
        realm.DevicePolls.Enqueue("slow_down");
        var credentials = new MemoryCredentials();
        var session = realm.Session(credentials);
        var states = new List<bool>();
        session.AuthStateChanged += states.Add;

        var request = await session.BeginSignInAsync();
        Assert.Null(request.Error);
        Assert.Equal("ABCD-EFGH", request.Authorization.UserCode);
        var outcome = await session.CompleteSignInAsync(request.Authorization);

        Assert.Equal(DevicePollStatus.SignedIn, outcome.Status);
        Assert.True(session.IsSignedIn);
        Assert.Equal("ana", session.Username);
        Assert.Equal("r1", credentials.Stored[realm.Target]);
        Assert.Equal([true], states);
        // Three waits for three polls: the 5-second interval before the first poll and again after
        // authorization_pending, then 10 seconds after slow_down raised it.
        Assert.Equal([5, 5, 10], realm.Waits.Select(w => (int)w.TotalSeconds));
        Assert.Equal(TalsabexClient.Scope, realm.Server.Seen.Single(r => r.Path.EndsWith("/device")).Form("scope"));

        // With a 60-second lifetime the token is already inside the margin, so this read
        // refreshes: r1 is spent, token 2 comes back and r2 replaces r1 in the store.
        Assert.Equal(Realm.AccessToken(2), await session.GetAccessTokenAsync());
        Assert.Equal("r2", credentials.Stored[realm.Target]);
        Assert.DoesNotContain("r1", realm.LiveRefresh);
    }

    [Fact]
    public async Task Stay_signed_in_restores_from_the_stored_refresh_token()
    {
        using var realm = new Realm();
        // The realm accepts "stored" once, so restore spends it on a refresh that issues token 1
        // and r1.
        realm.LiveRefresh.Add("stored");
        var credentials = new MemoryCredentials();
        credentials.Write(realm.Target, "stored");
        var session = realm.Session(credentials);

        Assert.Equal(RestoreOutcome.Restored, await session.RestoreAsync());

        Assert.True(session.IsSignedIn);
        Assert.Equal("ana", session.Username);
        Assert.Equal(Realm.AccessToken(1), await session.GetAccessTokenAsync());
        Assert.Equal("r1", credentials.Stored[realm.Target]);
    }

    [Fact]
    public async Task Sign_out_ends_the_realm_session_and_forgets_the_token()
    {
        using var realm = new Realm();
        var credentials = new MemoryCredentials();
        var session = await realm.SignedInAsync(credentials);
        var states = new List<bool>();
        session.AuthStateChanged += states.Add;

        var outcome = await session.SignOutAsync();

        Assert.True(outcome.Ended);
        Assert.False(session.IsSignedIn);
        Assert.Null(await session.GetAccessTokenAsync());
        Assert.Empty(credentials.Stored);
        // Sign-out sends the current refresh token r1 to the logout endpoint, empties the store
        // and raises the state change once with false.
        Assert.Equal(["r1"], realm.Ended);
        Assert.Equal([false], states);
    }

    [Theory]
    // The realm refuses the stored token: the session stays out and the token is cleared.
    [InlineData(true, "revoked", false, RestoreOutcome.SignedOut)]
    // Stay signed in unticked: what an earlier run stored is swept, not used.
    [InlineData(false, "stored", false, RestoreOutcome.SignedOut)]
    // Only a retired realm's sign-in is left: it is swept and reported.
    [InlineData(true, null, true, RestoreOutcome.RetiredRealm)]
    public async Task Restore_without_a_usable_token_leaves_nothing_stored(
        bool staySignedIn, string? stored, bool retired, RestoreOutcome expected)
    {
        using var realm = new Realm();
        realm.LiveRefresh.Add("stored");
        var credentials = new MemoryCredentials();
        if (stored is not null) credentials.Write(realm.Target, stored);
        // The retired realm's credential sits under its own target, which is passed to the session
        // as retired.
        if (retired) credentials.Write("BrabeVio_old@retired", "old");
        var session = realm.Session(credentials, staySignedIn, "BrabeVio_old@retired");

        Assert.Equal(expected, await session.RestoreAsync());

        Assert.False(session.IsSignedIn);
        // Each case ends with every credential gone, the current realm's and the retired one's
        // alike.
        Assert.Empty(credentials.Stored);
    }

    [Theory]
    [InlineData("expired_token", DevicePollStatus.Expired)]
    [InlineData("access_denied", DevicePollStatus.Denied)]
    [InlineData("invalid_grant", DevicePollStatus.Refused)]
    // Still pending when the code's lifetime has been waited out.
    [InlineData("authorization_pending", DevicePollStatus.Expired)]
    public async Task Device_sign_in_that_does_not_finish_leaves_the_session_signed_out(
        string answer, DevicePollStatus expected)
    {
        // With a 10-second lifetime and a 5-second interval, five queued answers are more than the
        // polls the lifetime leaves room for, so no poll reaches the empty queue that would issue
        // tokens.
        using var realm = new Realm { DeviceExpiresIn = 10 };
        for (var i = 0; i < 5; i++) realm.DevicePolls.Enqueue(answer);
        var credentials = new MemoryCredentials();
        var session = realm.Session(credentials);

        var request = await session.BeginSignInAsync();
        var outcome = await session.CompleteSignInAsync(request.Authorization);

        Assert.Equal(expected, outcome.Status);
        // A sign-in that does not finish returns no tokens and stores nothing.
        Assert.Null(outcome.Tokens);
        Assert.False(session.IsSignedIn);
        Assert.Empty(credentials.Stored);
    }
}
