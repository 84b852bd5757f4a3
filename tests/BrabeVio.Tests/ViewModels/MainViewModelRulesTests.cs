/*
 * Checks the launcher's pure rule functions on MainViewModel, SessionText and WhatsNew, each fed
 * inputs built from a short row key or flag string and compared as a whole result. None of these
 * tests touches the file system or network; they share only two read-only values. Race is a
 * finished-looking race status that rows vary with `with` expressions, and Launcher is a parsed
 * changelog with one unreleased and one released section.
 */
using System.Net;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;
using BrabeVio.Services;
using BrabeVio.ViewModels;

namespace BrabeVio.Tests.ViewModels;

/// <summary>The rules the download run, the bar and the session words rest on.</summary>
public sealed class MainViewModelRulesTests
{
    /// <summary>
    /// The saved key picks which state to build, version is that state's CurrentVersion, and the
    /// run being carried into is always "2.1"; kept means CarryOver handed back the very object it
    /// was given.
    /// </summary>
    [Theory]
    // An older launcher's list names no hashes: the run starts over, and says so when it had progress.
    [InlineData("legacy 2", "2.1", false, null, "no hash for its 2 completed files")]
    [InlineData("legacy 0", "2.1", false, null, null)]
    // Progress made under another version no longer counts.
    [InlineData("1 done", "2.0", false, "v2.0", "while v2.0 was downloading: its 1 completed file no longer counts")]
    [InlineData("in flight", null, false, "an unnamed version", "its 0 completed files no longer count")]
    // The same version, or no progress to lose: the state is kept as saved.
    [InlineData("1 done", "2.1", true, null, null)]
    [InlineData("nothing", "2.0", true, null, null)]
    public void A_saved_download_state_carries_over_only_to_the_version_it_was_downloading(
        string saved, string? version, bool kept, string? publishedOver, string? note)
    {
        // "legacy 2" gives two legacy names and "legacy 0" an empty list; "1 done" marks one
        // completed file; "in flight" only names a file mid-download, so its completed count is 0;
        // "nothing" leaves the state empty.
        var state = new DownloadState { CurrentVersion = version };
        if (saved.StartsWith("legacy")) state.LegacyCompletedFiles = saved == "legacy 2" ? ["a.bin", "b.bin"] : [];
        if (saved == "1 done") state.Completed["a.bin"] = "ab12";
        if (saved == "in flight") state.InProgressFile = "gk.exe";

        var carry = MainViewModel.CarryOver(state, "2.1");

        // Reference equality separates keeping the state from returning an equal-looking fresh
        // one.
        Assert.Equal(kept, ReferenceEquals(state, carry.State));
        // A discarded state must come back with no completed entries, no in-progress file and no
        // legacy list, checked together as one tuple.
        if (!kept) Assert.Equal((0, null, null), (carry.State.Completed.Count, carry.State.InProgressFile, carry.State.LegacyCompletedFiles));
        Assert.Equal(publishedOver, carry.PublishedOver);
        // When a note is expected, Notes holds exactly one entry that contains it as a substring.
        if (note is null) Assert.Empty(carry.Notes);
        else Assert.Contains(note, Assert.Single(carry.Notes));
    }

    /// <summary>
    /// A null answer builds a hash-mismatch failure; a status code builds an HTTP failure carrying
    /// that code.
    /// </summary>
    [Theory]
    [InlineData(null, "gk.exe did not match the v2.1 manifest")]
    [InlineData(HttpStatusCode.NotFound, "gk.exe answered 404 under the v2.1 manifest")]
    [InlineData(HttpStatusCode.InternalServerError, "gk.exe could not be downloaded under the v2.1 manifest: Download failed (gk.exe)")]
    public void A_file_that_did_not_download_is_worded_by_why(HttpStatusCode? answer, string said)
    {
        // Only the path and the version show up in the wording, so size and hash here just need to
        // be well formed.
        var file = new ManifestFile("gk.exe", 1, new string('0', 64));
        Exception why = answer is null
            ? new DownloadHashMismatchException(file, new string('1', 64))
            : new HttpRequestException("Download failed (gk.exe)", null, answer);

        // A 404 is worded by its code alone, while other HTTP failures append the exception
        // message after a colon.
        Assert.Equal(said, MainViewModel.DescribeManifestFileFailure(file, why, "2.1"));
    }

