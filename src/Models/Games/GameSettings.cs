using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using BrabeVio.Models.Session;
using BrabeVio.Models.TexturePacks;

namespace BrabeVio.Models.Games;

/// <summary>
/// One game's preset, enhancement toggles, launch arguments and its import record on this
/// machine.
/// </summary>
public class GameSettings {
    /// <summary>
    /// The user's only major behavior/enhancement choice. Specialist toggles remain
    /// compatible and are never reset merely by selecting a preset.
    /// </summary>
    [JsonPropertyName("preset")]
    public GamePreset Preset { get; set; }

    /// <summary>
    /// Defaults to empty rather than null so launch code can append it without a null check.
    /// </summary>
    [JsonPropertyName("extraLaunchArgs")]
    public string ExtraLaunchArgs { get; set; } = "";

    /// <summary>
    /// This game's resolvable enhancement settings. Missing modes simply mean that mode has
    /// never been selected; specialist modes may remain on while another preset is active.
    /// </summary>
    [JsonPropertyName("modes")]
    public Dictionary<string, bool> Modes { get; set; } = [];

    /// <summary>
    /// An absent key and an explicit false both read as disabled.
    /// </summary>
    public bool IsModeEnabled(string modeId) => Modes.TryGetValue(modeId, out var enabled) && enabled;

    [JsonPropertyName("debugMode")]
    public bool DebugMode { get; set; }

    // Everything below records this machine's packaging, never a project: a settings file
    // carried to another computer should not claim that machine already holds the game.

    /// <summary>
    /// ISO the user picked for this game, for a game this machine has no imported copy of yet.
    /// </summary>
    [JsonPropertyName("discImagePath")]
    public string DiscImagePath { get; set; }

    /// <summary>
    /// Null means this game has never been imported on this machine.
    /// </summary>
    [JsonPropertyName("importedAtUtc")]
    public DateTime? ImportedAtUtc { get; set; }

    /// <summary>
    /// Where this copy came from, so the library card can name it. Advisory only: "is this
    /// game installed" is answered by inspection, and never by remembering this.
    /// </summary>
    [JsonPropertyName("importedDiscPath")]
    public string ImportedDiscPath { get; set; }

    /// <summary>
    /// Cumulative across all sessions, in whole seconds; long avoids overflow over very long play
    /// histories.
    /// </summary>
    [JsonPropertyName("playTimeSeconds")]
    public long PlayTimeSeconds { get; set; }

    /// <summary>
    /// Null until the game has been played at least once.
    /// </summary>
    [JsonPropertyName("lastPlayedUtc")]
    public DateTime? LastPlayedUtc { get; set; }

    /// <summary>Null until a session has been recorded for this game.</summary>
    [JsonPropertyName("lastSession")]
    public LastSession LastSession { get; set; }

    /// <summary>
    /// Defaults to an empty list so a settings file without this key deserializes to no packs
    /// rather than null.
    /// </summary>
    [JsonPropertyName("texturePacks")]
    public List<TexturePackChoice> TexturePacks { get; set; } = [];
}

/// <summary>The most recent session's aggregate outcome, plus its run/race verdict.</summary>
public sealed class LastSession
{
    /// <summary>
    /// Stored as UTC so comparing sessions is unaffected by time-zone or daylight changes.
    /// </summary>
    [JsonPropertyName("startedUtc")]
    public DateTime StartedUtc { get; set; }

    /// <summary>
    /// Length of this one session only, separate from the running total in PlayTimeSeconds.
    /// </summary>
    [JsonPropertyName("seconds")]
    public long Seconds { get; set; }

    [JsonPropertyName("lastStatus")]
    public SessionStatus LastStatus { get; set; }

    /// <summary>
    /// Kept apart from LastStatus so the race outcome is recorded independently of the run's
    /// overall status.
    /// </summary>
    [JsonPropertyName("lastRace")]
    public SessionStatus LastRace { get; set; }
}
