using System.Text.Json.Serialization;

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
