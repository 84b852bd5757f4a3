using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using BrabeVio.Helpers;
using BrabeVio.Models.Games;
using BrabeVio.Models.Modes;
using System.ComponentModel;
using BrabeVio.Models;

namespace BrabeVio.Services.Modes;

/// <summary>
/// Upscales the pre-rendered cutscenes a game ships, and fetches the tool pack
/// that does it, reporting the current step and progress as it goes.
/// </summary>
public sealed class CutsceneUpscaleRunner : ObservableObject, ICutsceneUpscaleRunner
{
    private readonly ISettingsService _settings;
    private readonly IToolPackService _tools;
    private readonly ICutsceneUpscaleService _upscale;
    private readonly IToastService _toast;
    private readonly ILauncherLogs _logs;
    private CancellationTokenSource? _cts;

    private bool _isRunning;
    private CutsceneRunKind _kind;
    private GameInfo? _game;
    private string _stageText = "";
    private double _percent;

    // Each step's slice of one clip's share of the bar, as an offset and a span.
    private static (double Offset, double Span) Span(CutsceneStep step) => step switch
    {
        CutsceneStep.Probe => (0.00, 0.02),
        CutsceneStep.Extract => (0.02, 0.13),
        CutsceneStep.Upscale => (0.15, 0.75),
        _ => (0.9, 0.1),
    };

    public bool IsRunning
    {
        get => _isRunning;
        set => SetProperty(ref _isRunning, value);
    }

    /// <inheritdoc />
    public CutsceneRunKind Kind
    {
        get => _kind;
        set => SetProperty(ref _kind, value);
    }

    /// <summary>Which game the running job is for.</summary>
    public GameInfo? Game
    {
        get => _game;
        set => SetProperty(ref _game, value);
    }

    /// <inheritdoc />
    public event Action<GameId>? Completed;

    /// <inheritdoc />
    public string StageText
    {
        get => _stageText;
        set => SetProperty(ref _stageText, value);
    }

    public double Percent
    {
        get => _percent;
        set => SetProperty(ref _percent, value);
    }

    /// <summary>
    /// Doubles as the claim: set by a run method as soon as <see cref="ModeFor"/>
    /// accepts the request, so nothing that awaits between that point and the job
    /// visibly starting can let a second run in. Cleared with <see cref="IsRunning"/>,
    /// and by a method that bowed out without one.
    /// </summary>
    private CutsceneRunKind _claimed;

    /// <summary>Where this run has already got to, so the bar never moves backwards.</summary>
    private double _reached;

    public CutsceneUpscaleRunner(
        ISettingsService settings,
        IToolPackService tools,
        ICutsceneUpscaleService upscale,
        IToastService toast,
        ILauncherLogs? logs = null)
    {
        _settings = settings;
        _tools = tools;
        _upscale = upscale;
        _toast = toast;
        _logs = logs ?? new LauncherLogs();
    }

    /// <summary>
    /// The one mode a game offers that does all of this, or nothing, having
    /// <em>said why</em>: <c>null</c> when a run is already going, or the game
    /// has nothing pre-rendered to upscale.
    /// </summary>
    private GameMode? ModeFor(GameId game, GameInfo info)
    {
        // Either flag blocks a start: IsRunning covers a job that has visibly begun, _claimed the
        // awaits before it does.
        if (IsRunning || _claimed != CutsceneRunKind.None)
        {
            // Kind is set only once a job is running; before that the claim says which kind holds
            // the slot.
            _toast.Warning(
                (Kind != CutsceneRunKind.None ? Kind : _claimed) == CutsceneRunKind.Prepare
                    ? "Tools are already being fetched"
                    : "Cutscenes are already being upscaled",
                $"Let {Game?.ShortTitle} finish first.");
            return null;
        }

        // A game offers at most one mode with this id; any others are ignored here.
        var mode = ModeCatalog.For(game).FirstOrDefault(m => m.Id == ModeCatalog.UpscaledCutscenes);
        if (mode == null)
        {
            _toast.Info("No cutscene mode", $"{info.ShortTitle} has no pre-rendered cutscenes to upscale.");
        }

        return mode;
    }

