/*
 * Holds the launcher's JSON-mapped settings, with defaults for a fresh install and derived,
 * unsaved paths. Per-game data sits in Games under each game's runtime name. For looks up or
 * creates an entry, and Normalize runs it for every catalog game, restores a null Debug and stamps
 * the current schema, so it belongs after loading. RuntimeSource decides whether the runtime and
 * project directories come from InstallPath or from local build paths.
 */
using BrabeVio.Models.Games;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace BrabeVio.Models;

public class AppSettings
{
    /// <summary>
    /// New settings and every Normalize call carry this value, so a normalized file always reads as
    /// the current schema.
    /// </summary>
    public const int CurrentSchemaVersion = 4;
    public const int RemasteredPresetSchemaVersion = 3;

    /// <summary>
    /// A JSON file without this field keeps the initializer value, so it also reads as the current
    /// version.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [JsonPropertyName("installPath")]
    public string InstallPath { get; set; } = @"C:\Valrelio";

    [JsonPropertyName("activeGame")]
    public GameId ActiveGame { get; set; } = GameId.ValrelioX;

    /// <summary>
    /// Keys are runtime names as For builds them, compared ordinally and case-sensitively.
    /// </summary>
    [JsonPropertyName("games")]
    public Dictionary<string, GameSettings> Games { get; set; } = new Dictionary<string, GameSettings>(StringComparer.Ordinal);

    [JsonPropertyName("runtimeSource")]
    public RuntimeSource RuntimeSource { get; set; }

    [JsonPropertyName("localRuntimePath")]
    public string? LocalRuntimePath { get; set; }

    [JsonPropertyName("localProjectPath")]
    public string? LocalProjectPath { get; set; }

    [JsonPropertyName("runtimeVersion")]
    public string? RuntimeVersion { get; set; }

    /// <summary>
    /// Null until keys are stored; RuntimeKeysFor returns null both for a missing map and for a
    /// game with no entry.
    /// </summary>
    [JsonPropertyName("runtimeBuildKeys")]
    public Dictionary<string, GameBuildKeys>? RuntimeBuildKeys { get; set; }

    /// <summary>Build keys for an installed runtime, keyed by <see cref="GameInfo.RuntimeName"/>.</summary>
    public GameBuildKeys? RuntimeKeysFor(GameId game) =>
        RuntimeBuildKeys != null && RuntimeBuildKeys.TryGetValue(GameCatalog.Get(game).RuntimeName, out var keys)
            ? keys
            : null;

    [JsonPropertyName("lastSeenChangelogVersion")]
    public string? LastSeenChangelogVersion { get; set; }

    /// <summary>
    /// Not saved, and recomputed on each read; a LocalBuild source with a blank LocalRuntimePath
    /// falls back to InstallPath, e.g. C:\Valrelio.
    /// </summary>
    [JsonIgnore]
    public string RuntimeDirectory =>
        RuntimeSource == RuntimeSource.LocalBuild && !string.IsNullOrWhiteSpace(LocalRuntimePath)
            ? LocalRuntimePath
            : InstallPath;

    /// <summary>
    /// Null only for a LocalBuild source with a blank project path; otherwise defaults to
    /// InstallPath\data, e.g. C:\Valrelio\data.
    /// </summary>
    [JsonIgnore]
    public string? ProjectDirectory => RuntimeSource == RuntimeSource.LocalBuild
        ? (string.IsNullOrWhiteSpace(LocalProjectPath) ? null : LocalProjectPath)
        : Path.Combine(InstallPath, "data");

    /// <summary>Per-game settings, created on first access.</summary>
    public GameSettings For(GameId game)
    {
        var key = GameCatalog.Get(game).RuntimeName;
        // A missing entry is created and stored before returning, so later calls hand back the
        // same instance and edits to it are kept.
        if (!Games.TryGetValue(key, out var settings))
            Games[key] = settings = new GameSettings();
        return settings;
    }

    /// <summary>Make sure every game has a GameSettings entry and the debug settings exist.</summary>
    public void Normalize()
    {
        foreach (var game in GameCatalog.All)
            For(game.Id);
        // Deserializing an explicit null debug value leaves Debug null despite its non-nullable
        // type, so it is rebuilt here.
        Debug ??= new DebugSettings();
        // Stamped last, after gaps are filled, so an older file counts as current only once it has
        // been normalized.
        SchemaVersion = CurrentSchemaVersion;
    }

    [JsonPropertyName("optionalGroups")]
    public List<string> OptionalGroups { get; set; } = [];

    [JsonPropertyName("discordPresenceEnabled")]
    public bool DiscordPresenceEnabled { get; set; } = true;

    [JsonPropertyName("autoLogin")]
    public bool AutoLogin { get; set; } = true;

    [JsonPropertyName("checkUpdatesOnLaunch")]
    public bool CheckUpdatesOnLaunch { get; set; } = true;

    [JsonPropertyName("autoUpdateEnabled")]
    public bool AutoUpdateEnabled { get; set; } = true;

    [JsonPropertyName("keepPreUpdateBackups")]
    public bool KeepPreUpdateBackups { get; set; } = true;

    [JsonPropertyName("bandwidthLimitMbps")]
    public int BandwidthLimitMbps { get; set; } = 0;

    [JsonPropertyName("closeLauncherOnGameStart")]
    public bool CloseLauncherOnGameStart { get; set; } = false;

    [JsonPropertyName("debug")]
    public DebugSettings Debug { get; set; } = new DebugSettings();

    // Launcher self-update settings
    [JsonPropertyName("lastUpdateCheckUtc")]
    public DateTime? LastUpdateCheckUtc { get; set; }

    [JsonPropertyName("lastManualCheckAttemptUtc")]
    public DateTime? LastManualCheckAttemptUtc { get; set; }

    // Verification settings
    [JsonPropertyName("verifyMode")]
    public VerifyMode VerifyMode { get; set; }

    [JsonPropertyName("hasChosenVerifyMode")]
    public bool HasChosenVerifyMode { get; set; }

    // Main window position.
    [JsonPropertyName("windowLeft")]
    public double? WindowLeft { get; set; }

    [JsonPropertyName("windowTop")]
    public double? WindowTop { get; set; }

    [JsonPropertyName("lastShownChangelogVersion")]
    public string? LastShownChangelogVersion { get; set; }
}
