/*
 * Drives MainViewModel end to end, as the window would, through its bar button and dialog commands
 * against a loopback feed. Each test checks what the view model leaves behind: files in the
 * install folder, saved settings and download state, the feed's request log, toasts and logs.
 * Launcher builds the graph, and Publish places a manifest and its files on the feed. Every call
 * into the view model goes through UiThread, a SynchronizationContext whose single thread runs
 * posted callbacks in order. Awaits inside commands therefore resume there, and each test awaits
 * the returned task before asserting. PausedInstallAsync is the shared path that stops an install
 * mid-file.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Services;
using BrabeVio.Tests.Account;
using BrabeVio.Tests.Download;
using BrabeVio.ViewModels;
using CommunityToolkit.Mvvm.Input;
using static BrabeVio.Tests.TestKit;

namespace BrabeVio.Tests.ViewModels;

/// <summary>
/// MainViewModel joined as App joins it: the real settings file, ApiService (its fixed feed URLs
/// sent to a loopback feed), DownloadService with the verify cache, DiscordService (presence off)
/// and AccountSession (a loopback realm, nobody signed in). What would reach the WPF dispatcher
/// stays out: toasts and logs are lists; the game service records launches, since a real launch
/// reports "running" at once to a handler that hops to the dispatcher; and the settings' change
/// event, whose handler hops there too, is not delivered. The view model is driven on one thread
/// that runs its posted work in order, as the window's UI thread does.
/// </summary>
internal sealed class Launcher : IDisposable
{
    /// <summary>
    /// Dispose closes these in order: the UI queue first, so late posts are dropped, then the feed,
    /// which also releases any held body, then the realm, then the temp folder.
    /// </summary>
    public TempFolder Temp { get; } = new();
    public LoopbackFeed Feed { get; } = new();
    public Realm Realm { get; } = new();
    public ToastRecorder Toasts { get; } = new();
    public ListLogs Logs { get; } = new();
    public RecordedGames Games { get; } = new();
    public SettingsService Settings { get; }
    public MainViewModel Vm { get; }
    private readonly UiThread _ui = new();

    public Launcher()
    {
        // The settings file is written before the view model exists, so its first Load already
        // sees the temp install path and Discord presence off.
        Settings = new SettingsService(Temp["appdata"]);
        var settings = Settings.Load();
        settings.InstallPath = Temp["install"];
        settings.HasChosenVerifyMode = true;
        settings.DiscordPresenceEnabled = false;
        Settings.Save(settings);
        // Only ApiService goes through ToFeed. DownloadService gets a plain HttpClient because the
        // manifest's base URL already points at the loopback feed's files/ path.
        Vm = new MainViewModel(new ApiService(new HttpClient(new ToFeed(Feed.BaseUri))), Games, new QuietSettings(Settings),
            new DownloadService(new HttpClient(), new VerifyCacheService(Temp["appdata"])), new DiscordService(),
            Realm.Session(new MemoryCredentials()), Toasts, new SidebarViewModel(), logs: Logs);
    }

    /// <summary>Publishes these files on the feed as runtime v2.1, with build keys for jakx.</summary>
    public ClientManifest Publish(params (string Path, byte[] Body)[] files)
    {
        // The manifest's files are fetched from Feed.Url("files/"). The build keys for "jakx" are
        // what the install test later expects to find saved in settings.
        var manifest = new ClientManifest("2.1", Feed.Url("files/"),
            [.. files.Select(f => InstallJobTests.Entry(f.Path, f.Body))], new() { ["jakx"] = new GameBuildKeys("d1", "c1") });
        // Each file is served under files/ and the manifest as JSON at client/manifest.json, the
        // path ApiService is redirected to.
        foreach (var (path, body) in files) Feed.Serve("files/" + path, body);
        Feed.Serve("client/manifest.json", JsonSerializer.SerializeToUtf8Bytes(manifest));
        return manifest;
    }

    /// <summary>Runs the work on the view model's UI thread.</summary>
    public Task Ui(Func<Task> work) => _ui.Run(work);

    /// <summary>
    /// Wraps a synchronous action in a completed task, so both overloads are awaited the same way.
    /// </summary>
    public Task Ui(Action work) => _ui.Run(() => { work(); return Task.CompletedTask; });

    /// <summary>The bar's main button, as the window presses it.</summary>
    public Task Press() => Ui(() => ((IAsyncRelayCommand)Vm.BottomBar.PrimaryActionCommand!).ExecuteAsync(null));

    public string Installed(string path) => Path.Combine(Temp["install"], path);

    /// <summary>
    /// Keeps only file downloads, leaving out manifest and changelog fetches, so the tests can
    /// compare exact download sequences.
    /// </summary>
    public List<(string Path, string? Range)> FileRequests => [.. Feed.Requests.Where(r => r.Path.StartsWith("files/"))];

    public void Dispose()
    {
        _ui.Dispose();
        Feed.Dispose();
        Realm.Dispose();
        Temp.Dispose();
    }
}

/// <summary>One thread that runs what is posted to it in order.</summary>
internal sealed class UiThread : SynchronizationContext, IDisposable
{
    /// <summary>
    /// Work is queued as callback and state pairs, as SynchronizationContext.Post hands them over.
    /// </summary>
    private readonly BlockingCollection<(SendOrPostCallback Work, object? State)> _queue = new();

    /// <summary>
    /// The thread installs this context on itself, so awaits in posted work resume on it. It drains
    /// the queue until CompleteAdding, and as a background thread it cannot keep the test process
    /// alive.
    /// </summary>
    public UiThread() => new Thread(() =>
    {
        SetSynchronizationContext(this);
        foreach (var (work, state) in _queue.GetConsumingEnumerable()) work(state);
    }) { IsBackground = true }.Start();

    public override void Post(SendOrPostCallback work, object? state)
    {
        // Work posted once the test is over (a check the view model left running) is dropped.
        try { _queue.Add((work, state)); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// SendOrPostCallback returns void, so the async lambda runs fire-and-forget. The
    /// TaskCompletionSource carries its completion or exception back to the caller, who would
    /// otherwise see neither.
    /// </summary>
    public Task Run(Func<Task> work)
    {
        var done = new TaskCompletionSource();
        Post(async _ =>
        {
            try { await work(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        return done.Task;
    }

    /// <summary>
    /// After CompleteAdding the loop ends once queued work is done, and any later Post throws
    /// inside Add and is swallowed there.
    /// </summary>
    public void Dispose() => _queue.CompleteAdding();
}

/// <summary>The settings file, without the change event (MainViewModel hands it to the WPF dispatcher).</summary>
internal sealed class QuietSettings(SettingsService file) : ISettingsService
{
    public AppSettings Load() => file.Load();
    public void Save(AppSettings settings) => file.Save(settings);
    public DownloadState LoadDownloadState() => file.LoadDownloadState();
    public void SaveDownloadState(DownloadState state) => file.SaveDownloadState(state);
    /// <summary>
    /// Empty accessors: the view model can subscribe, but the event never fires.
    /// </summary>
    public event Action? SettingsChanged { add { } remove { } }
}

/// <summary>The runtime counts as installed when gk.exe is in its folder; launches are recorded, not run.</summary>
internal sealed class RecordedGames : IGameService
{
    public List<GameLaunchRequest> Launched { get; } = [];
    /// <summary>
    /// The tests publish the runtime under GameService.GameExe, so once that file exists in the
    /// install folder the client counts as installed.
    /// </summary>
    public bool IsClientInstalled(string runtimeDirectory) => File.Exists(Path.Combine(runtimeDirectory, GameService.GameExe));
    public void LaunchGame(GameLaunchRequest request) => Launched.Add(request);
    public event Action<string>? GameOutput { add { } remove { } }
    public bool IsGameRunning() => false;
    public GameId? RunningGame => null;
    public DateTime? RunningSinceUtc => null;
    public RunningGameRecord RunningRecord => null!;
    public event Action<bool>? GameRunningChanged { add { } remove { } }
    public void StartGameWatcher() { }
    public void StopGameWatcher() { }
}

public sealed class MainViewModelJobTests
{
    /// <summary>
    /// Random bytes, so a file left from a previous step cannot match the published content by
    /// chance. The runtime is larger than the 200,000 bytes the feed holds back.
    /// </summary>
    private static readonly byte[] Data = RandomNumberGenerator.GetBytes(1_000);
    private static readonly byte[] Runtime = RandomNumberGenerator.GetBytes(500_000);

    /// <summary>
    /// Start, the bar's Install, the install dialog's confirm, then the bar's pause while the feed
    /// holds the runtime back part-way.
    /// </summary>
    private static async Task<string> PausedInstallAsync(Launcher l)
    {
        // The feed sends the first 200,000 bytes of gk.exe, then stalls until it is disposed,
        // keeping the download in flight for the pause.
        l.Feed.Hold("files/gk.exe", 200_000);
        await l.Ui(() => l.Vm.InitializeAsync());
        Assert.Equal((BottomBarState.HomeInstall, "Ready to install"), (l.Vm.BottomBar.State, l.Vm.BottomBar.ClientStatus));
        await l.Press();
        // From HomeInstall the bar's button opens the install dialog rather than starting a
        // download.
        Assert.Equal(ModalType.InstallDialog, l.Vm.ActiveModal);

        // Not awaited yet: the install runs until the pause below, so the test first waits for the
        // runtime's partial file.
        var install = l.Ui(() => l.Vm.ConfirmInstallCommand.ExecuteAsync(null));
        var partial = l.Installed("gk.exe.partial");
        // A partial file with bytes in it proves the held response has started arriving.
        await Until(() => File.Exists(partial) && new FileInfo(partial).Length > 0);
        Assert.Equal(BottomBarState.Downloading, l.Vm.BottomBar.State);
        await l.Press();
        // The pause makes the confirm command return, leaving the bar in its paused state.
        await install;
        Assert.Equal(BottomBarState.DownloadPaused, l.Vm.BottomBar.State);
        return partial;
    }

    [Fact]
    public async Task An_install_paused_from_the_bar_resumes_from_its_saved_state_and_records_the_runtime()
    {
        using var l = new Launcher();
        var manifest = l.Publish(("data/a.bin", Data), (GameService.GameExe, Runtime));

        var partial = await PausedInstallAsync(l);
        // The partial file's length is the offset the resume must ask for.
        var resumeFrom = new FileInfo(partial).Length;
        var paused = l.Settings.LoadDownloadState();
        Assert.Equal(("2.1", "gk.exe"), (paused.CurrentVersion, paused.InProgressFile));
        // Only data/a.bin finished before the pause, stored with its manifest hash, while gk.exe
        // is recorded as the file in progress.
        Assert.Equal(new Dictionary<string, string> { ["data/a.bin"] = manifest.Files[0].Sha256 }, paused.Completed);

        await l.Press();
        // The test polls for HomeImport, the bar state after the install, instead of relying on
        // the press to await the whole download.
        await Until(() => l.Vm.BottomBar.State == BottomBarState.HomeImport);

        Assert.Equal(Runtime, File.ReadAllBytes(l.Installed("gk.exe")));
        Assert.False(File.Exists(partial));
        // The hold was used up by the first request, so the ranged retry is answered in full from
        // resumeFrom with a 206. data/a.bin is not fetched again.
        Assert.Equal([("files/data/a.bin", null), ("files/gk.exe", null), ("files/gk.exe", $"bytes={resumeFrom}-")], l.FileRequests);
        var settings = l.Settings.Load();
        Assert.Equal(("2.1", new GameBuildKeys("d1", "c1")), (settings.RuntimeVersion, settings.RuntimeBuildKeys!["jakx"]));
        // A finished run leaves its version and nothing counted as done or in flight.
        var state = l.Settings.LoadDownloadState();
        Assert.Equal(("2.1", null, 0), (state.CurrentVersion, state.InProgressFile, state.Completed.Count));
        Assert.Contains((ToastType.Success, "Runtime installed", "v2.1 is ready to play."), l.Toasts.Shown);
    }

    [Fact]
    public async Task After_a_finished_install_an_install_into_a_new_empty_folder_fetches_every_file()
    {
        // This install runs with no hold, so confirm returns only after both files are down.
        using var l = new Launcher();
        l.Publish((GameService.GameExe, Runtime), ("data/a.bin", Data));
        await l.Ui(() => l.Vm.InitializeAsync());
        await l.Press();
        await l.Ui(() => l.Vm.ConfirmInstallCommand.ExecuteAsync(null));
        var settings = l.Settings.Load();
        // Moving the install path to an empty folder makes the next check find nothing installed.
        settings.InstallPath = l.Temp["moved"];
        l.Settings.Save(settings);

        await l.Ui(() => l.Vm.InitializeAsync());
        await l.Press();
        await l.Ui(() => l.Vm.ConfirmInstallCommand.ExecuteAsync(null));

        Assert.Equal(Runtime, File.ReadAllBytes(Path.Combine(l.Temp["moved"], "gk.exe")));
        // Four downloads are both files twice: nothing from the first install lets the second skip
        // a file.
        Assert.Equal(4, l.FileRequests.Count);
    }

    [Fact]
    public async Task A_cancelled_install_leaves_nothing_to_resume()
    {
        using var l = new Launcher();
        l.Publish((GameService.GameExe, Runtime));
        var partial = await PausedInstallAsync(l);
        // Counts manifest fetches, which is how the feed sees each check the view model runs.
        int Checks() => l.Feed.Requests.Count(r => r.Path == "client/manifest.json");
        var checks = Checks();

        // From the paused state the bar's second button asks for confirmation before cancelling.
        await l.Ui(() => ((IAsyncRelayCommand)l.Vm.BottomBar.SecondaryActionCommand!).ExecuteAsync(null));
        Assert.Equal(ModalType.CancelConfirm, l.Vm.ActiveModal);
        await l.Ui(() => l.Vm.CancelDownloadCommand.Execute(null));

        Assert.False(File.Exists(partial));
        var state = l.Settings.LoadDownloadState();
        Assert.Equal((null, 0), (state.InProgressFile, state.Completed.Count));
        Assert.Contains((ToastType.Warning, "Download cancelled", null), l.Toasts.Shown);
        // The check that follows runs to its end and finds the install still to do.
        await Until(() => Checks() == checks + 2 && !l.Vm.IsChecking && l.Vm.BottomBar.State == BottomBarState.HomeInstall);
    }

    [Fact]
    public async Task An_install_over_files_already_there_asks_once_then_replaces_them()
    {
        using var l = new Launcher();
        l.Publish((GameService.GameExe, Runtime), ("data/a.bin", Data));
        Directory.CreateDirectory(l.Installed("data"));
        // A file with the same path but different content stands in the way of the install.
        File.WriteAllText(l.Installed("data/a.bin"), "someone else's");
        await l.Ui(() => l.Vm.InitializeAsync());
        await l.Press();

        await l.Ui(() => l.Vm.ConfirmInstallCommand.ExecuteAsync(null));

        Assert.Equal((ModalType.OverwriteConfirm, 1), (l.Vm.ActiveModal, l.Vm.OverwriteFileCount));
        // The overwrite prompt comes before any download, and it counts one file to replace.
        Assert.Empty(l.FileRequests);

        await l.Ui(() => l.Vm.OverwriteConfirmProceedCommand.ExecuteAsync(null));

        Assert.Equal(Data, File.ReadAllBytes(l.Installed("data/a.bin")));
        Assert.Contains((ToastType.Success, "Runtime installed", "v2.1 is ready to play."), l.Toasts.Shown);
    }

    [Fact]
    public async Task An_update_found_at_start_replaces_the_changed_file_from_the_bar_and_keeps_a_backup()
    {
        using var l = new Launcher();
        l.Publish((GameService.GameExe, Runtime), ("data/a.bin", Data));
        Directory.CreateDirectory(l.Installed("data"));
        File.WriteAllBytes(l.Installed("gk.exe"), Runtime);
        // gk.exe matches the manifest and data/a.bin does not, so the check at start offers an
        // update of one file.
        File.WriteAllText(l.Installed("data/a.bin"), "v2.0");

        await l.Ui(() => l.Vm.InitializeAsync());
        Assert.Equal((BottomBarState.HomeUpdate, "Update available (1 files)"), (l.Vm.BottomBar.State, l.Vm.BottomBar.ClientStatus));
        await l.Press();

        Assert.Equal(Data, File.ReadAllBytes(l.Installed("data/a.bin")));
        Assert.Equal([("files/data/a.bin", null)], l.FileRequests);
        // The replaced file's old content is kept once, somewhere under the backup folder.
        var backup = Assert.Single(Directory.GetFiles(l.Installed(DownloadService.BackupDirName), "*", SearchOption.AllDirectories));
        Assert.Equal("v2.0", File.ReadAllText(backup));
        Assert.Equal("2.1", l.Settings.Load().RuntimeVersion);
        Assert.Contains((ToastType.Success, "Update complete", "v2.1 is ready to play."), l.Toasts.Shown);
    }

    [Theory]
    [InlineData(BottomBarState.HomeSignIn, "page Account")]
    [InlineData(BottomBarState.HomePlay, "launched ValrelioX")]
    // A running game: the button launches no second one.
    [InlineData(BottomBarState.HomeInGame, "nothing")]
    [InlineData(BottomBarState.Downloading, "paused")]
    [InlineData(BottomBarState.Error, "checked the feed")]
    public async Task The_bar_button_does_what_its_state_offers(BottomBarState state, string effect)
    {
        using var l = new Launcher();
        // The state is set directly, without a check, so the press acts on that state alone.
        l.Vm.BottomBar.State = state;

        await l.Press();

        var effects = new List<string>();
        if (l.Vm.ActiveModal is { } modal) effects.Add("modal " + modal);
        if (l.Vm.Sidebar.SelectedTarget != NavigationTarget.Home) effects.Add("page " + l.Vm.Sidebar.SelectedTarget);
        effects.AddRange(l.Games.Launched.Select(r => "launched " + r.Game));
        if (l.Vm.IsPaused) effects.Add("paused");
        if (l.Feed.Requests.Count > 0) effects.Add("checked the feed");
        // Every observed effect is joined into one string, so an unexpected extra effect fails the
        // row as well. An empty list reads "nothing".
        Assert.Equal(effect, effects.Count > 0 ? string.Join(", ", effects) : "nothing");
    }

    [Theory]
    [InlineData("## v2.1 - 2026-01-02\n### Runtime\n- **account:** sign-in keeps you signed in\n- faster loads\n", null, "2.1")]
    [InlineData("# Changelog\n", MainViewModel.NoChangelogPublished, null)]
    [InlineData(null, MainViewModel.NoChangelogPublished, null)]
    [InlineData("refused", MainViewModel.ChangelogUnreachable, null)]
    public async Task The_runtime_changelog_opens_on_its_tab_or_says_why_not(string? served, string? message, string? version)
    {
        using var l = new Launcher();
        // A refusal answers 500. Rows with nothing served get the feed's 404.
        if (served == "refused") l.Feed.Refuse("client/changelog.md", HttpStatusCode.InternalServerError);
        else if (served is not null) l.Feed.Serve("client/changelog.md", Encoding.UTF8.GetBytes(served));

        await l.Ui(() => l.Vm.OpenRuntimeChangelogCommand.ExecuteAsync(null));

        Assert.Equal((ModalType.Changelog, (int)ChangelogKind.Runtime, false),
            (l.Vm.ActiveModal, l.Vm.ChangelogTabIndex, l.Vm.IsLoadingChangelog));
        // A file with headings but no version section is treated the same as a missing one:
        // NoChangelogPublished with no entry.
        Assert.Equal((message, version), (l.Vm.ChangelogMessage, l.Vm.CurrentChangelogEntry?.Version));
        // A scoped change shows its scope, then its text; a plain one its text alone.
        Assert.Equal(version is null ? [] : [("account: ", "sign-in keeps you signed in"), ("", "faster loads")],
            l.Vm.CurrentChangelogEntry?.Changes.Select(c => (c.Lead, c.Plain)) ?? []);
        // Only the refused fetch writes the log line; a missing file is not logged.
        Assert.Equal(served == "refused",
            l.Logs.For(GameId.ValrelioX).Snapshot().Any(line => line.Contains("client/changelog.md could not be fetched")));
    }

    [Fact]
    public async Task Whats_new_shows_the_running_versions_entry_until_dismissed()
    {
        using var l = new Launcher();
        // The feed holds an Unreleased section, the running version with five items, and an older
        // version; only the running version's section is expected.
        l.Feed.Serve("client/launcher/changelog.md", Encoding.UTF8.GetBytes(
            $"## Unreleased\n### Launcher\n- next\n## v{BuildVersion.Current} - 2026-01-02\n### Launcher\n- **account:** one\n- two\n- three\n- four\n- five\n" +
            "## v0.0.1 - 2025-01-02\n### Launcher\n- old\n"));

        await l.Ui(l.Vm.LoadWhatsNewAsync);

        Assert.True(l.Vm.WhatsNewVisible);
        Assert.Equal($"What's new in v{BuildVersion.Current}", l.Vm.WhatsNewTitle);
        // Only the first four of the five items are shown, and the bold scope is shown as
        // "account: " before its text.
        Assert.Equal(["account: one", "two", "three", "four"], l.Vm.WhatsNewLines);

        await l.Ui(() => l.Vm.DismissWhatsNewCommand.Execute(null));
        await l.Ui(l.Vm.LoadWhatsNewAsync);

        Assert.False(l.Vm.WhatsNewVisible);
        Assert.Equal(BuildVersion.Current, l.Settings.Load().LastSeenChangelogVersion);
        // The single feed request shows that after dismissal the second load fetches nothing; it
        // is settled by the saved LastSeenChangelogVersion.
        Assert.Single(l.Feed.Requests);
    }
}
