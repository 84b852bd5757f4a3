using System.Text.Json.Serialization;
using BrabeVio.Models.Games;

namespace BrabeVio.Models;

/// <summary>One game's play as the account service sums it over every PC's sessions.</summary>
public sealed record GameProgress(
    [property: JsonPropertyName("play_time_seconds")] long PlayTimeSeconds,
    [property: JsonPropertyName("last_played_at")] DateTimeOffset? LastPlayedAt,
    [property: JsonPropertyName("sessions")] int Sessions);

/// <summary>Where the cloud backup of one game's saves stands for this PC.</summary>
public sealed record SaveBackup(SaveBackupState State, DateTime? WhenUtc = null, string? Device = null)
{
    public static readonly SaveBackup NotSignedIn = new(SaveBackupState.NotSignedIn);
    public static readonly SaveBackup NotBackedUp = new(SaveBackupState.NotBackedUp);
}

/// <summary>The account's play over all games: the total, and each game's share keyed by
/// runtime name.</summary>
public sealed record AccountProgress(
    [property: JsonPropertyName("play_time_seconds")] long PlayTimeSeconds,
    [property: JsonPropertyName("games")] Dictionary<string, GameProgress> Games)
{
    /// <summary>A game the service has no sessions for reads as never played.</summary>
    public GameProgress For(GameId game) =>
        Games.TryGetValue(GameCatalog.Get(game).RuntimeName, out var progress)
            ? progress
            : new GameProgress(0, null, 0);
}