    /// <summary>Fetches the tool pack ahead of an upscale, so the work can start at once.</summary>
    /// <returns>True when the tools were fetched and are now in place.</returns>
    /// <remarks>
    /// Claims before awaiting, so a second press cannot start a second, and frees
    /// the claim when the tools were already there or could not be had.
    /// </remarks>
    public async Task<bool> PrepareAsync(GameId game)
    {
        var info = GameCatalog.Get(game);
        if (ModeFor(game, info) == null)
        {
            return false;
        }

        _claimed = CutsceneRunKind.Prepare;
        Game = info;
        ToolPackStatus pack;
        try
        {
            // The check runs under the claim, so a second press during this await is turned away.
            pack = await _tools.CheckAsync(ToolPack.CutsceneUpscaler);
            if (pack.State == ToolPackState.Ready)
            {
                _toast.Info("Tools ready", $"Upscale {info.ShortTitle}'s cutscenes when you are ready.");
                // Already there: nothing was fetched, so false, and the finally frees the claim.
                return false;
            }

            if (pack.State == ToolPackState.Unavailable)
            {
                _toast.Error("Tools not available", pack.Message);
                return false;
            }
        }
        finally
        {
            // IsRunning is still false on every path out of this try, so the claim is always freed
            // here and retaken just below.
            if (!IsRunning)
            {
                _claimed = CutsceneRunKind.None;
            }
        }

        // Retaken because the finally above cleared it; nothing awaits between the two, so no
        // other run can slip in.
        _claimed = CutsceneRunKind.Prepare;
        Kind = CutsceneRunKind.Prepare;
        StageText = "Fetching tools";
        Percent = 0;
        IsRunning = true;
        var log = _logs.For(game);

        log.BeginSection($"Preparing {info.ShortTitle} cutscene tools");
        log.Append($"Into {pack.Directory}");
        _cts = new CancellationTokenSource();
        try
        {
            var progress = new Progress<(long Done, long Total)>(p =>
            {
                StageText = p.Total > 0
                    ? $"Fetching tools, {ByteFormat.Format(p.Done)} of {ByteFormat.Format(p.Total)}"
                    : "Fetching tools";
                // An unknown total (zero) keeps the bar at 0 rather than dividing by zero.
                Percent = p.Total > 0 ? Math.Clamp(100.0 * p.Done / p.Total, 0, 100) : 0;
            });

            var directory = await _tools.EnsureAsync(
                ToolPack.CutsceneUpscaler, progress, _cts.Token);

            Percent = 100;
            log.Append($"Tools at {directory}");
            _toast.Success("Tools ready", $"Upscale {info.ShortTitle}'s cutscenes when you are ready.");
            return true;
        }
        catch (OperationCanceledException)
        {
            log.Append("Preparing cancelled.");
            _toast.Info("Preparing cancelled", "Finished files are kept; Prepare again to carry on.");
            return false;
        }
        catch (ToolPackUnavailableException ex)
        {
            log.Append(ex.Message);
            _toast.Error("Tools not available", ex.Message);
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Append(ex.Message);
            _toast.Error("Preparing failed", ex.Message);
            return false;
        }
        finally
        {
            // Runs on every outcome, cancellation and failures included, so the slot and token are
            // always given back.
            EndRun(game);
        }
    }

    /// <inheritdoc />
    public async Task<bool> StartAsync(GameId game, IReadOnlyCollection<string>? only = null)
    {
        var info = GameCatalog.Get(game);
        if (ModeFor(game, info) == null)
        {
            return false;
        }

        _claimed = CutsceneRunKind.Upscale;
        Game = info;
        try
        {
            return await StartClaimedAsync(game, info, only);
        }
        finally
        {
            // No-op once the job is running; frees the claim for every
            // bow-out between here and there.
            if (!IsRunning)
            {
                _claimed = CutsceneRunKind.None;
            }
        }
    }

    /// <summary>The claimed body: everything after the one-run guard.</summary>
    private async Task<bool> StartClaimedAsync(
        GameId game, GameInfo info, IReadOnlyCollection<string>? only)
    {
        CutscenePlan plan;
        try
        {
            // Plan throws InvalidOperationException when the game's cutscenes are not set up; that
            // is reported, not thrown on.
            plan = _upscale.Plan(_settings.Load(), game);
        }
        catch (InvalidOperationException ex)
        {
            _toast.Error("Cutscenes not prepared", ex.Message);
            return false;
        }

        // No clips at all means the disc is missing, not that the work is done, hence a separate
        // message.
        if (plan.Clips.Count == 0)
        {
            _toast.Info("No cutscenes found",
                $"Import the {info.ShortTitle} disc first; the clips come from it.");
            return false;
        }

        if (plan.Pending.Count == 0)
        {
            _toast.Info("Cutscenes already upscaled", $"All {plan.Clips.Count} clips are done.");
            return false;
        }

        if (only != null)
        {
            // Names in only that are not pending (done, or unknown) are dropped; if none are left,
            // nothing starts.
            var choice = plan.Pending.Where(c => only.Contains(c.Name)).ToList();
            if (choice.Count == 0)
            {
                _toast.Info("No clips chosen", "Pick at least one clip to upscale.");
                return false;
            }

            // Clips keeps the full list, so the log still shows every clip on disk.
            plan = plan with { Pending = choice };
        }

        // Prepare normally fetches the pack; checked again here, since the upscale
        // must not rely on that.
        var pack = await _tools.CheckAsync(ToolPack.CutsceneUpscaler);
        // Downloadable gets its own hint; any other state that is not Ready shows the pack's own
        // message.
        if (pack.State != ToolPackState.Ready)
        {
            _toast.Info("Prepare first",
                pack.State == ToolPackState.Downloadable
                    ? "Prepare fetches the tools; Upscale runs once they are here."
                    : pack.Message);
            return false;
        }

        Game = info;
        Kind = CutsceneRunKind.Upscale;
        StageText = "Starting";
        Percent = 0;
        // Reset per run; otherwise a high mark from an earlier run would pin the bar.
        _reached = 0;
        IsRunning = true;
        var log = _logs.For(game);

        log.BeginSection($"Upscaling {info.ShortTitle} cutscenes");
        log.Append($"{plan.Clips.Count} clips on disk, {plan.Pending.Count} to do, into {plan.OutputDirectory}");
        log.Append($"Tools at {pack.Directory}");
        _cts = new CancellationTokenSource();
        try
        {
            var progress = new Progress<CutsceneProgress>(p =>
            {
                StageText = Describe(p);

                // A fresh reading never moves the bar backwards.
                _reached = Math.Max(_reached, PercentFor(p));
                Percent = _reached;

                foreach (var line in p.Lines)
                {
                    log.Append(line);
                }
            });

            // Cancel signals this token; a cancel before this line is never seen, since _cts was
            // only just made.
            await _upscale.RunAsync(plan, pack.Directory, progress, _cts.Token);

            // Forced to 100, since the last reading may land short of it.
            Percent = 100;
            log.Append("Cutscenes ready.");
            _toast.Success($"{info.ShortTitle} cutscenes ready",
                $"{plan.Pending.Count} clips upscaled. Switch the mode on to play them.");
            return true;
        }
        catch (OperationCanceledException)
        {
            log.Append("Upscaling cancelled.");
            _toast.Info("Upscaling cancelled", "Finished clips are kept; Upscale again to carry on.");
            return false;
        }
        catch (ToolFailedException ex)
        {
            log.Append(ex.Message);
            _toast.Error($"Upscaling failed while {StepName(ex.Step)}", "The log has the tool's last lines.");
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Append(ex.Message);
            _toast.Error("Upscaling failed", ex.Message);
            return false;
        }
        finally
        {
            EndRun(game);
        }
    }

