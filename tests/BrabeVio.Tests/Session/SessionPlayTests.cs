using System.Diagnostics;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;
using BrabeVio.Services;
using BrabeVio.Services.Account;
using BrabeVio.Services.Session;

namespace BrabeVio.Tests.Session;

/// <summary>
/// The play job on the stand-in runtime (stubs/gk.exe), then the upload of what it queued.
/// SessionMonitor hops to the WPF dispatcher, which the test host lacks, so the journal is
/// followed by the reader it builds, joined the way Begin and EndAsync join it.
/// </summary>
public class SessionPlayTests
{
    static string StubGk()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var stub = Path.Combine(dir.FullName, "stubs", GameService.GameExe);
            if (File.Exists(stub)) return stub;
        }
        throw new FileNotFoundException("stubs/gk.exe is not above the test folder");
    }

    static async Task Until(Func<bool> done)
    {
        for (var waited = Stopwatch.StartNew(); !done(); await Task.Delay(50))
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(20), "timed out");
    }

    [Fact]
    public async Task LaunchedGameIsFollowedToALiveStatusAndItsEndIsCreditedAndQueued()
    {
        using var temp = new TempDir();
        var runtime = Directory.CreateDirectory(Path.Combine(temp.Path, "runtime")).FullName;
        File.Copy(StubGk(), Path.Combine(runtime, GameService.GameExe));
        var localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(temp.Path, "local"));
        var games = new GameService { AppDataDirectory = Path.Combine(temp.Path, "data") };
        try
        {
            var settings = new AppSettings { InstallPath = runtime };
            var output = new List<string>();
            games.GameOutput += line => { lock (output) output.Add(line); };
            games.LaunchGame(GameLaunchRequest.From(settings, GameId.ValrelioX));
            var record = games.RunningRecord!;
            Assert.Equal(GameId.ValrelioX, games.RunningGame);
            Assert.StartsWith(Path.Combine(temp.Path, "local", "Talsabex", "session"), record.JournalPath);

            var logs = new ListLogs();
            var reader = new SessionJournalReader(SessionMonitor.LocationOf(record), record.Pid,
                () => DateTime.UtcNow - record.StartedUtc,
                () => SessionMonitor.Identify(record, GameService.Snapshot(record.Pid)),
                logs.For(record.Game).Append, TimeSpan.FromMilliseconds(50));
            using var exited = new CancellationTokenSource();
            var follow = Task.Run(() => reader.RunAsync(exited.Token));

            await Until(() => SessionState.Of(reader.Snapshot, false).Current.Activity == SessionActivity.Title);
            Assert.Equal("jakx", reader.Snapshot.Game);
            Assert.False(reader.PipeRefused, string.Join("\n", logs.For(record.Game).Snapshot()));
            await Until(() => DateTime.UtcNow - record.StartedUtc > TimeSpan.FromSeconds(1.2));

            // The player quits: the runtime is ended and the watcher sees it go.
            Process.Start("kill", ["-TERM", record.Pid.ToString()])!.WaitForExit();
            await Until(() => !games.IsGameRunning());
            var exitUtc = DateTime.UtcNow;
            var life = exitUtc - record.StartedUtc;
            exited.Cancel();
            await follow;
            Assert.True(reader.Snapshot.EndSeen);
            Assert.Equal(SessionActivity.Ended, SessionState.Of(reader.Snapshot, true).Current.Activity);
            lock (output) Assert.Contains(output, line => line.Contains("jakx started"));

            var entry = settings.For(GameId.ValrelioX);
            var length = PlayTime.SessionLength(record.StartedUtc, exitUtc, life, reader.Snapshot);
            Assert.True(PlayTime.Credit(entry, record.StartedUtc, length, reader.Snapshot));
            Assert.Equal(entry.PlayTimeSeconds, entry.LastSession!.Seconds);
            Assert.Equal(SessionActivity.Title, entry.LastSession.LastStatus!.Activity);

            var outbox = new SessionOutbox(Path.Combine(temp.Path, "data"));
            var uploader = new SessionUploader(outbox, new SignedInSession(), new RecordingAccountApi(), logs, () => GameId.ValrelioX, "desk");
            Assert.True(await uploader.QueueAsync(record.Game, record.StartedUtc, exitUtc, entry.LastSession.Seconds, reader.Snapshot.Sid));
            var queued = Assert.Single(outbox.Pending()).Session.Session;
            Assert.Equal((reader.Snapshot.Sid, "jakx", entry.PlayTimeSeconds), (queued.Sid, queued.Game, queued.Seconds));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", localAppData);
            // A failed check must not leave the stand-in running.
            if (games.RunningRecord is { } left)
                Process.GetProcessById(left.Pid).Kill();
        }
    }

    [Fact]
    public async Task QueuedSessionsAreUploadedForTheirAccountAndLeaveTheQueue()
    {
        using var temp = new TempDir();
        var outbox = new SessionOutbox(temp.Path);
        var account = new SignedInSession();
        var api = new RecordingAccountApi();
        var uploader = new SessionUploader(outbox, account, api, new ListLogs(), () => GameId.Valrelio1, "desk");
        var start = new DateTime(2026, 1, 2, 10, 0, 0, DateTimeKind.Utc);

        Assert.True(await uploader.QueueAsync(GameId.Valrelio1, start, start.AddSeconds(90), 90, "sid-a"));
        Assert.True(await uploader.QueueAsync(GameId.Valrelio2, start, start.AddSeconds(60), 60, null!));
        // Another account signs in: what the first one played waits for it.
        var first = api.Account;
        api.Account = Guid.NewGuid();
        account.Raise(true);
        await uploader.UploadAsync();
        Assert.Empty(api.Posted);

        api.Account = first;
        account.Raise(true);
        await uploader.UploadAsync();
        Assert.Equal(["sid-a", "valrelio2"], api.Posted.Select(p => p.Sid.StartsWith(SessionReport.LauncherSidPrefix) ? p.Game : p.Sid));
        Assert.Equal(new SessionReport("sid-a", "valrelio1", start, start.AddSeconds(90), 90, "desk"), api.Posted[0]);
        Assert.Empty(outbox.Pending());

        account.IsSignedIn = false;
        Assert.False(await uploader.QueueAsync(GameId.Valrelio1, start, start, 5, "sid-b"));
        Assert.Empty(outbox.Pending());
    }

    [Theory]
    [InlineData(SessionPostStatus.Created, 0, 2)]
    [InlineData(SessionPostStatus.Repeat, 0, 2)]
    [InlineData(SessionPostStatus.Refused, 0, 2)]
    [InlineData(SessionPostStatus.SignInRequired, 2, 1)]
    [InlineData(SessionPostStatus.Failed, 2, 1)]
    public async Task TheQueueKeepsWhatTheServerDidNotTakeOrRefuse(SessionPostStatus answer, int kept, int posts)
    {
        using var temp = new TempDir();
        var outbox = new SessionOutbox(temp.Path);
        var api = new RecordingAccountApi { Answer = _ => answer };
        var uploader = new SessionUploader(outbox, new SignedInSession(), api, new ListLogs(), () => GameId.Valrelio1, "desk");
        await uploader.QueueAsync(GameId.Valrelio1, DateTime.UtcNow, DateTime.UtcNow, 10, "one");
        await uploader.QueueAsync(GameId.Valrelio1, DateTime.UtcNow, DateTime.UtcNow, 20, "two");

        await uploader.UploadAsync();

        Assert.Equal(posts, api.Posted.Count);
        Assert.Equal(kept, outbox.Pending().Count);
    }
}
