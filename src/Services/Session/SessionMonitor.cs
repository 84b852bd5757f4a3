using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;

namespace BrabeVio.Services.Session;

/// <summary>
/// Follows the session of the one game that is running, from the start of
/// its session journal to the end. Alongside the journal, it keeps what the
/// launcher measured of the same session.
///
/// The journal is read off the thread pool while gk runs.
/// <see cref="EndAsync"/> stops the follow once the file has been read to
/// its end, and returns what was read.
///
/// <para>
/// The session is attributed by gk's pid, so a previous session's file is
/// never read as the new game's. A pipe found by name is checked against the
/// process that was asked for.
/// </para>
/// </summary>
public sealed partial class SessionMonitor : ObservableObject, ISessionMonitor {
	/// <summary>
	/// How long <see cref="EndAsync"/> waits for the follow's last journal
	/// read once the game is gone. After that, the session ends on what was
	/// read.
	/// </summary>
	public static readonly TimeSpan EndTimeout = TimeSpan.FromSeconds(5);

	/// <summary>What has been read of the current session so far.</summary>
	[ObservableProperty]
	private SessionSnapshot _session = SessionSnapshot.None;

	/// <summary>The game the current session belongs to.</summary>
	[ObservableProperty]
	private GameId? _game;

	/// <summary>True while the journal is being followed.</summary>
	[ObservableProperty]
	private bool _isFollowing;

	/// <summary>
	/// The whole state of the current session, derived from its snapshot and
	/// from whether the game has exited.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Status))]
	private SessionState _state = SessionState.Of(SessionSnapshot.None, false);

	/// <summary>The current session status.</summary>
	public SessionStatus Status => State.Current;

	/// <summary>
	/// Every change of Session also refreshes State, and through it Status, using the current exit
	/// flag.
	/// </summary>
	partial void OnSessionChanged(SessionSnapshot value) => State = SessionState.Of(value, _exited);

	/// <summary>
	/// While a session is followed, this is the age of its game's process.
	/// After the session ends, it is what was measured at the end.
	/// </summary>
	public TimeSpan Elapsed => _endedAt ?? _current?.Age() ?? TimeSpan.Zero;

	private readonly ILauncherLogs _logs;
	private Follow? _current;
	private bool _exited;
	private TimeSpan? _endedAt;
	private Timer? _tick;

	/// <summary>Composition seam: where a game's session journal is.</summary>
	internal Func<RunningGameRecord, SessionJournalLocation> Locate { get; set; } = LocationOf;

	/// <summary>Composition seam: the reader's pass spacing.</summary>
	internal TimeSpan PollInterval { get; set; } = SessionJournalReader.DefaultPollInterval;

	/// <summary>Composition seam: the stopwatch tick spacing, one second in production.</summary>
	internal TimeSpan TickInterval { get; set; } = TimeSpan.FromSeconds(1);

	/// <summary>Composition seam: what is running under a pid.</summary>
	internal Func<int, ProcessSnapshot> Probe { get; set; } = GameService.Snapshot;

	/// <summary>Composition seam: the current UTC time.</summary>
	internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

	public SessionMonitor(ILauncherLogs logs) => _logs = logs;

	/// <summary>Why <paramref name="process"/> is not the started game, or null when it is.</summary>
	internal static string? Identify(RunningGameRecord game, ProcessSnapshot? process) {
		// Order matters: Matches is checked before the exit and name tests, so a matching record
		// is accepted whatever the later tests would say.
		if (process is null) return $"no process {game.Pid} is running";
		if (game.Matches(process)) return null;
		if (process.HasExited) return $"process {game.Pid} has exited";
		if (!string.Equals(process.Name, "gk", StringComparison.OrdinalIgnoreCase)) return $"process {game.Pid} is {process.Name}, not gk";
		return $"process {game.Pid} started at {process.StartedUtc:O}, not at gk's recorded {game.StartedUtc:O}";
	}

