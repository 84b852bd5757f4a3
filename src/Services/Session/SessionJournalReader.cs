using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using BrabeVio.Models.Session;

namespace BrabeVio.Services.Session;

/// <summary>
/// Follows one game pid's session journal: the journal file and, alongside
/// it, the named pipe that serves the journal from its beginning. The pipe
/// is tried first, but it is never the only way to follow. Before its lines
/// are trusted, the pipe is checked against the game process and against
/// the game's session-start greeting.
///
/// The file is read in bounded sequential chunks on every pass, and the
/// reader keeps taking passes until the game exits. Lines are cut at LF. A
/// final line that still has no LF when the game is gone is parsed once
/// more and ignored if it is not a record.
/// </summary>
public sealed class SessionJournalReader {
	/// <summary>Default spacing between file passes.</summary>
	public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(500);
	/// <summary>
	/// One chunk buffer is allocated per file pass; a pass keeps reading chunks until the file
	/// reports no more bytes, so a large backlog is taken in one pass.
	/// </summary>
	private const int ChunkBytes = 64 * 1024;

	private readonly SessionJournalLocation _location;
	private readonly int _pid;
	private readonly Action<string> _log;
	private readonly TimeSpan _pollInterval;
	private readonly SessionTracker _tracker;
	private readonly Func<string?> _checkProcess;
	private readonly object _gate = new();

	/// <summary>
	/// Byte position in the file up to which everything has been read, including bytes still held
	/// in the partial line; it only moves forward, except when the file shrinks.
	/// </summary>
	private long _offset;
	/// <summary>
	/// Bytes after the last LF seen. They survive between passes, so a line split across two passes
	/// or two chunks is decoded whole, and a multi-byte UTF-8 character is never split.
	/// </summary>
	private readonly List<byte> _partial = new();
	private SessionSnapshot _snapshot = SessionSnapshot.None;
	private bool _pipeRefused;
	private bool _fileSeen;
	private bool _fileErrorLogged;
	private bool _malformedLogged;
	/// <summary>
	/// Volatile because it is set by the exited token's registration callback, which may run on
	/// another thread than the follow loop.
	/// </summary>
	private volatile bool _exited;

	/// <param name="checkProcess">
	/// Says why the pid is not the game's process, or null when it is.
	/// </param>
	/// <param name="pollInterval">
	/// Spacing between file passes; null means <see cref="DefaultPollInterval"/>.
	/// </param>
	public SessionJournalReader(SessionJournalLocation location, int pid, Func<TimeSpan> processAge, Func<string?> checkProcess, Action<string> log,
		TimeSpan? pollInterval = null) {
		_location = location;
		_pid = pid;
		_log = log;
		_pollInterval = pollInterval ?? DefaultPollInterval;
		_checkProcess = checkProcess;
		// The tracker gets the wrapped check rather than the raw one, so once the game has exited
		// it sees the exit instead of probing the pid again.
		_tracker = new SessionTracker(pid, processAge, CheckProcess, log);
	}

	/// <summary>
	/// Records that the game has exited. After that, the process check
	/// reports the exit and does not consult the liveness source again.
	/// </summary>
	internal void MarkExited() => _exited = true;

	private string? CheckProcess() {
		// After exit the pid may already belong to another process, so the liveness source is not
		// asked again.
		if (_exited) return $"gk {_pid} has exited";
		return _checkProcess();
	}

	/// <summary>Raised on a non-UI thread when the session's derived state changes.</summary>
	public event Action<SessionSnapshot>? Changed;

	/// <summary>The current derived session state.</summary>
	public SessionSnapshot Snapshot {
		get {
			lock (_gate) return _snapshot;
		}
	}

	/// <summary>Whether the pipe was unavailable and the file is the whole source.</summary>
	public bool PipeRefused => _pipeRefused;

