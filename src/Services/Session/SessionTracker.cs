using BrabeVio.Models.Games;
using BrabeVio.Models.Session;

namespace BrabeVio.Services.Session;

/// <summary>
/// Gathers one gk pid's session from the lines the reader hands it. The pipe and the
/// file both serve the journal from its beginning, so every line comes twice: a line
/// already taken is dropped. Only this gk's own session-start is pinned, and only the
/// lines of the pinned session count.
/// </summary>
internal sealed class SessionTracker {
	private readonly int _pid;
	private readonly Func<TimeSpan> _processAge;
	private readonly Func<string?> _checkProcess;
	private readonly Action<string> _log;
	/// <summary>The raw text of every line taken or refused, so a repeat is dropped whichever source brings it.</summary>
	private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
	private readonly List<SessionLine> _lines = new();
	private SessionLine? _start;
	private long _lastT;
	private bool _endSeen;
	private SessionSnapshot _snapshot = SessionSnapshot.None;
	private bool _changed;

	/// <param name="processAge">How long gk has been running.</param>
	/// <param name="checkProcess">Why the pid is not the game's process any more, or null while it is.</param>
	public SessionTracker(int pid, Func<TimeSpan> processAge, Func<string?> checkProcess, Action<string> log) {
		_pid = pid;
		_processAge = processAge;
		_checkProcess = checkProcess;
		_log = log;
	}

	/// <summary>
	/// Pins <paramref name="start"/> as the session when it is this gk's own session-start.
	/// True when it is, including when that session is pinned already.
	/// </summary>
	public bool Pin(SessionLine start) {
		_seen.Add(start.Raw);
		if (start.Event != SessionEvents.SessionStart) return false;
		if (_start?.Sid == start.Sid) return true;

		var refusal = Refusal(start);
		if (refusal is not null) {
			_log($"A session-start for session {start.Sid} was skipped: {refusal}.");
			return false;
		}
		// A later start of this gk replaces one pinned from a journal an earlier run under the
		// same pid left behind; its lines go with it.
		_start = start;
		_lines.Clear();
		_lines.Add(start);
		_lastT = start.T;
		_endSeen = false;
		_changed = true;
		return true;
	}

	/// <summary>Takes one line from either source. True when it changed the session.</summary>
	public bool Apply(SessionLine line) {
		if (_seen.Contains(line.Raw)) return false;
		if (line.Event == SessionEvents.SessionStart) return Pin(line);
		_seen.Add(line.Raw);

		// Lines before the start is pinned, or of another session, are not this game's.
		if (_start is null || line.Sid != _start.Sid) return false;
		_lines.Add(line);
		_lastT = Math.Max(_lastT, line.T);
		if (line.Event == SessionEvents.SessionEnd) _endSeen = true;
		_changed = true;
		return true;
	}

	/// <summary>The session as it stands: the same object until something changes.</summary>
	public SessionSnapshot Snapshot() {
		if (_changed) {
			_snapshot = new SessionSnapshot(_start!, _lines.ToArray(), _lastT, _endSeen);
			_changed = false;
		}
		return _snapshot;
	}

	/// <summary>Why <paramref name="start"/> is not this gk's own session-start, or null when it is.</summary>
	private string? Refusal(SessionLine start) {
		if (start.Pid != _pid) return $"it names pid {start.Pid?.ToString() ?? "none"}, not gk {_pid}";
		// The journal's times count from gk's start; a start stamped later than gk has been
		// running was written by an earlier process under the same pid.
		var age = _processAge();
		if (TimeSpan.FromMilliseconds(start.T) > age + RunningGameRecord.StartTolerance)
			return $"it is stamped {start.T} ms, but gk {_pid} has run only {age.TotalMilliseconds:0} ms";
		// A second start replaces the pinned one only while gk still runs under the pid; after
		// that, whatever wrote it is not this game.
		if (_start is not null && _checkProcess() is { } gone) return $"session {_start.Sid} is already read and {gone}";
		return null;
	}
}
