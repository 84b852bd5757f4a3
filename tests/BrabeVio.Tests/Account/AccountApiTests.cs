/*
 * Runs AccountApi against a loopback API server through a session signed in by the test realm,
 * checking the methods, paths, bearer headers and bodies it sends and how it maps answers: profile
 * read and rename, per-game progress, session posting, one refresh and retry on a 401, error
 * statuses mapped to each caller's status, and success bodies that break the contract throwing
 * JsonException.
 */
using System.Text.Json;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;
using BrabeVio.Services.Account;

namespace BrabeVio.Tests.Account;

public class AccountApiTests
{
    [Fact]
    public async Task Profile_is_read_and_renamed_as_the_signed_in_user()
    {
        // The handler keeps the name across requests, so the display_name a PATCH sends is what
        // every later answer carries.
        var displayName = "Ana";
        using var t = await SignedIn.StartAsync(r =>
        {
            // Any other path gets 404, so a request sent to the wrong path fails the assertions.
            if (r.Path != "/me") return (404, "");
            if (r.Method == "PATCH")
                displayName = JsonDocument.Parse(r.Body).RootElement.GetProperty("display_name").GetString()!;
            return (200, SignedIn.Profile(displayName));
        });

        var me = await t.Api.GetMeAsync();
        var renamed = await t.Api.UpdateDisplayNameAsync("Vera");

        Assert.Equal(AccountApiStatus.Ok, me.Status);
        Assert.Equal("Ana", me.Profile!.DisplayName);
        Assert.True(me.Profile.EmailVerified);
        Assert.Equal(AccountApiStatus.Ok, renamed.Status);
        Assert.Equal("Vera", renamed.Profile!.DisplayName);
        Assert.Equal(["GET", "PATCH"], t.Server.Seen.Select(r => r.Method));
        // Every request carries access token 1, the one issued at sign-in, so no refresh took
        // place.
        Assert.All(t.Server.Seen, r => Assert.Equal("Bearer " + Realm.AccessToken(1), r.Auth));
    }

    [Fact]
    public async Task Progress_is_read_per_game()
    {
        // The body gives a 5400-second total and one game with 3600 seconds over 3 sessions; every
        // other path gets 404.
        using var t = await SignedIn.StartAsync(r => r.Path == "/me/progress"
            ? (200, """{"play_time_seconds":5400,"games":{"valrelio2":{"play_time_seconds":3600,"last_played_at":"2026-01-02T10:00:00Z","sessions":3}}}""")
            : (404, ""));

        var result = await t.Api.GetProgressAsync();

        Assert.Equal(AccountApiStatus.Ok, result.Status);
        Assert.Equal(5400, result.Progress!.PlayTimeSeconds);
        Assert.Equal(new GameProgress(3600, DateTimeOffset.Parse("2026-01-02T10:00:00Z"), 3), result.Progress.For(GameId.Valrelio2));
        // A game missing from the games map reads as zero seconds, no last-played time and zero
        // sessions.
        Assert.Equal(new GameProgress(0, null, 0), result.Progress.For(GameId.Valrelio1));
    }

    [Fact]
    public async Task A_played_session_is_posted_to_the_account()
    {
        using var t = await SignedIn.StartAsync(r => r is { Method: "POST", Path: "/me/sessions" } ? (201, "") : (404, ""));
        var started = new DateTime(2026, 1, 2, 10, 0, 0, DateTimeKind.Utc);
        // The posted JSON must carry this report's sid, game id, 90 seconds and start time.
        var report = SessionReport.For(GameId.Valrelio1, started, started.AddSeconds(90), 90, "sid-1", "DESK");

        var result = await t.Api.PostSessionAsync(report);

        Assert.Equal(SessionPostStatus.Created, result.Status);
        var body = JsonDocument.Parse(t.Server.Seen.Single().Body).RootElement;
        Assert.Equal("sid-1", body.GetProperty("sid").GetString());
        Assert.Equal("valrelio1", body.GetProperty("game").GetString());
        Assert.Equal(90, body.GetProperty("seconds").GetInt64());
        // The start time is compared after conversion to UTC, so it must come back as the same
        // instant that was posted.
        Assert.Equal(started, body.GetProperty("started_at").GetDateTime().ToUniversalTime());
    }

