using System.Collections.Generic;
using System.Threading;

namespace BrabeVio.Helpers;

/// <summary>
/// Coalesces a stream of lines into small batches so the UI marshals once per ~50ms
/// instead of once per line. Producers can emit thousands of lines a second; posting
/// each individually makes the dispatcher the bottleneck.
///
/// Delivers batches in order. Dispose flushes whatever is buffered, so nothing is
/// lost at shutdown.
/// </summary>
public sealed class LineBatcher : IDisposable
{
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromMilliseconds(50);

    private readonly Action<IReadOnlyList<string>> _deliver;
    private readonly TimeSpan _window;
    private readonly Timer _timer;
    private readonly object _gate = new();
    private List<string> _buffer = new();
    private bool _armed;

    public LineBatcher(Action<IReadOnlyList<string>> deliver, TimeSpan? window = null)
    {
        _deliver = deliver;
        _window = window ?? DefaultWindow;
        // The timer is created stopped; Add arms it one-shot, and it never repeats.
        _timer = new Timer(_ => Flush(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Only the first line after a flush arms the timer. Later lines ride along, so a batch spans
    /// at most one window from its first line.
    /// </summary>
    public void Add(string line)
    {
        lock (_gate)
        {
            _buffer.Add(line);
            if (_armed) return;
            _armed = true;
            _timer.Change(_window, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Delivers the buffered lines now. Safe on an empty buffer; delivers nothing then.
    /// </summary>
    public void Flush()
    {
        lock (_gate)
        {
            // The flag is cleared before the empty check, so the next Add re-arms even if this
            // flush had nothing to send.
            _armed = false;
            if (_buffer.Count == 0) return;
            // The list is swapped rather than cleared, so the delivered batch is never mutated
            // after handoff.
            var batch = _buffer;
            _buffer = new List<string>();
            // Delivery runs under the lock, which keeps batches ordered but blocks Add until the
            // callback returns.
            _deliver(batch);
        }
    }

    public void Dispose()
    {
        // The timer is stopped before the final flush so no timer callback flushes during the
        // dispose.
        _timer.Dispose();
        Flush();
    }
}
