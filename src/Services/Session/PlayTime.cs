using System;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;

namespace BrabeVio.Services.Session;

/// <summary>
/// How long a run lasted, and what it credits to the game.
/// </summary>
public static class PlayTime
{
    /// <summary>
    /// How long the run itself lasted.
    /// </summary>
    /// <remarks>
    /// The child's monotonic lifetime is the measure when it is known, and the
    /// wall-clock difference stands in otherwise. A journal that saw the run
    /// start sets a floor from its <c>last_t</c>, in milliseconds: the longer of
    /// the two is returned.
    /// </remarks>
    public static TimeSpan SessionLength(
        DateTime startedUtc, DateTime exitUtc, TimeSpan? monotonicLife,
        SessionSnapshot? journal)
    {
        // The monotonic lifetime is preferred because the wall clock can jump during a run.
        var measured = monotonicLife ?? (exitUtc - startedUtc);
        // LastT counts only when the journal recorded a start, so a journal that missed the launch
        // cannot stretch the session.
        var reported = journal?.Start is not null
            ? TimeSpan.FromMilliseconds(journal.LastT)
            : TimeSpan.Zero;

        return measured > reported ? measured : reported;
    }

    /// <summary>
    /// Fold <paramref name="length"/> into the game's lifetime play time, and
    /// record the session against it.
    /// </summary>
    /// <remarks>
    /// Only sessions of at least one whole second are credited; the counter is
    /// whole seconds.
    /// </remarks>
    public static bool Credit(
        GameSettings game, DateTime startedUtc, TimeSpan length, SessionSnapshot? journal)
    {
        // Partial seconds are dropped, so 59.9 s credits 59; a negative length from a clock jump
        // credits nothing.
        var seconds = (long)Math.Floor(length.TotalSeconds);
        if (seconds <= 0) return false;

        game.PlayTimeSeconds += seconds;
        // The snapshot is read with the session treated as ended.
        var state = journal?.Start is not null ? SessionState.Of(journal, true) : null;
        game.LastSession = new LastSession
        {
            StartedUtc = startedUtc,
            Seconds = seconds,
            LastStatus = state?.BeforeEnd,
            LastRace = state?.LastRace,
        };
        return true;
    }
}
