using System.IO;

namespace BrabeVio.Models.Games;

/// <summary>
/// Everything one game process needs to launch, captured while the inputs still agree.
///
/// It carries no process handle and does not await the eventual process exit.
///
/// The journal path is deliberately absent. Each run gets its own fresh file the instant it
/// starts, so no two concurrent games can read each other's logs — and the journal path has
/// to be learned after the launch, not before it.
/// </summary>
public sealed record GameLaunchRequest(
    string RuntimeDirectory,
    GameId Game,
    string ProjectPath,
    bool Debug,
    string ExtraArgs,
    bool ShowConsole = false,
    string CutsceneDirectory = null,
    GamePreset Preset = GamePreset.RetailFaithful)
{
    /// <remarks>
    /// Global toggles are snapshotted here, before the process launches, so a later settings
    /// change cannot reach into an already-running game.
    /// </remarks>
    public static GameLaunchRequest From(AppSettings settings, GameId game)
    {
        // Per-game settings are read once here so every field below comes from the same snapshot
        // of this game's entry.
        var gameSettings = settings.For(game);
        // The global debug switch gates both debug flags below: a per-game debug choice or console
        // toggle has no effect while it is off.
        var debugEnabled = settings.Debug.Enabled;

        return new GameLaunchRequest(
            RuntimeDirectory: settings.RuntimeDirectory,
            Game: game,
            ProjectPath: settings.ProjectDirectory,
            Debug: debugEnabled && gameSettings.DebugMode,
            ExtraArgs: gameSettings.ExtraLaunchArgs,
            ShowConsole: debugEnabled && settings.Debug.ShowGameConsole,
            CutsceneDirectory: CutscenesFor(settings, game),
            Preset: gameSettings.Preset);
    }

    /// <summary>
    /// The directory the FMV playback hook resolves; null when nothing should be substituted.
    ///
    /// Read fresh from disk at each launch rather than remembered, because a multi-gigabyte
    /// source is often still being re-encoded while the game is open, and a launcher holding
    /// yesterday's listing would silently serve the stock cutscenes until restarted.
    /// </summary>
    public static string CutscenesFor(AppSettings settings, GameId game)
    {
        var project = settings.ProjectDirectory;
        // A null project directory short-circuits before the mode check, so no path is ever
        // combined from a missing root.
        if (project is null || !settings.For(game).IsModeEnabled("upscaled-cutscenes"))
        {
            return null;
        }

        // For a game whose runtime name is "valrelio1" this resolves to
        // project/custom_assets/valrelio1/movies.
        var directory = Path.Combine(
            project, "custom_assets", GameCatalog.Get(game).RuntimeName, "movies");

        // An enabled mode with no folder on disk still yields null, so the game falls back to the
        // stock cutscenes instead of pointing at nothing.
        return Directory.Exists(directory) ? directory : null;
    }
}
