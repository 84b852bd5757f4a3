using System;
using System.IO;
using BrabeVio.Services.Import;

namespace BrabeVio.Models.Games;

/// <summary>Decides a game's library status and owns the running-copy storage model.</summary>
public static class GameLibraryProbe
{
    /// <summary>Pure; the settings-bound callers gather its inputs.</summary>
    public static GameLibraryStatus Compute(
        bool runtimeInstalled, bool dataPresent, RebuildScope rebuild = RebuildScope.None)
    {
        // Order matters: a missing runtime outranks missing data, and missing data outranks any
        // rebuild, so only one problem is reported at a time.
        if (!runtimeInstalled)
        {
            return GameLibraryStatus.RuntimeMissing;
        }

        if (!dataPresent)
        {
            return GameLibraryStatus.DataMissing;
        }

        // Both Compile and Full collapse into the single RebuildNeeded status; the scope's detail
        // is dropped here.
        return rebuild switch
        {
            RebuildScope.None => GameLibraryStatus.ReadyToPlay,
            _ => GameLibraryStatus.RebuildNeeded
        };
    }

    /// <summary>
    /// Throws for any enum value not listed, so adding a status without a label fails loudly rather
    /// than showing blank text.
    /// </summary>
    public static string Describe(GameLibraryStatus status) => status switch
    {
        GameLibraryStatus.ReadyToPlay => "Ready to play",
        GameLibraryStatus.RuntimeMissing => "Runtime not installed",
        GameLibraryStatus.DataMissing => "Disc not imported",
        GameLibraryStatus.RebuildNeeded => "Rebuild needed",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown library status")
    };

    /// <summary>
    /// How much the compile pipeline must redo for this game before launching it. Touches the
    /// project directory, so call it off the UI thread.
    /// </summary>
    public static RebuildScope RebuildFor(AppSettings settings, GameInfo game, IBuildStampStore stamps)
    {
        // A local runtime is whatever the developer put there; Talsabex never builds for it.
        if (settings.RuntimeSource == RuntimeSource.LocalBuild)
        {
            return RebuildScope.None;
        }

        var root = settings.ProjectDirectory;
        if (root is null)
        {
            // Without a project directory there is nothing to stamp or build, so this reports no
            // rebuild rather than guessing.
            return RebuildScope.None;
        }

        // The stamp store is read against the project root, so stamps follow the project rather
        // than the launcher.
        var scope = RebuildDecision.For(
            settings.RuntimeKeysFor(game.Id),
            stamps.Read(root, game),
            settings.RuntimeVersion,
            settings.RuntimeSource);

        // The compiler reads decompiler_out/. Missing storage therefore needs the full
        // pipeline before the compiler can actually consume disc source.
        return scope == RebuildScope.Compile && !HasDecompilerOutput(root, game)
            ? RebuildScope.Full
            : scope;
    }

    /// <summary>
    /// Whether tracked decompiler output still exists. Filesystem failures probe as absence,
    /// which safely promotes the rebuild to the full pipeline.
    /// </summary>
    private static bool HasDecompilerOutput(string project, GameInfo game)
    {
        try
        {
            // Only the per-game folder is checked, not its contents; an empty folder still counts
            // as present.
            return Directory.Exists(Path.Combine(project, "decompiler_out", game.RuntimeName));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException covers a root containing characters a path cannot hold.
            return false;
        }
    }

    /// <summary>
    /// A recorded import time counts as evidence by itself; otherwise the extracted disc
    /// directory is probed. Filesystem failures deliberately probe as absence.
    /// </summary>
    public static bool HasData(AppSettings settings, GameInfo game)
    {
        // Deliberately NOT cached: a multi-gigabyte extraction runs behind this, and a cache
        // set before it finished would just survive the re-read afterward.
        if (settings.For(game.Id).ImportedAtUtc is not null)
        {
            // An import timestamp wins even if the extracted folder has since been deleted; the
            // folder probe is only the fallback.
            return true;
        }

        if (settings.ProjectDirectory is not { } project)
        {
            return false;
        }

        try
        {
            // Example: project/out/valrelio1/iso for a game whose runtime name is "valrelio1".
            return Directory.Exists(Path.Combine(project, "out", game.RuntimeName, "iso"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}
