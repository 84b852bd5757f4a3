using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Import;

namespace BrabeVio.Services.Import;

/// <summary>
/// Wraps <see cref="DiscImportService"/> so it can be started from anywhere in the window, and
/// so a second import cannot begin while one is already running.
/// </summary>
/// <remarks>
/// Kept separate from the service so the UI's running/idle state has one owner.
/// </remarks>
public sealed partial class DiscImportRunner : ObservableObject, IDiscImportRunner
{
    private readonly ISettingsService _settings;
    private readonly IDiscImportService _import;
    private readonly IToastService _toast;
    private readonly ILauncherLogs _logs;
    private readonly IDiscPreflight _preflight;
    private readonly IBuildStampStore _stamps;

    private CancellationTokenSource? _cts;

    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private ImportRunKind _kind;
    [ObservableProperty] private GameInfo? _game;

    /// <summary>Friendly stage label ({N} of {M} — name), shown above the bar.</summary>
    [ObservableProperty] private string _stageText = "";

    /// <summary>The extractor's own last line — shown under the label and in the import log.</summary>
    [ObservableProperty] private string _lastLine = "";

    /// <summary>Whole-run percentage, 0-100.</summary>
    [ObservableProperty] private double _percent;

    /// <summary>
    /// Who asked for the in-flight rebuild.
    /// </summary>
    [ObservableProperty] private string _rebuildPurpose = "";

    /// <summary>Raised when a run of either kind finishes or is cancelled.</summary>
    public event Action<GameId>? Completed;

    /// <summary>Turns the extractor's structured progress into observable state.</summary>
    private ImportProgressTracker? _tracker;

    public DiscImportRunner(
        ISettingsService settings,
        IDiscImportService import,
        IToastService toast,
        ILauncherLogs? logs = null,
        IDiscPreflight? preflight = null,
        IBuildStampStore? stamps = null)
    {
        _settings = settings;
        _import = import;
        _toast = toast;
        // Collaborators left out of the constructor fall back to defaults, so only settings,
        // import and toast must be supplied.
        _logs = logs ?? new LauncherLogs();
        _preflight = preflight ?? new DiscPreflight();
        _stamps = stamps ?? new BuildStampStore();
    }

    public bool IsExtractorAvailable(string runtimeDirectory) => _import.IsExtractorAvailable(runtimeDirectory);

    public bool HasExtractedDisc(string isoDataDirectory) => _import.HasExtractedDisc(isoDataDirectory);

    /// <summary>"Stage 2 of 5: Decompiling the ISO".</summary>
    public static string Describe(DiscImportProgress p)
        => $"Stage {p.StageNumber} of {p.StageCount}: {ExtractorExitCodes.StageName(p.Stage)}";