	/// <summary>
	/// Begins following <paramref name="game"/>'s session.
	/// <paramref name="postStart"/>, that the launcher saw the game start, is kept for the end of the session.
	/// </summary>
	public void Begin(RunningGameRecord game, bool postStart = false) {
		if (_current is { } current) {
			// A second Begin for the pid already followed is ignored, keeping the running follow
			// and its figures.
			if (current.Record.Pid == game.Pid) return;

			// Another game replaces the one being followed, so that follow is stopped.
			current.Stop.Cancel();
		}
		var location = Locate(game);
		var log = _logs.For(game.Game);
		// The game's age when the follow starts, plus the stopwatch since
		// then. This gives the same figure at any later moment without
		// asking the clock again.
		var ageAtBegin = UtcNow() - game.StartedUtc;
		var clock = Stopwatch.StartNew();
		// Example: a game that started 3 s before Begin reads 3 s plus the stopwatch, so after 10
		// s more Age returns 13 s.
		TimeSpan Age() => ageAtBegin + clock.Elapsed;

		var reader = new SessionJournalReader(location, game.Pid, Age, () => Identify(game, Probe(game.Pid)), log.Append, PollInterval);

		var follow = new Follow(game, reader, new CancellationTokenSource(), new CancellationTokenSource(), Age, postStart);

		reader.Changed += snapshot => OnUiThread(() => {
			// A snapshot from a replaced follow can still arrive through the dispatcher; the
			// reference check drops it.
			if (ReferenceEquals(_current, follow)) Session = snapshot;
		});
		_current = follow;
		_exited = false;
		_endedAt = null;
		Game = game.Game;
		Session = SessionSnapshot.None;
		State = SessionState.Of(Session, false);
		IsFollowing = true;

		// Any earlier tick timer is disposed first, so only one timer ever raises Elapsed.
		_tick?.Dispose();
		_tick = new Timer(_ => OnUiThread(() => {
			OnPropertyChanged(nameof(Elapsed));
		}), null, TickInterval, TickInterval);
		log.Append($"Reading gk {game.Pid}'s session journal at {location.FilePath}.");

		follow.Run = Task.Run(() => reader.RunAsync(follow.Exited.Token, follow.Stop.Token));
	}

	/// <summary>
	/// Ends the current session with what was read. The follow's last read of
	/// the file is awaited for up to <see cref="EndTimeout"/> before the
	/// session is given up.
	/// </summary>
	public async Task<SessionEnd> EndAsync() {
		if (_current is not { } follow) return new SessionEnd(Session, null);
		// Elapsed is frozen before anything else, so the figure does not include the wait for the
		// final read.
		_endedAt = follow.Age();
		// With _current cleared, queued Changed callbacks from this follow no longer update
		// Session; the reader's own final snapshot is taken below instead.
		_current = null;
		_exited = true;

		_tick?.Dispose();
		_tick = null;
		follow.Exited.Cancel();

		var log = _logs.For(follow.Record.Game);
		try {
			// Cancelling Exited lets the reader do its last file pass and finish; this waits for
			// it, but no longer than EndTimeout.
			await follow.Run!.WaitAsync(EndTimeout);
			follow.Exited.Dispose();
			follow.Stop.Dispose();
		} catch (TimeoutException) {
			// After a timeout the follow is stopped but its token sources are not disposed, since
			// the reader may still be using them.
			follow.Stop.Cancel();
			log.Append($"The session journal's last read did not finish within {EndTimeout.TotalSeconds:0} s; the session ends on what was read.");
		}

		Session = follow.Reader.Snapshot;
		State = SessionState.Of(Session, true);
		IsFollowing = false;
		OnPropertyChanged(nameof(Elapsed));
		log.Append(Describe(Session));

		// The measured life counts only for a game whose start was seen.
		TimeSpan? life;
		if (!follow.SawStart) life = null;
		else life = _endedAt;
		return new SessionEnd(Session, life);
	}

	/// <summary>A one-line summary of what was read from the journal.</summary>
	internal static string Describe(SessionSnapshot session) {
		if (session.Start is null) return "No session was read from the journal.";

		var tail = session.EndSeen ? "session-end read" : "no session-end";
		return $"Session {session.Sid}: {session.Lines.Count} lines to {session.LastT} ms, {tail}.";
	}

	/// <summary>
	/// Where <paramref name="game"/>'s session journal is. A journal path
	/// recorded for the game replaces the derived file path.
	/// </summary>
	public static SessionJournalLocation LocationOf(RunningGameRecord game) {
		var location = SessionJournalLocation.For(game.Pid, Array.Empty<string>(), Path.GetDirectoryName(game.ExePath) ?? "", SessionJournalLocation.LocalAppData());
		var journalPath = game.JournalPath;
		// An empty recorded path counts as none, and the derived file path is kept.
		if (journalPath is null || journalPath.Length <= 0) return location;
		return location with { FilePath = journalPath };
	}

	/// <summary>
	/// Marshals a follow-thread observation onto the WPF dispatcher. It uses
	/// BeginInvoke rather than Invoke, so the reader never waits on the UI
	/// thread.
	/// </summary>
	private static void OnUiThread(Action action) {
		var dispatcher = Application.Current?.Dispatcher;
		if (dispatcher is { } target) {
			if (!target.CheckAccess()) {
				target.BeginInvoke(action);
				return;
			}
		}
		// Without an application dispatcher, or already on the UI thread, the action runs at once
		// on the calling thread.
		action();
	}

	private sealed class Follow(RunningGameRecord record, SessionJournalReader reader, CancellationTokenSource exited, CancellationTokenSource stop,
		Func<TimeSpan> age, bool sawStart) {
		public bool SawStart { get; } = sawStart;
		public Func<TimeSpan> Age { get; } = age;
		public RunningGameRecord Record { get; } = record;
		public SessionJournalReader Reader { get; } = reader;
		public CancellationTokenSource Exited { get; } = exited;
		public CancellationTokenSource Stop { get; } = stop;
		public Task? Run { get; set; }
	}
}