	/// <summary>
	/// Follows the journal until <paramref name="exited"/> is set, then reads
	/// the file once more and finishes it. <paramref name="stop"/> ends the
	/// follow at once.
	/// </summary>
	public async Task RunAsync(CancellationToken exited, CancellationToken stop = default) {
		using var either = CancellationTokenSource.CreateLinkedTokenSource(exited, stop);
		// Registered before the loop, so the exit is noted even while a pipe read is awaiting a
		// line.
		using var registration = exited.Register(MarkExited);

		while (!stop.IsCancellationRequested) {
			// Once the game has exited the pipe is not tried again; only the file pass and its
			// finish remain.
			if (!_pipeRefused && !exited.IsCancellationRequested) {
				await TryPipeAsync(exited, either.Token);
			}
			// Runs after a pipe read ends for any reason, so lines the pipe never delivered are
			// still taken from the file.
			PollFile();
			if (exited.IsCancellationRequested) {
				// The game is gone, so the file's last line either ended with
				// its LF or was cut short for good.
				FinishFile();
				return;
			}
			// SuppressThrowing lets a cancelled delay fall through to the loop checks instead of
			// throwing; an exit then leads straight to the final file pass.
			await Task.Delay(_pollInterval, either.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
		}
	}

	private async Task TryPipeAsync(CancellationToken exited, CancellationToken either) {
		// Any outcome other than Refused with a null stream counts as not yet available.
		var (outcome, stream, detail) = SessionPipe.TryConnect(_location.PipeName, _pid);

		if (outcome == SessionPipe.Outcome.Refused) {
			// The pipe cannot be used: the file alone is the source, and the
			// pipe is not tried again.
			_pipeRefused = true;
			_log($"Reading the session journal from the file alone: {detail}.");
			return;
		}

		// The pipe is not there yet; a later pass tries again.
		if (stream is null) return;

		var identity = CheckProcess();
		if (identity is not null) {
			// A pipe found by name is not assumed to be gk's: the process is
			// checked once before the pipe is read, and a pipe that does not
			// belong to the game is never followed.
			stream.Dispose();
			_pipeRefused = true;
			_log($"Reading the session journal from the file alone: the session pipe {_location.PipeName} is served by pid {_pid}, but {identity}.");
			return;
		}

		using (stream) {
			// The file gets one pass here as well, because it is the record
			// that outlives gk's exit.
			PollFile();
			await ReadPipeAsync(stream, exited, either);
		}
	}

	private async Task ReadPipeAsync(NamedPipeClientStream pipe, CancellationToken exited, CancellationToken either) {
		// leaveOpen is set because the stream is disposed by the caller's using block; no byte
		// order mark is expected on the pipe.
		using var reader = new StreamReader(pipe, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), false, 4096, leaveOpen: true);
		var greeted = false;
		try {
			while (await reader.ReadLineAsync(either) is { } raw) {
				// Raw lines are parsed before the greeting check, so an unparsable first line is
				// treated as a failed greeting.
				var line = SessionLine.Parse(raw);
				if (!greeted) {
					// The first line a freshly connected pipe serves must be
					// this gk's own session-start. Otherwise what arrives is
					// not this game's journal and is not trusted.
					if (line is null || !Pin(line)) {
						// A failed greeting refuses the pipe for good, just like a failed process
						// check.
						_pipeRefused = true;
						_log($"Reading the session journal from the file alone: the session pipe {_location.PipeName} did not greet with " +
							 $"gk {_pid}'s session-start.");
						return;
					}
					greeted = true;
					continue;
				}
				if (line is not null) {
					Take(line);
				} else {
					NoteMalformed();
				}
			}
			// The file is the follow-up source whenever the pipe ends before the session-end, and
			// this notes the switch only in that case.
			if (!exited.IsCancellationRequested && !Snapshot.EndSeen) {
				_log($"The session pipe {_location.PipeName} closed; reading the journal file.");
			}
		} catch (OperationCanceledException) when (either.IsCancellationRequested) {
			// Either the follow was stopped or the game exited.
		} catch (IOException e) {
			_log($"The session pipe {_location.PipeName} was lost ({e.Message}); reading the journal file.");
		}
	}

