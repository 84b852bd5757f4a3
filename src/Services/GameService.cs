using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using BrabeVio.Helpers;
using BrabeVio.Models.Games;
using BrabeVio.Services.Session;

namespace BrabeVio.Services;

public class GameService : IGameService
{
    /// <summary>
    /// Defaults to the launcher's data folder; the running-game record is saved, loaded and deleted
    /// under whatever this holds.
    /// </summary>
    public string AppDataDirectory { get; set; } = LauncherDataFolder.Root;

    public const string GameExe = "gk.exe";
    /// <summary>
    /// The watcher rereads state every 3 seconds, so an exit is noticed up to 3 seconds late.
    /// </summary>
    private static readonly TimeSpan GameWatchInterval = TimeSpan.FromSeconds(3);

    /// One launch at a time; guards the tracking fields below.
    private readonly object _trackLock = new();

    /// The game this launcher started or adopted. Alive while its archived process matches.
    private RunningGameRecord? _tracked;

    /// Present only for a launch this session makes; an adopted game has no handle.
    private Process? _handle;
    /// Serialises watcher start/stop and state transitions so they can't interleave or double-fire.
    private readonly object _gameWatchLock = new();
    private Timer? _gameWatchTimer;
    /// <summary>
    /// The state last reported through GameRunningChanged; Transition raises the event only when a
    /// new reading differs from it.
    /// </summary>
    private bool _lastGameRunning;

    /// What an archived pid+start time is checked against; the classification stays pure.
    internal Func<int, ProcessSnapshot?> Probe { get; set; } = Snapshot;

