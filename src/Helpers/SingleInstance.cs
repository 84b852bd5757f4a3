using System.Diagnostics;
using System.Threading;

namespace BrabeVio.Helpers;

/// <summary>
/// The launcher's running-instance guard: a mutex per name plus a wait-for-exit,
/// both over lists of names so the current value and its predecessor are always
/// handled together.
/// </summary>
public static class SingleInstance
{
    /// <summary>How long a freshly spawned replacement waits for the old instance
    /// to release its mutexes.</summary>
    public static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(5);

    /// <summary>Retry step for <see cref="Acquire"/>.</summary>
    public static readonly TimeSpan RetryStep = TimeSpan.FromMilliseconds(250);

    public const string MutexName = "TalsabexLauncher_SingleInstance";

    public const string LegacyMutexName = "BrabeVio_SingleInstance";

    /// <summary>Mutex names in preference order: the current name, then every
    /// retired one. Both must be held; see <see cref="TryAcquire"/>.</summary>
    public static IReadOnlyList<string> MutexNames { get; } =
    [
        MutexName,
        LegacyMutexName, // legacy name (pre-rename), still held so manual old launches are caught
    ];

    /// <summary>Executable names the process scan looks for, same order semantics.</summary>
    public static IReadOnlyList<string> ProcessNames { get; } =
    [
        "TalsabexLauncher",
        "BrabeVio", // legacy name (pre-rename)
    ];

    /// <summary>Takes every named mutex or none. null means another instance already
    /// holds at least one. Mutexes that were taken are released and disposed first,
    /// so a refusal leaves nothing behind.</summary>
    public static IReadOnlyList<Mutex>? TryAcquire(IReadOnlyList<string> names)
    {
        // Names are taken in list order. All-or-nothing holds because any clash unwinds what was
        // already taken.
        var held = new List<Mutex>(names.Count);
        foreach (var name in names)
        {
            // The mutex is created owned by the calling thread. createdNew false means another
            // process holds the name.
            var mutex = new Mutex(true, name, out bool createdNew);
            if (!createdNew)
            {
                // The handle from a clash is not owned, so it is disposed without ReleaseMutex.
                mutex.Dispose();
                Release(held);
                return null;
            }
            held.Add(mutex);
        }
        return held;
    }

    /// <summary>
    /// Blocks until every named mutex is held or <see cref="ExitWait"/> lapses, in
    /// which case it returns null.
    /// </summary>
    public static IReadOnlyList<Mutex>? Acquire(IReadOnlyList<string> names)
    {
        // Polls TryAcquire until ExitWait has passed since entry, so the total wait stays close to
        // 5s.
        var watch = Stopwatch.StartNew();
        while (true)
        {
            var held = TryAcquire(names);
            if (held is not null) return held;

            var remaining = ExitWait - watch.Elapsed;
            if (remaining <= TimeSpan.Zero) return null;
            // The last sleep is cut to the time left so the deadline is not overshot by a full
            // step.
            Thread.Sleep(remaining < RetryStep ? remaining : RetryStep);
        }
    }

    /// <summary>Releases and disposes mutexes taken by <see cref="TryAcquire"/>.
    /// ReleaseMutex must run on the thread that acquired them.</summary>
    public static void Release(IEnumerable<Mutex> held)
    {
        foreach (var mutex in held)
        {
            // This throws if called from a thread other than the one that created the mutex.
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