    /// <summary>Frees the running job, so a mode can be chosen again.</summary>
    private void EndRun(GameId game)
    {
        // Disposed and nulled together, so a later Cancel finds null and does nothing.
        _cts?.Dispose();
        _cts = null;
        IsRunning = false;
        _claimed = CutsceneRunKind.None;
        Kind = CutsceneRunKind.None;
        // Raised after every run, whether it succeeded, failed or was cancelled, once the runner
        // is free again.
        Completed?.Invoke(game);
    }

    /// <summary>Halts the running job.</summary>
    public void Cancel() => _cts?.Cancel();

    /// <summary>What the bar says for a reading: the clip and the step it is on.</summary>
    public static string Describe(CutsceneProgress progress) =>
        $"Clip {progress.ClipIndex + 1} of {progress.ClipCount}: {progress.ClipName}, {StepName(progress.Step)}";

    /// <summary>The bar's position across the whole run, 0-100.</summary>
    public static double PercentFor(CutsceneProgress progress)
    {
        // A zero or negative clip count gives 0, which avoids dividing by zero.
        if (progress.ClipCount <= 0)
        {
            return 0;
        }

        // Example: clip index 1 of 4, Upscale at half done: share is 0.15 + 0.75 × 0.5 = 0.525, so
        // 100 × 1.525 / 4 ≈ 38.1.
        var (offset, span) = Span(progress.Step);
        // A StepFraction outside 0..1 is clamped, so one step never spills into the next step's
        // slice.
        var share = offset + (span * Math.Clamp(progress.StepFraction, 0, 1));

        // Each clip gets an equal 100 / ClipCount of the bar, however long it really takes.
        return Math.Clamp(100.0 * (progress.ClipIndex + share) / progress.ClipCount, 0, 100);
    }

    /// <summary>The name of a step as the bar reports it.</summary>
    public static string StepName(CutsceneStep step) => step switch
    {
        CutsceneStep.Probe => "reading",
        CutsceneStep.Extract => "extracting frames",
        CutsceneStep.Upscale => "upscaling",
        CutsceneStep.Encode => "encoding",
        _ => step.ToString().ToLowerInvariant(),
    };
}

/// <summary>Which tool this run is: none, the preparation pass, or the upscale.</summary>
public enum CutsceneRunKind { None, Prepare, Upscale }

/// <summary>
/// The cutscene upscale's one run at a time.
/// </summary>
public interface ICutsceneUpscaleRunner : INotifyPropertyChanged
{
    bool IsRunning { get; }
    CutsceneRunKind Kind { get; }
    GameInfo Game { get; }      // the run's game, whichever page shows it
    string StageText { get; }
    double Percent { get; }

    /// <summary>The preparation pass on its own.</summary>
    Task<bool> PrepareAsync(GameId game);

    /// <summary>
    /// only defaults to null; PrepareAsync is the way to run the preparation pass alone.
    /// </summary>
    Task<bool> StartAsync(GameId game, IReadOnlyCollection<string>? only = null);
    /// <summary>
    /// Takes no game, because the runner holds only one run at a time.
    /// </summary>
    void Cancel();
    event Action<GameId> Completed;
}
