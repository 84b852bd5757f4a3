using System.Text.Json.Serialization;

namespace BrabeVio.Models.Session;

/// <summary>
/// One session report waiting to be uploaded for its account.
/// </summary>
public sealed record QueuedSession(
    [property: JsonPropertyName("account_id")] Guid AccountId,
    [property: JsonPropertyName("session")] SessionReport Session);