    /// <summary>How many level files the ISO carries.</summary>
    private static int CountLevels(string isoData)
    {
        try
        {
            // Only .DGO and .CGO files count, case-insensitively; a missing or unreadable folder
            // gives zero, which leaves the rebuild bar without a level-based estimate.
            return !Directory.Exists(isoData)
                ? 0
                : Directory.EnumerateFiles(isoData, "*", SearchOption.AllDirectories)
                    .Count(f => f.EndsWith(".DGO", StringComparison.OrdinalIgnoreCase)
                                || f.EndsWith(".CGO", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>Sizes the byte weights; any read failure is no estimate at all.</summary>
    private static long ImageBytes(string path)
    {
        try
        {
            // A missing disc image throws FileNotFoundException, an IOException, so it is caught
            // here and yields zero.
            return new FileInfo(path).Length;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// A run started while another is in flight is refused, with a toast saying what is running.
    /// </summary>
    private bool RefuseWhileRunning()
    {
        // This check is not atomic with setting IsRunning, so it relies on runs starting on the UI
        // thread.
        if (!IsRunning)
            return false;
        var what = Kind == ImportRunKind.Rebuild ? "A rebuild is already running" : "An import is already running";
        _toast.Warning(what, $"Let {Game?.ShortTitle} finish first.");
        return true;
    }

    /// <summary>
    /// Runs the extractor against the selected project and, on success, records the
    /// extraction in settings.
    /// </summary>
    /// <returns>True when the run started; false when settings or state refuse it.</returns>
    public async Task<bool> StartAsync(GameId game)
    {
        if (RefuseWhileRunning())
            return false;

        var info = GameCatalog.Get(game);

        DiscImportRequest request;
        BuildStamp? stamp;
        try
        {
            var settings = _settings.Load();
            // From throws InvalidOperationException for settings it cannot accept; that is the
            // only failure reported before the run state changes.
            request = DiscImportRequest.From(settings, game);

            // Captured before the run so a change of settings while it runs cannot mislabel it.
            stamp = StampFor(settings, game);
        }
        catch (InvalidOperationException exception)
        {
            _toast.Error("Import not started", exception.Message);
            return false;
        }

        Game = info;
        Kind = ImportRunKind.Import;
        StageText = "Starting";
        LastLine = "";
        Percent = 0;
        // An import is sized by image bytes with no level count yet, since the ISO has not been
        // extracted.
        _tracker = new ImportProgressTracker(imageBytes: ImageBytes(request.DiscImagePath), levelCount: 0);

        // Set before the first await, so a second run is refused from here on.
        IsRunning = true;

        var log = _logs.For(game);
        log.BeginSection($"Importing {info.ShortTitle}");
        _cts = new CancellationTokenSource();

        var progress = Follow(log, skippedFraction: 0);

        try
        {
            var preflight = _preflight.Check(request.DiscImagePath, info);
            log.Append(preflight.Message);
            if (!preflight.MayProceed)
            {
                _toast.Error("Import not started", preflight.Message);
                // Returning here still goes through finally, so IsRunning is cleared and Completed
                // fires even though the extractor never ran.
                return false;
            }

            var result = await _import.ImportAsync(request, progress, _cts.Token);
            log.Append(result.Message);

            if (result.Succeeded)
            {
                // Re-read before writing: the settings may have changed while the extractor ran.
                var settings = _settings.Load();
                var entry = settings.For(game);
                // Only the import record is changed on a fresh load, so edits made elsewhere
                // during the run are kept.
                entry.ImportedAtUtc = DateTime.UtcNow;
                entry.ImportedDiscPath = request.DiscImagePath;
                _settings.Save(settings);

                // The stamp is written after the settings record and never fails the run.
                WriteStamp(info, request.ProjectPath, stamp, log);

                Percent = 100;
                _toast.Success($"{info.ShortTitle} imported", "Ready to play.");
            }
            else
            {
                // FailedStage is read with .Value, so a failed result is expected always to name
                // its stage.
                _toast.Error($"{info.ShortTitle} import failed at {ExtractorExitCodes.StageName(result.FailedStage.Value)}",
                    result.Message);
            }
        }
        catch (OperationCanceledException)
        {
            log.Append("Import cancelled.");
            _toast.Info("Import cancelled", "Whatever was extracted so far stays for the next attempt.");
        }
        catch (FileNotFoundException exception)
        {
            log.Append(exception.Message);
            _toast.Error("Import not started", exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log.Append(exception.Message);
            _toast.Error("Import failed", exception.Message);
        }
        finally
        {
            EndRun(game);
        }

        // True means the run was started, not that it succeeded; failures and cancellation also
        // return true.
        return true;
    }

    /// <summary>
    /// Runs a full rebuild for the given purpose.
    /// </summary>
    public Task<bool> RebuildAsync(GameId game, string purpose)
    {
        var info = GameCatalog.Get(game);
        return RunRebuildAsync(
            game,
            RebuildScope.Full,
            purpose,
            section: $"Rebuilding {info.ShortTitle} for {purpose}",
            done: $"{Capitalise(purpose)} in. Ready to play.",
            cancelled: $"{info.ShortTitle}'s build is half done. Switch a pack off and on to rebuild it.");
    }

    /// <summary>
    /// Rebuilds for the selected runtime under the given scope.
    /// </summary>
    /// <remarks>
    /// Asking for <c>None</c> is refused — the launcher never starts a run that rebuilds nothing.
    /// </remarks>
    public Task<bool> RebuildForRuntimeAsync(GameId game, RebuildScope scope)
    {
        // Refused by throwing rather than returning false, because asking for None is a caller
        // error, not a runtime state.
        if (scope == RebuildScope.None)
            throw new ArgumentOutOfRangeException(nameof(scope), scope, "Expected a rebuild scope; None rebuilds nothing");
        var info = GameCatalog.Get(game);
        // The runtime words are fixed when the call is made, before the refusal check, and become
        // the rebuild purpose shown.
        var words = RuntimeWords(_settings.Load());
        var whose = scope == RebuildScope.Compile ? $"{info.ShortTitle}'s game code" : $"{info.ShortTitle} in full";
        return RunRebuildAsync(
            game,
            scope,
            words,
            section: $"Rebuilding {whose} for {words}",
            done: scope == RebuildScope.Compile ? $"Game code built for {words}. Ready to play." : $"Built for {words}. Ready to play.",
            cancelled: $"{info.ShortTitle}'s build is half done. Play rebuilds it first.");
    }

    /// <summary>The runtime being built, in the words the rebuild toast uses.</summary>
    private static string RuntimeWords(AppSettings settings)
        => settings.RuntimeVersion is { } version ? $"runtime v{version}" : "the installed runtime";

    /// <summary>One rebuild under a known scope: the callers choose it, this runs it.</summary>
    private async Task<bool> RunRebuildAsync(
        GameId game, RebuildScope scope, string purpose, string section, string done, string cancelled)
    {
        if (RefuseWhileRunning())
            return false;

        var info = GameCatalog.Get(game);

        DiscImportRequest request;
        BuildStamp? stamp;
        try
        {
            var settings = _settings.Load();
            request = DiscImportRequest.ForRebuild(settings, game, scope);
            stamp = StampFor(settings, game);
        }
        catch (InvalidOperationException exception)
        {
            _toast.Error("Rebuild not started", exception.Message);
            return false;
        }

        Game = info;
        Kind = ImportRunKind.Rebuild;
        RebuildPurpose = purpose;
        StageText = "Starting";
        LastLine = "";
        Percent = 0;

        // The byte weights stay at zero; the level count of the ISO sizes the rebuild.
        _tracker = new ImportProgressTracker(imageBytes: 0, levelCount: CountLevels(request.IsoDataDirectory));

        // As in StartAsync: before the first await.
        IsRunning = true;

        var log = _logs.For(game);
        log.BeginSection(section);
        _cts = new CancellationTokenSource();

        // The part of the bar the rebuild does not redo: a compile-scope run starts at 35%,
        // any other at 10%, and the rest is rescaled around it.
        var skippedFraction = scope == RebuildScope.Compile ? 0.35 : 0.1;

        var progress = Follow(log, skippedFraction);

        try
        {
            var result = await _import.RebuildAsync(request, progress, _cts.Token);
            log.Append(result.Message);

            if (result.Succeeded)
            {
                // The stamp was built before the run, so it records the runtime that was selected
                // when the rebuild began.
                WriteStamp(info, request.ProjectPath, stamp, log);
                Percent = 100;
                _toast.Success($"{info.ShortTitle} rebuilt", done);
            }
            else
            {
                _toast.Error($"{info.ShortTitle} rebuild failed at {ExtractorExitCodes.StageName(result.FailedStage.Value)}",
                    result.Message);
            }
        }
        catch (OperationCanceledException)
        {
            log.Append("Rebuild cancelled; the build is part old, part new until the next rebuild.");
            _toast.Warning("Rebuild cancelled", cancelled);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            log.Append(exception.Message);
            _toast.Error("Rebuild not started", exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log.Append(exception.Message);
            _toast.Error("Rebuild failed", exception.Message);
        }
        finally
        {
            EndRun(game);
        }

        return true;
    }

    /// <summary>
    /// Routes extractor progress to the log and to the bar, holding back the fraction the
    /// caller knows was skipped.
    /// </summary>
    private Progress<DiscImportProgress> Follow(ILauncherLog log, double skippedFraction)
        => new(p =>
        {
            StageText = Describe(p);
            LastLine = p.LastLine;
            foreach (var line in p.Lines)
            {
                log.Append(line);
                // Every line goes to the tracker before the fraction is read, so one report
                // reflects all the lines it carries.
                _tracker?.Observe(p.Stage, line);
            }

            var fraction = _tracker?.Fraction ?? 0;
            if (skippedFraction > 0)
                fraction = Math.Clamp((fraction - skippedFraction) / (1 - skippedFraction), 0, 1);
            Percent = fraction * 100;
        });

    /// <summary>Which build the run is about to produce — recorded only on success.</summary>
    /// <remarks>
    /// Uses the keys the selected runtime publishes (<see cref="AppSettings.RuntimeKeysFor"/>)
    /// together with its version. Null under a local build.
    /// </remarks>
    private static BuildStamp? StampFor(AppSettings settings, GameId game)
    {
        if (settings.RuntimeSource == RuntimeSource.LocalBuild)
            return null;
        // The build time is set at write time, once the run has finished.
        var keys = settings.RuntimeKeysFor(game);
        // The build time is left default here and filled in by WriteStamp on success.
        return new BuildStamp(
            settings.RuntimeVersion, keys?.Decompile, keys?.Compile, default);
    }

    /// <summary>Writes the stamp after a successful run; never fails the run over it.</summary>
    private void WriteStamp(GameInfo info, string projectPath, BuildStamp? stamp, ILauncherLog log)
    {
        if (stamp is null)
            return;
        try
        {
            // The time of writing is recorded, so a later stamp always marks the most recent
            // successful build.
            _stamps.Write(projectPath, info, stamp with { BuiltAtUtc = DateTime.UtcNow });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed stamp write only warns: the build stands, and the next version check will
            // ask for a rebuild.
            log.Append($"The build record {BuildStampStore.FileName} was not written: {exception.Message}");
            _toast.Warning($"{info.ShortTitle}'s build record was not written",
                $"The launcher will ask to rebuild it. {exception.Message}");
        }
    }

    /// <summary>
    /// An empty purpose is returned as is, so indexing the first character never throws.
    /// </summary>
    private static string Capitalise(string text)
        => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    private void EndRun(GameId game)
    {
        // The source is disposed and cleared before IsRunning drops, so a Cancel after the run
        // ends finds nothing to cancel.
        _cts?.Dispose();
        _cts = null;
        IsRunning = false;
        Kind = ImportRunKind.None;
        // Completed fires last, once the runner is idle, so a handler may start the next run
        // straight away.
        Completed?.Invoke(game);
    }

    public void Cancel() => _cts?.Cancel();
}
