using System.Collections.Generic;
using System.Linq;

namespace BrabeVio.Models.Games;

/// <summary>Decides how much of the pipeline must re-run before a game launches.</summary>
public static class RebuildDecision
{
    /// <remarks>
    /// Keys outrank version strings. When either side lacks complete keys, the version
    /// strings are compared instead.
    /// </remarks>
    public static RebuildScope For(
        GameBuildKeys installed, BuildStamp stamp, string runtimeVersion, RuntimeSource source)
    {
        // Repeats the caller's local-build check so this method stays correct when called
        // directly.
        if (source == RuntimeSource.LocalBuild)
        {
            return RebuildScope.None;
        }

        if (stamp is null)
        {
            // No stamp means no record of any earlier build, so nothing can be reused.
            return RebuildScope.Full;
        }

        var stamped = stamp.Keys;
        if (installed is { IsComplete: true } && stamped.IsComplete)
        {
            if (!string.Equals(installed.Decompile, stamped.Decompile, System.StringComparison.Ordinal))
            {
                return RebuildScope.Full;
            }

            return string.Equals(installed.Compile, stamped.Compile, System.StringComparison.Ordinal)
                ? RebuildScope.None
                : RebuildScope.Compile;
        }

        // Without complete keys on both sides, only a version mismatch is detectable, and it is
        // treated as Full because the changed stage is unknown.
        return string.Equals(stamp.RuntimeVersion, runtimeVersion, System.StringComparison.Ordinal)
            ? RebuildScope.None
            : RebuildScope.Full;
    }

    /// <summary>
    /// The library's consolidated notice — one line covering every imported game, naming them
    /// rather than counting them.
    /// </summary>
    public static string Summarize(IEnumerable<(GameInfo Game, RebuildScope Scope)> imported)
    {
        // Materialized once because the local helper enumerates the sequence up to three times.
        var games = imported.ToList();

        List<string> Titles(RebuildScope scope) => games
            .Where(g => g.Scope == scope)
            .Select(g => g.Game.ShortTitle)
            .ToList();

        var full = Titles(RebuildScope.Full);
        var compile = Titles(RebuildScope.Compile);

        if (full.Count == 0 && compile.Count == 0)
        {
            // Returned even when the input is empty, so an empty library reads as up to date.
            return "No game needs a rebuild";
        }

        var parts = new List<string>();
        if (full.Count > 0)
        {
            parts.Add($"{Join(full)} {(full.Count == 1 ? "needs a full rebuild" : "need a full rebuild")}");
        }

        if (compile.Count > 0)
        {
            parts.Add($"{Join(compile)} {(compile.Count == 1 ? "needs its game code rebuilt" : "need their game code rebuilt")}");
        }

        // Names the games that will NOT be built, so "a full rebuild" clearly means only
        // some of them rather than all of them.
        var upToDate = Titles(RebuildScope.None);
        if (upToDate.Count > 0)
        {
            parts.Add($"{Join(upToDate)} {(upToDate.Count == 1 ? "is unchanged" : "are unchanged")}");
        }

        // Example: "Valrelio 1 needs a full rebuild; Valrelio 2 and Valrelio 3 are unchanged".
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Example: ["A","B","C"] becomes "A, B and C"; a single title is returned unchanged. An empty
    /// list would throw, but callers only pass non-empty ones.
    /// </summary>
    private static string Join(IReadOnlyList<string> titles) => titles.Count == 1
        ? titles[0]
        : $"{string.Join(", ", titles.Take(titles.Count - 1))} and {titles[titles.Count - 1]}";
}
