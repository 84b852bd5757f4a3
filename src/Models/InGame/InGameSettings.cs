/*
 * Holds one game's in-game settings as plain settable properties, next to the three parsed
 * documents they belong to: the pc-settings form text and two JSON objects. The constructor takes
 * only the game and those documents, and no code here copies values between the properties and the
 * documents.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using BrabeVio.Models.Games;

namespace BrabeVio.Models.InGame;

/// <summary>
/// The player's in-game settings for one game, together with the documents they were read from.
/// </summary>
public sealed class InGameSettings
{
    /// <summary>
    /// The list starts empty and has no setter, so callers add toggles to this same instance; each
    /// toggle names a pc-settings form by its Key.
    /// </summary>
    public List<ExtraToggle> Extras { get; } = new List<ExtraToggle>();

    /// <summary>
    /// Only Game and the three documents are set here; every other property keeps its default
    /// (false, 0, or null for SubtitlesKey) until assigned.
    /// </summary>
    public InGameSettings(GameId game, GoalSettingsDocument goal, JsonObject display, JsonObject debug)
    {
        Game = game;
        Goal = goal;
        Display = display;
        Debug = debug;
    }

    public GameId Game { get; }

    /// <summary>
    /// Kept as the parsed document rather than values, so a change through Set rewrites only that
    /// form's line and Write returns every other line as it was read.
    /// </summary>
    internal GoalSettingsDocument Goal { get; }

    /// <summary>
    /// Internal, like Debug below, so only code in this assembly reaches the JSON objects directly.
    /// </summary>
    internal JsonObject Display { get; }

    internal JsonObject Debug { get; }

    public InGameDisplayMode DisplayMode { get; set; }

    public int DisplayId { get; set; }

    public int TargetFps { get; set; }

    public bool Vsync { get; set; }

    public bool Letterbox { get; set; }

    public AspectChoice Aspect { get; set; }

    public int GameWidth { get; set; }

    public int GameHeight { get; set; }

    public int Msaa { get; set; }

    public AaMode AaMode { get; set; }

    public bool ExtendedShadows { get; set; }

    public bool OriginalLodDistances { get; set; }

    public bool ForceEnvmap { get; set; }

    public bool Ps2ParticleCap { get; set; }

    public SoundOutput SoundOutput { get; set; }

    public int VolumeSfx { get; set; }

    public int VolumeMusic { get; set; }

    public int VolumeDialog { get; set; }

    public bool Ps2Music { get; set; }

    public bool Ps2SoundEffects { get; set; }

    public bool MusicFadeIn { get; set; }

    public bool MusicFadeOut { get; set; }

    public double StickDeadzone { get; set; }

    public bool FirstCameraHInverted { get; set; }

    public bool FirstCameraVInverted { get; set; }

    public bool ThirdCameraHInverted { get; set; }

    public bool ThirdCameraVInverted { get; set; }

    public bool Vibration { get; set; }

    public bool IgnoreControllerWhenUnfocused { get; set; }

    public bool HasLanguageKeys { get; set; }

    public int TextLanguage { get; set; }

    public int SubtitleLanguage { get; set; }

    public bool HintTitles { get; set; }

    public bool Ps2Hints { get; set; }

    public string SubtitlesKey { get; set; }

    public bool Subtitles { get; set; }

    public bool HasDiscordPresence { get; set; }

    public bool DiscordRpc { get; set; }

    public bool SpeedrunnerMode { get; set; }

    public bool ShowDebugBar { get; set; }

    public double DebugFontScale { get; set; }

    public bool MonospacedFont { get; set; }

    public bool AlternateStyle { get; set; }

    public long HideDebugBarKey { get; set; }

    public ScreenshotFormat ScreenshotFormat { get; set; }

    public bool ScreenshotLossless { get; set; }

    public int ScreenshotQuality { get; set; }

    public bool ScreenshotToClipboard { get; set; }
}
