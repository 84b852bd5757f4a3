using BrabeVio.Models;
using BrabeVio.Models.Games;

namespace BrabeVio.Models.Import;

/// <summary>
/// Everything an import needs: the title, where the disc is, and where the tools and the
/// project checkout live.
/// </summary>
/// <param name="Game">The title being imported, not taken from the disc — the launcher already knows what it asked for.</param>
/// <param name="DiscImagePath">The disc image the user picked.</param>
/// <param name="RuntimeDirectory">Where the game runtime and its tools live.</param>
/// <param name="ProjectPath">The project checkout the import builds into.</param>
/// <param name="Scope">How much of the pipeline re-runs; <see cref="RebuildScope.Full"/> is a first import, narrower scopes are rebuilds.</param>
public sealed record DiscImportRequest(GameInfo Game, string DiscImagePath, string RuntimeDirectory, string ProjectPath, RebuildScope Scope = RebuildScope.Full)
{
    /// <summary>The folder build-assets writes its output into for this title.</summary>
    public string IsoDataDirectory => Path.Combine(ProjectPath, "iso_data", Game.RuntimeName);

    /// <summary>Builds a first-import request from the saved settings; throws when no disc image or project folder is set.</summary>
    public static DiscImportRequest From(AppSettings settings, GameId game)
    {
        // Throws for a missing disc path or project folder so the import never starts with a
        // half-built request.
        var info = GameCatalog.Get(game);
        var disc = settings.For(game).DiscImagePath
            ?? throw new InvalidOperationException($"Expected a disc image path for {info.ShortTitle}; none is set");
        var project = settings.ProjectDirectory
            ?? throw new InvalidOperationException("Expected a project folder for the import; set the local project folder in Settings, Runtime");

        // Scope is left at its Full default, making this a first import.
        return new DiscImportRequest(info, disc, settings.RuntimeDirectory, project);
    }

    /// <summary>
    /// A rebuild request reads the disc the installation was originally imported from
    /// (<see cref="GameSettings.ImportedDiscPath"/>) and falls back to the picked
    /// <see cref="GameSettings.DiscImagePath"/>, then to an empty path.
    /// </summary>
    public static DiscImportRequest ForRebuild(AppSettings settings, GameId game, RebuildScope scope)
    {
        // None is rejected so a rebuild request always re-runs at least one stage.
        if (scope is RebuildScope.None)
        {
            throw new ArgumentOutOfRangeException(nameof(scope), scope, "Expected a rebuild scope; None rebuilds nothing");
        }
        var info = GameCatalog.Get(game);
        var project = settings.ProjectDirectory
            ?? throw new InvalidOperationException("Expected a project folder for the rebuild; set the local project folder in Settings, Runtime");
        var gameSettings = settings.For(game);
        // An empty path is allowed here, unlike From, since a narrower rebuild may not need to
        // read the disc.
        var disc = gameSettings.ImportedDiscPath ?? gameSettings.DiscImagePath ?? "";

        return new DiscImportRequest(info, disc, settings.RuntimeDirectory, project, scope);
    }
}