    [Theory]
    // Each row sets what the one before says, plus what must give way to it.
    [InlineData("downloading error checking", "", false, null)]
    [InlineData("error verifying", "gk.exe answered 404 under the v2.1 manifest", true, null)]
    [InlineData("verifying checking", "Verifying files (3 / 10)", false, null)]
    [InlineData("checking running", "Checking for updates...", false, null)]
    [InlineData("running timed racing no-disc", "Valrelio X running, 5 min · racing on Haven Forest", false, null)]
    [InlineData("running", "Valrelio X is running", false, null)]
    [InlineData("no-disc rebuild offline", "Valrelio X: disc not imported", false, null)]
    // A pending update comes before the data it would rebuild.
    [InlineData("no-disc pending checked", "Update available (2 files)", false, null)]
    [InlineData("rebuild offline", "Valrelio X: rebuild needed", false, null)]
    [InlineData("offline", "Ready to play", false, "Update server unreachable")]
    [InlineData("offline no-runtime", "Not installed. Update server unavailable.", true, null)]
    [InlineData("no-runtime", "Ready to install", false, null)]
    [InlineData("no-runtime signed-out", "Sign in to download the client", false, null)]
    [InlineData("checked", "Up to date (v2.1)", false, null)]
    [InlineData("auto-off", "Ready to play (auto-update off)", false, null)]
    public void The_client_status_says_the_most_pressing_thing(string on, string text, bool isError, string? offlineWarning)
    {
        // Has tests for a flag, and If passes its text only when the flag is set, otherwise null,
        // so unset inputs read as absent.
        var flags = on.Split(' ');
        bool Has(string flag) => flags.Contains(flag);
        string If(string flag, string text) => Has(flag) ? text : null!;

        // Runtime-installed, signed-in and auto-update are passed negated, so a row names only the
        // unusual case; "verifying" supplies 3 of 10, "pending" two files, and "timed" 5.5
        // minutes, which the expected text shows as "5 min".
        var status = MainViewModel.ComputeClientStatus(new MainViewModel.ClientStatusInputs(
            Has("downloading"), If("error", "gk.exe answered 404 under the v2.1 manifest"),
            Has("verifying") ? (3, 10) : null, Has("checking"), Has("offline"), !Has("no-runtime"), !Has("signed-out"),
            Has("pending") ? 2 : 0, If("checked", "2.1"), !Has("auto-off"), If("no-disc", "Valrelio X"),
            If("running", "Valrelio X"), If("rebuild", "Valrelio X: rebuild needed"),
            Has("timed") ? TimeSpan.FromMinutes(5.5) : null, If("racing", "racing on Haven Forest")));

        // Offline with a runtime stays a normal status with a separate warning; offline without
        // one becomes error text with no warning.
        Assert.Equal((text, isError, offlineWarning), (status.Text, status.IsError, status.OfflineWarning));
    }

    /// <summary>
    /// Pending is the space-separated manifest paths still to fetch, completed what this launcher
    /// finished, and removed the expected paths in order.
    /// </summary>
    [Theory]
    // Every pending file's .partial goes; the file itself only when this launcher finished it.
    [InlineData("gk.exe data/a.bin", "data/a.bin", "/g", "/g/gk.exe.partial /g/data/a.bin.partial /g/data/a.bin")]
    // Finished files are matched by their manifest path, case and all.
    [InlineData("data/a.bin", "DATA/A.BIN", "/g", "/g/data/a.bin.partial")]
    [InlineData(null, "data/a.bin", "/g", "")]
    [InlineData("data/a.bin", "data/a.bin", "", "")]
    public void A_cancel_and_remove_deletes_partials_and_only_the_files_it_finished(
        string? pending, string completed, string installPath, string removed)
    {
        // A null pending list reaches the method as null and must remove nothing.
        var files = pending?.Split(' ').Select(p => new ManifestFile(p, 1, "")).ToList();

        // An empty install path yields no paths even when files are pending.
        var paths = MainViewModel.ComputeCancelRemovePaths(files, completed.Split(' ').ToHashSet(), installPath);

        // Separators are turned into '/' so the expected strings hold on every platform.
        Assert.Equal(removed, string.Join(' ', paths).Replace(Path.DirectorySeparatorChar, '/'));
    }

    /// <summary>
    /// Mode "net-game-mgr-race" is shown as "race" in the expected texts, while "custom" is shown
    /// as it stands.
    /// </summary>
    private static readonly SessionStatus Race =
        new(SessionActivity.Racing, Track: "Haven Forest", Mode: "net-game-mgr-race", Players: 1);