    /// <summary>
    /// The handler counts requests, so the cases differ only in how many answers are 401 and
    /// whether the realm still accepts the refresh token.
    /// </summary>
    [Theory]
    // The refreshed token is taken on the one retry.
    [InlineData(1, false, AccountApiStatus.Ok)]
    // Still refused after the retry: no third try.
    [InlineData(2, false, AccountApiStatus.SignInRequired)]
    // The realm refuses the refresh: the session and its stored token are gone, nothing is resent.
    [InlineData(1, true, AccountApiStatus.SignInRequired)]
    public async Task A_401_refreshes_the_token_and_retries_once(int rejections, bool realmRefuses, AccountApiStatus expected)
    {
        var rejected = 0;
        // The first `rejections` requests get 401 and later ones get 200; with 1, the retry
        // carries refreshed token 2 and succeeds, with 2 the retry is refused too.
        using var t = await SignedIn.StartAsync(_ => rejected++ < rejections ? (401, "") : (200, SignedIn.Profile("Ana")));
        // Emptying LiveRefresh makes the realm reject r1, so the refresh after the 401 fails.
        if (realmRefuses) t.Realm.LiveRefresh.Clear();

        var result = await t.Api.GetMeAsync();

        Assert.Equal(expected, result.Status);
        // The session and its stored credential survive unless the realm refused the refresh.
        Assert.Equal(!realmRefuses, t.Session.IsSignedIn);
        Assert.Equal(!realmRefuses, t.Credentials.Stored.ContainsKey(t.Realm.Target));
        // A refused refresh leaves only the first request with token 1; otherwise token 1 is
        // followed by one retry with token 2.
        Assert.Equal(realmRefuses ? ["Bearer " + Realm.AccessToken(1)] : ["Bearer " + Realm.AccessToken(1), "Bearer " + Realm.AccessToken(2)],
            t.Server.Seen.Select(r => r.Auth));
    }

    /// <summary>
    /// A 409 is Repeat for a session post but Failed for a rename; 422 is Refused and Invalid with
    /// the error text passed on; a 400 with an HTML body and a 503 are both Failed, and the 503's
    /// text is not checked.
    /// </summary>
    [Theory]
    [InlineData(409, "", SessionPostStatus.Repeat, AccountApiStatus.Failed, null)]
    [InlineData(422, """{"error":"Names are 3 to 32 characters."}""", SessionPostStatus.Refused, AccountApiStatus.Invalid, "Names are 3 to 32 characters.")]
    [InlineData(400, "<html>bad request</html>", SessionPostStatus.Failed, AccountApiStatus.Failed, null)]
    [InlineData(503, """{"error":"Down for maintenance."}""", SessionPostStatus.Failed, AccountApiStatus.Failed, null)]
    public async Task Refusals_map_to_the_callers_statuses(
        int status, string body, SessionPostStatus post, AccountApiStatus rename, string? worded)
    {
        // Every request gets the same status and body, so both calls see the same refusal.
        using var t = await SignedIn.StartAsync(_ => (status, body));
        var report = SessionReport.For(GameId.Valrelio1, DateTime.UtcNow, DateTime.UtcNow, 60, "sid-1", "DESK");

        var posted = await t.Api.PostSessionAsync(report);
        var renamed = await t.Api.UpdateDisplayNameAsync("x");

        Assert.Equal(post, posted.Status);
        Assert.Equal(rename, renamed.Status);
        Assert.Null(renamed.Profile);
        if (worded is not null) Assert.Equal(worded, renamed.Error);
    }

    /// <summary>
    /// Each body is a 200 that cannot be read as the expected result: HTML, JSON null, a profile
    /// missing most of its fields, and progress without its games map.
    /// </summary>
    [Theory]
    [InlineData("/me", "<html>")]
    [InlineData("/me", "null")]
    [InlineData("/me", """{"id":"6f1c2d3e-0000-4000-8000-000000000001","username":"ana"}""")]
    [InlineData("/me/progress", """{"play_time_seconds":60}""")]
    public async Task A_success_body_that_breaks_the_contract_throws_JsonException(string path, string body)
    {
        using var t = await SignedIn.StartAsync(_ => (200, body));

        // ThrowsAnyAsync also accepts types derived from JsonException.
        await Assert.ThrowsAnyAsync<JsonException>(() => path == "/me" ? t.Api.GetMeAsync() : t.Api.GetProgressAsync());
    }
}