	/// <summary>
	/// Reads whatever the journal file has gained since the last pass.
	/// </summary>
	internal void PollFile() {
		var lines = new List<string>();
		FileStream stream;
		try {
			// The game keeps the file open for writing, so this read shares
			// write and delete access with it.
			stream = new FileStream(_location.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
				4096, FileOptions.SequentialScan);
		} catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) {
			// The file may not exist yet; a later pass finds it.
			return;
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
			if (!_fileErrorLogged) {
				_log($"The session journal {_location.FilePath} could not be read ({e.Message}); trying again.");
				_fileErrorLogged = true;
			}
			return;
		}

		using (stream) {
			_fileSeen = true;
			// A file shorter than the saved offset has been replaced or truncated; the held
			// partial line belongs to the old content and is dropped too.
			if (stream.Length < _offset) {
				// A recreated journal must not be followed from a stale offset.
				_log($"The session journal {_location.FilePath} got shorter; reading it again from the start.");
				_offset = 0;
				_partial.Clear();
			}
			stream.Seek(_offset, SeekOrigin.Begin);
			var buffer = new byte[ChunkBytes];
			int read;
			while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
				_offset += read;
				for (var i = 0; i < read; i++) {
					if (buffer[i] == (byte) '\n') {
						// A CRLF ending loses its CR in Decode, so both LF and CRLF journals give
						// the same text.
						lines.Add(Decode(_partial));
						_partial.Clear();
					} else {
						_partial.Add(buffer[i]);
					}
				}
			}
		}

		foreach (var raw in lines) {
			// Blank lines, including a lone CR, are skipped without counting as malformed.
			if (raw.Length == 0) continue;
			var line = SessionLine.Parse(raw);
			if (line is not null) {
				// Lines are applied after the file is closed, so Changed handlers never run while
				// the file handle is held.
				Take(line);
			} else {
				NoteMalformed();
			}
		}
	}

	/// <summary>
	/// The game is gone and the journal file has been read to its end. The
	/// partial line holds what the game wrote without a closing LF. It is
	/// either a complete record or a line that was cut short for good.
	/// </summary>
	internal void FinishFile() {
		// Only called after the game exits; no more bytes can arrive, so the partial line is
		// judged once and then cleared.
		if (_partial.Count > 0) {
			var raw = Decode(_partial);
			_partial.Clear();
			var line = SessionLine.Parse(raw);
			if (line is not null) {
				Take(line);
			} else {
				_log("The session journal's last line was cut short and was ignored.");
			}
		}
		if (!_fileSeen) {
			_log($"gk {_pid} kept no session journal at {_location.FilePath}.");
		}
	}

	private static string Decode(List<byte> bytes) {
		var text = Encoding.UTF8.GetString(bytes.ToArray());
		// Example: the bytes for "a\r" decode to "a"; only one trailing CR is removed.
		return text.EndsWith('\r') ? text[..^1] : text;
	}

	private bool Pin(SessionLine greeting) {
		SessionSnapshot? changed;
		lock (_gate) {
			if (!_tracker.Pin(greeting)) return false;

			changed = Refresh();
		}
		// Changed is raised outside the lock, so a handler that reads Snapshot cannot deadlock
		// against the reader.
		if (changed is not null) Changed?.Invoke(changed);
		return true;
	}

	private void Take(SessionLine line) {
		SessionSnapshot? changed = null;
		lock (_gate) {
			if (_tracker.Apply(line)) changed = Refresh();
		}
		if (changed is not null) Changed?.Invoke(changed);
	}

	private SessionSnapshot? Refresh() {
		var snapshot = _tracker.Snapshot();
		// A line the tracker admitted that left the snapshot unchanged
		// publishes nothing.
		if (snapshot.Equals(_snapshot)) return null;
		_snapshot = snapshot;
		return snapshot;
	}

	private void NoteMalformed() {
		// Logged once per reader, so a journal full of bad lines does not flood the log.
		if (!_malformedLogged) _log("A session journal line that is not a journal object was skipped.");
		_malformedLogged = true;
	}
}
