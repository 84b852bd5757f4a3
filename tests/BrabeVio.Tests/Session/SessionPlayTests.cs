/*
 * Drives the launcher's play flow against a real child process and loopback servers. The first
 * test launches a game and follows its journal until a live status. It then ends the process and
 * checks both the play time credited and the report queued for upload. The other tests queue
 * reports through SessionUploader and check which are posted and which stay in SessionOutbox. That
 * depends on the signed-in account and on the server's answer.
 */
using System.Diagnostics;
using System.Text.Json;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;
using BrabeVio.Services;
using BrabeVio.Services.Session;
using BrabeVio.Tests.Account;
using static BrabeVio.Tests.TestKit;

namespace BrabeVio.Tests.Session;

/// <summary>
/// The play job on the stand-in runtime (stubs/gk.exe), then the upload of what it queued.
/// SessionMonitor hops to the WPF dispatcher, which the test host lacks, so the journal is
/// followed by the reader it builds, joined the way Begin and EndAsync join it. The upload goes
/// through AccountApi, signed in at a loopback realm, to a loopback account API.
/// </summary>
public class SessionPlayTests
{
    [Theory]
    // The level-only games read the level load the others ignore after their title.
    [InlineData(GameId.ValrelioX, SessionActivity.Title, null)]
    [InlineData(GameId.Valrelio1, SessionActivity.Playing, "stand-in")]
    public async Task LaunchedGameIsFollowedToALiveStatusAndItsEndIsCreditedAndQueued(GameId game, SessionActivity live, string? level)
    {
        // The runtime name is later matched against the journal's game and the queued report's
        // game.
        var name = GameCatalog.Get(game).RuntimeName;
        using var temp = new TempFolder();
        var runtime = Directory.CreateDirectory(Path.Combine(temp.Path, "runtime")).FullName;
        PlaceStub(GameService.GameExe, runtime);
        // LOCALAPPDATA is process-wide, so it is redirected into the temp folder for the journal
        // and restored in finally.
        var localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(temp.Path, "local"));
        var games = new GameService { AppDataDirectory = Path.Combine(temp.Path, "data") };
        try
        {
            var settings = new AppSettings { InstallPath = runtime };
            var output = new List<string>();
            // The handler may run off the test thread; the same lock guards the later read.
            games.GameOutput += line => { lock (output) output.Add(line); };
            games.LaunchGame(GameLaunchRequest.From(settings, game));
            // The record carries the pid, start time and journal path that the reader and the
            // credit steps use.
            var record = games.RunningRecord!;
            Assert.Equal(game, games.RunningGame);
            Assert.StartsWith(Path.Combine(temp.Path, "local", "Talsabex", "session"), record.JournalPath);

            var logs = new ListLogs();
            // The reader gets the run's age, a callback that checks whether the pid is still this
            // run's process, a log sink and a 50 ms poll interval.
            var reader = new SessionJournalReader(SessionMonitor.LocationOf(record), record.Pid,
                () => DateTime.UtcNow - record.StartedUtc,
                () => SessionMonitor.Identify(record, GameService.Snapshot(record.Pid)),
                logs.For(record.Game).Append, TimeSpan.FromMilliseconds(50));
            using var exited = new CancellationTokenSource();
            var follow = Task.Run(() => reader.RunAsync(exited.Token));

            // Waits for a level-load line, so the status checked next reflects the game past its
            // title.
            await Until(() => reader.Snapshot.Lines.Any(l => l.Event == "level-load"));
            // ValrelioX stays at Title with no level, while Valrelio1 turns to Playing with the
            // level name from the journal.
            Assert.Equal(new SessionStatus(live, Level: level), SessionState.Of(reader.Snapshot, false).Current);
            Assert.Equal(name, reader.Snapshot.Game);
            Assert.False(reader.PipeRefused, string.Join("\n", logs.For(record.Game).Snapshot()));
            // Keeps the game alive past 1.2 s so the session has at least one whole second to
            // credit.
            await Until(() => DateTime.UtcNow - record.StartedUtc > TimeSpan.FromSeconds(1.2));

            // The player quits: the runtime is ended and the watcher sees it go.
            Process.Start("kill", ["-TERM", record.Pid.ToString()])!.WaitForExit();
            await Until(() => !games.IsGameRunning());
            var exitUtc = DateTime.UtcNow;
            var life = exitUtc - record.StartedUtc;
            // Cancelling only after the exit, then awaiting the task, lets the reader finish
            // before EndSeen is checked.
            exited.Cancel();
            await follow;
            Assert.True(reader.Snapshot.EndSeen);
            Assert.Equal(SessionActivity.Ended, SessionState.Of(reader.Snapshot, true).Current.Activity);
            lock (output) Assert.Contains(output, line => line.Contains(name + " started"));

            var entry = settings.For(game);
            // The length is the measured life, with the journal's last stamp as a floor once the
            // start was seen.
            var length = PlayTime.SessionLength(record.StartedUtc, exitUtc, life, reader.Snapshot);
            Assert.True(PlayTime.Credit(entry, record.StartedUtc, length, reader.Snapshot));
            // The total equals the one session's seconds, because this session is the only one
            // credited.
            Assert.Equal(entry.PlayTimeSeconds, entry.LastSession!.Seconds);
            Assert.Equal(live, entry.LastSession.LastStatus!.Activity);

            using var account = await SignedIn.StartAsync(_ => (200, SignedIn.Profile("Ana")));
            var outbox = new SessionOutbox(Path.Combine(temp.Path, "data"));
            var uploader = new SessionUploader(outbox, account.Session, account.Api, logs, () => game, "desk");
            // While an account is signed in, QueueAsync stores the report in the outbox and
            // returns true.
            Assert.True(await uploader.QueueAsync(record.Game, record.StartedUtc, exitUtc, entry.LastSession.Seconds, reader.Snapshot.Sid));
            var queued = Assert.Single(outbox.Pending()).Session.Session;
            // The queued report keeps the journal's sid, the runtime name as the game, and the
            // credited seconds.
            Assert.Equal((reader.Snapshot.Sid, name, entry.PlayTimeSeconds), (queued.Sid, queued.Game, queued.Seconds));
        }
        finally
        {
            // Restored whatever happened above, since other tests share the process environment.
            Environment.SetEnvironmentVariable("LOCALAPPDATA", localAppData);
            // A failed check must not leave the stand-in running.
            if (games.RunningRecord is { } left)
                Process.GetProcessById(left.Pid).Kill();
        }
    }

    /// <summary>The account API: GET /me names the account, POST /me/sessions gets the given status.</summary>
    static Task<SignedIn> AccountAsync(Func<string> account, int posted = 201) => SignedIn.StartAsync(r => r switch
    {
        { Method: "GET", Path: "/me" } => (200, SignedIn.Profile("Ana", account())),
        { Method: "POST", Path: "/me/sessions" } => (posted, posted < 300 ? "" : """{"error":"said no"}"""),
        _ => (404, ""),
    });

    /// <summary>
    /// Seen is filled by the server, so it is read under its own lock; only POST bodies are session
    /// reports.
    /// </summary>
    static List<SessionReport> Posted(SignedIn t)
    {
        lock (t.Server.Seen)
            return [.. t.Server.Seen.Where(r => r.Method == "POST").Select(r => JsonSerializer.Deserialize<SessionReport>(r.Body)!)];
    }

    [Fact]
    public async Task QueuedSessionsAreUploadedForTheirAccountAndLeaveTheQueue()
    {
        using var temp = new TempFolder();
        // The lambda captures this variable, so reassigning it changes which account /me names.
        var account = "6f1c2d3e-0000-4000-8000-000000000001";
        using var t = await AccountAsync(() => account);
        var outbox = new SessionOutbox(temp.Path);
        var uploader = new SessionUploader(outbox, t.Session, t.Api, new ListLogs(), () => GameId.Valrelio1, "desk");
        var start = new DateTime(2026, 1, 2, 10, 0, 0, DateTimeKind.Utc);

        Assert.True(await uploader.QueueAsync(GameId.Valrelio1, start, start.AddSeconds(90), 90, "sid-a"));
        // A null sid makes the report fall back to a sid made by the launcher.
        Assert.True(await uploader.QueueAsync(GameId.Valrelio2, start, start.AddSeconds(60), 60, null!));
        // Another account signs in: what the first one played waits for it.
        var first = account;
        account = "6f1c2d3e-0000-4000-8000-000000000002";
        // Signed in as another account, the upload posts nothing; the reports stay queued for the
        // account that played them.
        await Realm.SignInAsync(t.Session);
        await uploader.UploadAsync();
        Assert.Empty(Posted(t));

        account = first;
        await Realm.SignInAsync(t.Session);
        await uploader.UploadAsync();
        var posted = Posted(t);
        // The launcher-made sid is not known in advance, so the second report is matched by its
        // game name instead.
        Assert.Equal(["sid-a", "valrelio2"], posted.Select(p => p.Sid.StartsWith(SessionReport.LauncherSidPrefix) ? p.Game : p.Sid));
        // The first report posts exactly what was queued, with the device name given to the
        // uploader.
        Assert.Equal(new SessionReport("sid-a", "valrelio1", start, start.AddSeconds(90), 90, "desk"), posted[0]);
        Assert.Empty(outbox.Pending());

        await t.Session.SignOutAsync();
        // Once signed out, QueueAsync refuses and stores nothing.
        Assert.False(await uploader.QueueAsync(GameId.Valrelio1, start, start, 5, "sid-b"));
        Assert.Empty(outbox.Pending());
    }

    [Theory]
    [InlineData(201, 0, 2)] // Created
    [InlineData(409, 0, 2)] // Repeat
    [InlineData(422, 0, 2)] // Refused
    [InlineData(401, 2, 1)] // SignInRequired, after a refreshed token was refused too
    [InlineData(503, 2, 1)] // Failed
    public async Task TheQueueKeepsWhatTheServerDidNotTakeOrRefuse(int answer, int kept, int posts)
    {
        using var temp = new TempFolder();
        // Every POST to /me/sessions gets the status under test.
        using var t = await AccountAsync(() => "6f1c2d3e-0000-4000-8000-000000000001", answer);
        var outbox = new SessionOutbox(temp.Path);
        var uploader = new SessionUploader(outbox, t.Session, t.Api, new ListLogs(), () => GameId.Valrelio1, "desk");
        await uploader.QueueAsync(GameId.Valrelio1, DateTime.UtcNow, DateTime.UtcNow, 10, "one");
        await uploader.QueueAsync(GameId.Valrelio1, DateTime.UtcNow, DateTime.UtcNow, 20, "two");

        await uploader.UploadAsync();

        // Sids are made distinct because a 401 posts the same report again after a token refresh.
        // Created, repeat and refused each drop a report, so both are posted. On 401 or 503 the
        // upload stops after the first report and keeps both.
        Assert.Equal(posts, Posted(t).Select(p => p.Sid).Distinct().Count());
        Assert.Equal(kept, outbox.Pending().Count);
    }
}