    public bool IsClientInstalled(string runtimeDirectory)
    {
        // A blank directory can't hold the runtime, and Path.Combine would otherwise resolve
        // against the working directory.
        if (string.IsNullOrWhiteSpace(runtimeDirectory))
            return false;
        try
        {
            return File.Exists(Path.Combine(runtimeDirectory, GameExe));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    public event Action<string>? GameOutput;

    /// <summary>
    /// Starts the runtime, records it as the tracked game, saves that record to disk and reports
    /// the change to running.
    /// </summary>
    public void LaunchGame(GameLaunchRequest request)
    {
        string exe = Path.Combine(request.RuntimeDirectory, GameExe);
        if (!File.Exists(exe))
            throw new FileNotFoundException($"Expected the runtime at {exe}", exe);

        // Process.Start can return null when the shell reuses an existing process; there would be
        // no pid to track.
        Process process = Process.Start(BuildStartInfo(request, exe))
            ?? throw new InvalidOperationException($"Expected a process for {exe}; Process.Start returned none");

        // A redirected child writes into buffers; it blocks once a pipe fills unless something
        // drains it, so both streams are read and forwarded.
        if (!request.ShowConsole)
        {
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                    GameOutput?.Invoke(e.Data);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                    GameOutput?.Invoke(e.Data);
            };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        SessionJournalLocation journal = SessionJournalLocation.For(
            pid: process.Id,
            gkArguments: BuildArguments(request),
            gkDirectory: request.RuntimeDirectory,
            localAppData: SessionJournalLocation.LocalAppData());
        // The start time from the process itself is preferred; it is what Matches compares when a
        // later session adopts this launch, so a reused pid isn't mistaken for it.
        RunningGameRecord record = new(
            Pid: process.Id,
            Game: request.Game,
            StartedUtc: StartTimeUtc(process) ?? DateTime.UtcNow,
            ExePath: exe,
            JournalPath: journal.FilePath);
        Process? replaced;
        lock (_trackLock)
        {
            replaced = _handle;
            _tracked = record;
            _handle = process;
        }
        // The handle of a launch this one replaces is released with its pipes.
        replaced?.Dispose();
        // Saved after the fields are set, so a launcher that starts later can adopt this game from
        // disk.
        record.Save(AppDataDirectory);
        Transition(true);
    }

    /// <summary>
    /// The command line <see cref="LaunchGame"/> would start, built without launching anything.
    /// </summary>
    public static ProcessStartInfo BuildStartInfo(GameLaunchRequest request, string exe)
    {
        ProcessStartInfo info = new(exe)
        {
            WorkingDirectory = request.RuntimeDirectory,
            UseShellExecute = request.ShowConsole,
            CreateNoWindow = !request.ShowConsole,
            RedirectStandardOutput = !request.ShowConsole,
            RedirectStandardError = !request.ShowConsole,
        };
        // ArgumentList quotes each member and keeps a path holding a space as one argument;
        // `Arguments` was a single string the shell re-splits.
        foreach (string argument in BuildArguments(request))
            info.ArgumentList.Add(argument);
        return info;
    }

    /// <summary>The arguments <see cref="BuildStartInfo"/> passes, separated so each keeps a space.</summary>
    public static IReadOnlyList<string> BuildArguments(GameLaunchRequest request)
    {
        List<string> arguments =
        [
            "--game", GameCatalog.Get(request.Game).RuntimeName,
        ];

        if (!string.IsNullOrWhiteSpace(request.ProjectPath))
        {
            arguments.Add("--proj-path");
            arguments.Add(request.ProjectPath);
        }
        // Only Remastered adds a flag; any other preset leaves the runtime on its default.
        if (request.Preset == GamePreset.Remastered)
        {
            arguments.Add("--preset");
            arguments.Add("remastered");
        }
        // Arguments after "--" go to the game itself, not to the runtime's own option parsing.
        arguments.Add("--");
        arguments.Add("-boot");
        arguments.Add("-fakeiso");
        if (request.Debug)
            arguments.Add("-debug");
        if (request.CutsceneDirectory is not null)
        {
            arguments.Add("-movies");
            arguments.Add(request.CutsceneDirectory);
        }
        // Split on single spaces, so an extra argument can't hold a space; blank or empty text
        // adds nothing.
        arguments.AddRange(request.ExtraArgs.Split(
            ' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        return arguments;
    }

    /// <summary>
    /// The launch as a command line to read: the executable followed by the same arguments
    /// <see cref="BuildArguments"/> passes, quoted where they hold a space. Display only; nothing
    /// is run from this text.
    /// </summary>
    public static string FormatCommandLine(GameLaunchRequest request)
    {
        // Only spaces trigger quoting; an argument that already holds a quote is shown as it
        // stands.
        string Quote(string arg) => arg.Contains(' ') ? $"\"{arg}\"" : arg;
        List<string> parts = [GameExe];
        parts.AddRange(BuildArguments(request).Select(Quote));
        return string.Join(' ', parts);
    }

    public bool IsGameRunning()
    {
        RunningGameRecord? record;
        Process? handle;
        lock (_trackLock)
        {
            record = _tracked;
            handle = _handle;
        }
        if (record is null)
            return false;

        // A launch from this session asks its own handle; an adopted game has none and is checked
        // by pid and start time.
        if (handle is not null)
        {
            try
            {
                return !handle.HasExited;
            }
            catch (InvalidOperationException)
            {
                // The handle no longer refers to a process, which counts as not running.
                return false;
            }
        }

        ProcessSnapshot? current = Probe(record.Pid);
        return current is not null && record.Matches(current);
    }

    /// <summary>
    /// Each read checks liveness again, so two reads can disagree if the game exits between them.
    /// </summary>
    public GameId? RunningGame => IsGameRunning() ? _tracked?.Game : null;

    /// <summary>When the running game started, UTC; null when nothing is running.</summary>
    public DateTime? RunningSinceUtc => IsGameRunning() ? _tracked?.StartedUtc : null;

    /// <summary>
    /// The live launch's archive, for a caller that needs more than running/not; null when
    /// nothing is running.
    /// </summary>
    public RunningGameRecord? RunningRecord => IsGameRunning() ? _tracked : null;

    public event Action<bool>? GameRunningChanged;

    /// <summary>Adopts a recorded launch, then polls whether the game still runs.</summary>
    public void StartGameWatcher()
    {
        lock (_gameWatchLock)
        {
            // A second call is ignored, so one timer is the most that ever polls.
            if (_gameWatchTimer is not null)
                return;

            // A launch that outlived the previous session must be adopted before anything asks
            // whether something runs; a second launcher would otherwise offer to start a second game.
            AdoptRecordedGame();
            // Taken before the timer starts, so the first tick reports only a real change, not the
            // adopted state.
            _lastGameRunning = IsGameRunning();
            _gameWatchTimer = new Timer(
                static state => ((GameService)state).Poll(),
                this,
                GameWatchInterval,
                GameWatchInterval);
        }
    }

    public void StopGameWatcher()
    {
        lock (_gameWatchLock)
        {
            _gameWatchTimer?.Dispose();
            _gameWatchTimer = null;
        }
    }

    /// Takes back a live recorded launch; a dead or reused one is closed rather than left to mislead.
    private void AdoptRecordedGame()
    {
        RunningGameRecord? recorded = RunningGameRecord.Load(AppDataDirectory);
        if (recorded is null)
            return;

        ProcessSnapshot? current = Probe(recorded.Pid);
        if (current is not null && recorded.Matches(current))
        {
            lock (_trackLock)
            {
                _tracked = recorded;
                _handle = null;
            }
            return;
        }

        // Deleted so later starts don't probe a pid that the system may have given to another
        // process.
        RunningGameRecord.Delete(AppDataDirectory);
    }

    internal void Poll()
    {
        // A pid can vanish between enumeration and the runtime's walk of its handles; that
        // snapshot is unusable, not a crash, and the next tick rereads from scratch.
        try
        {
            Transition(IsGameRunning());
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void Transition(bool running)
    {
        lock (_gameWatchLock)
        {
            // Launch and poll can both report the same state; only a change is acted on, so the
            // event never fires twice for one state.
            if (running == _lastGameRunning)
                return;
            _lastGameRunning = running;
        }

        // Once nothing runs the record is stale; drop it so the next start doesn't adopt it.
        if (!running)
        {
            Process? ended;
            lock (_trackLock)
            {
                ended = _handle;
                _tracked = null;
                _handle = null;
            }
            // The exited game's handle and redirect pipes are released.
            ended?.Dispose();
            RunningGameRecord.Delete(AppDataDirectory);
        }
        // Raised outside the lock, so a handler that starts or stops the watcher can't deadlock on
        // it.
        GameRunningChanged?.Invoke(running);
    }

    /// Null once the handle dies, so an exited game never blocks launching the next one.
    internal static ProcessSnapshot? Snapshot(int pid)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
            // Name and UTC start time are what a record is matched against, so a reused pid reads
            // as a different process.
            return new ProcessSnapshot(pid, process.ProcessName, process.StartTime.ToUniversalTime(), process.HasExited);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // GetProcessById throws ArgumentException when no process has this pid; access or exit
            // errors mean the same here.
            return null;
        }
    }

    /// <summary>
    /// StartTime throws once the process has exited or when access is denied; null lets the caller
    /// fall back to the current time.
    /// </summary>
    private static DateTime? StartTimeUtc(Process process)
    {
        try
        {
            return process.StartTime.ToUniversalTime();
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }
}
