using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BrabeVio.Helpers;
using BrabeVio.Models.Games;
using Application = System.Windows.Application;
using Environment = System.Environment;

namespace BrabeVio.Services;

/// <summary>
/// One launcher's log: launcher lines and game lines, in arrival order.
///
/// The backlog is the lines themselves, so every panel has the same history to start from;
/// the collection is observable so every open panel shows what arrives while it is open.
/// </summary>
public sealed class LauncherLog : ObservableObject, ILauncherLog
{
    /// The most recent logged lines kept, so a long session keeps a fixed amount of memory.
    public const int MaxLines = 10_000;

    /// The view's source; <see cref="Snapshot"/> copies it, so nothing mutates it off the
    /// dispatcher.
    private readonly LogLines _lines = new();
    private readonly ConcurrentQueue<string> _pending = new();
    private readonly object _gate = new();
    private int _flushScheduled;

    /// Set once anything is logged after the last clear; decides whether a new section needs a blank line before it.
    private bool _anySinceClear;

    /// Stamps section headers; injected so tests hold the time still.
    internal Func<DateTime> Now { get; set; } = () => DateTime.Now;

    /// Shared with the viewer.
    public ObservableCollection<string> Lines => _lines;

    /// The lines as one copy, for a caller that needs the list itself.
    public IReadOnlyList<string> Snapshot()
    {
        lock (_gate)
            return _lines.ToArray();
    }

    /// <summary>
    /// Read without the gate; it is a count that can be a delivery behind.
    /// </summary>
    public bool HasContent => _lines.Count > 0;

    /// Plain-text rendering of the log, colour escapes stripped, for export/copy actions.
    public string Text => string.Join(Environment.NewLine, Snapshot().Select(AnsiParser.Strip));

    public void BeginSection(string title)
    {
        // A blank line sets a section off from what came before; the first one after a clear
        // needs none.
        if (_anySinceClear)
            Enqueue("");
        Enqueue($"== {title}, {Now():HH:mm:ss} ==");
    }

    public void Append(string line) => Enqueue(line);

    /// Empties the log at once, rather than at the next delivery.
    public void Clear()
    {
        lock (_gate)
        {
            // Undelivered lines are empty too, not saved up for the next append. Dropped on the
            // caller's thread, so lines it logs right after the clear are not dropped with them.
            while (_pending.TryDequeue(out _)) { }
            _anySinceClear = false;
        }
        OnUiThread(() =>
        {
            lock (_gate)
            {
                // Clear doesn't reset _flushScheduled; a delivery already queued still runs after
                // this and adds only the lines logged since the clear.
                _lines.Clear();
            }
            OnPropertyChanged(nameof(HasContent));
        });
    }

    /// One delivery for a burst: a running game writes hundreds of lines a second.
    private void Enqueue(string line)
    {
        _anySinceClear = true;
        _pending.Enqueue(line);

        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            // No UI (tests, tooling): deliver at once.
            Flush();
            return;
        }

        // Only the first line of a burst schedules a flush; the lines that follow ride along with
        // it until Flush resets the flag.
        if (Interlocked.Exchange(ref _flushScheduled, 1) == 0)
            dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)Flush);
    }

    private void Flush()
    {
        // The flag is reset before draining, so a line enqueued during the drain either gets
        // picked up now or schedules a new flush, and none is stranded.
        Interlocked.Exchange(ref _flushScheduled, 0);

        bool becameNonEmpty;

        lock (_gate)
        {
            bool wasEmpty = _lines.Count == 0;
            while (_pending.TryDequeue(out string? line))
                _lines.Add(line);
            // Trimmed once per delivery; with MaxLines at 10,000, a log holding 10,500 lines drops
            // its oldest 500.
            if (_lines.Count > MaxLines)
                _lines.RemoveOldest(_lines.Count - MaxLines);

            becameNonEmpty = wasEmpty && _lines.Count > 0;
        }

        // Outside the gate: observers may render, or synchronously read Snapshot/Text
        if (becameNonEmpty)
            OnPropertyChanged(nameof(HasContent));
    }

    private static void OnUiThread(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        else
            action();
    }
}

/// An observable collection whose bulk trim raises one reset rather than one notification
/// per removed line.
internal sealed class LogLines : ObservableCollection<string>
{
    public void RemoveOldest(int count)
    {
        // Clamped so a count above the collection's size empties it rather than throwing.
        count = Math.Min(count, Count);
        if (count <= 0)
            return;
        ((List<string>)Items).RemoveRange(0, count);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}

/// <summary>
/// The per-game launcher logs. A launcher log is a single observable log shared by
/// everything that posts, so concurrent launcher lines append to it in arrival
/// order like the game's output does.
/// </summary>
public sealed class LauncherLogs : ILauncherLogs
{
    private readonly Dictionary<GameId, LauncherLog> _logs = [];
    private readonly object _gate = new();

    internal Func<DateTime> Now { get; set; } = () => DateTime.Now;

    /// Raised when a game's log gains its first lines, or loses them to a clear.
    public event Action<GameId>? ContentChanged;

    public ILauncherLog For(GameId game)
    {
        lock (_gate)
        {
            if (_logs.TryGetValue(game, out LauncherLog? log))
                return log;

            // Forwards to this object's Now, so a clock set later applies to logs created before
            // it.
            log = new LauncherLog { Now = () => Now() };
            log.PropertyChanged += (_, e) =>
            {
                // HasContent is raised only when the log goes from empty to holding lines, or on a
                // clear, so ContentChanged fires for those two events only.
                if (e.PropertyName == nameof(LauncherLog.HasContent))
                    ContentChanged?.Invoke(game);
            };
            _logs[game] = log;
            return log;
        }
    }
}