    /// <summary>
    /// Every expected text gets " · 12 min" appended below, since 12.9 minutes rounds down to whole
    /// minutes.
    /// </summary>
    [Theory]
    [InlineData(SessionActivity.Racing, "Racing on Haven Forest (race, 1 player)")]
    [InlineData(SessionActivity.Finished, "Finished a race on Haven Forest (custom, 2 players): 1st")]
    [InlineData(SessionActivity.Loading, "Loading")]
    [InlineData(SessionActivity.Playing, "Playing in Spargus")]
    [InlineData(SessionActivity.Ended, "Closed")]
    public void A_session_is_said_from_what_the_game_is_doing(SessionActivity activity, string said)
    {
        var status = activity switch
        {
            SessionActivity.Racing => Race,
            SessionActivity.Finished => Race with { Activity = activity, Mode = "custom", Players = 2, Result = "1st" },
            SessionActivity.Playing => new SessionStatus(activity, Level: "Spargus"),
            _ => new SessionStatus(activity),
        };

        Assert.Equal(said + " · 12 min", SessionText.Live(status, TimeSpan.FromMinutes(12.9)));
    }

    /// <summary>
    /// 7,507 s is 2 h 5 min 7 s, so the duration drops the seconds while the clock keeps them; a
    /// negative span clocks as 0:00.
    /// </summary>
    [Theory]
    [InlineData(59, "under a minute", "0:59")]
    [InlineData(2_700, "45 min", "45:00")]
    [InlineData(7_507, "2 h 5 min", "2:05:07")]
    [InlineData(-5, "under a minute", "0:00")]
    public void Durations_read_to_the_minute_and_clocks_to_the_second(int seconds, string duration, string clock)
    {
        Assert.Equal((duration, clock), (SessionText.Duration(TimeSpan.FromSeconds(seconds)), SessionText.Clock(TimeSpan.FromSeconds(seconds))));
    }

    /// <summary>
    /// A null session gives an empty summary and no toast; the toast also stays null at 0 s, where
    /// there is no last status and no race.
    /// </summary>
    [Theory]
    [InlineData(null, null, false, "", null)]
    [InlineData(0, null, false, "Last session: under a minute", null)]
    [InlineData(3_600, SessionActivity.Racing, false, "Last session: 1 h 0 min, racing on Haven Forest (race, 1 player)", "You played 1 h 0 min.")]
    [InlineData(600, SessionActivity.Ended, true, "Last session: 10 min",
        "You played 10 min. Last race: finished a race on Haven Forest (race, 1 player): 2nd.")]
    public void The_last_session_is_summed_up_on_the_page_and_in_the_welcome_back(
        int? seconds, SessionActivity? last, bool raced, string summary, string? toast)
    {
        // null! leaves LastStatus or LastRace unset for rows that have none; a race adds its line
        // to the toast only, not to the summary.
        var session = seconds is { } s ? new LastSession
        {
            Seconds = s,
            LastStatus = last is { } activity ? Race with { Activity = activity } : null!,
            LastRace = raced ? Race with { Activity = SessionActivity.Finished, Result = "2nd" } : null!,
        } : null;

        Assert.Equal((summary, toast), (SessionText.Summary(session), SessionText.ExitToast(session)));
    }

    /// <summary>
    /// The changelog holds an Unreleased section and a dated v1.2.0 section, each with a Launcher
    /// heading.
    /// </summary>
    private static readonly ChangelogDocument Launcher = ChangelogDocument.Parse(
        "## Unreleased\n### Launcher\n- next\n## v1.2.0 - 2026-01-02\n### Launcher\n- resumes downloads\n");

    /// <summary>
    /// The current version is matched after trimming and ignoring a leading v or V, the result's
    /// Version reads "1.2.0", and a version with no entry, or "Unreleased", gives nothing.
    /// </summary>
    [Theory]
    [InlineData(" V1.2.0 ", "1.1.0", "1.2.0")]
    // Dismissed already, under either spelling.
    [InlineData("1.2.0", "v1.2.0 ", null)]
    [InlineData("1.3.0", null, null)]
    [InlineData("Unreleased", null, null)]
    public void Whats_new_is_the_running_versions_released_entry_until_dismissed(string current, string? seen, string? shown)
    {
        Assert.Equal(shown, WhatsNew.For(current, seen, Launcher)?.Version);
    }
}
