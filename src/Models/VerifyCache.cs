using System.Text.Json.Serialization;

namespace BrabeVio.Models;

/// <summary>
/// What the last verification hashed, keyed by manifest path, so a file whose size and write
/// time have not changed is not hashed again.
/// </summary>
public sealed record VerifyCache(
    [property: JsonPropertyName("verifiedAtUtc")] DateTime VerifiedAtUtc,
    [property: JsonPropertyName("files")] Dictionary<string, VerifyCacheEntry> Files);

/// <summary>One hashed file: its size, its SHA-256 and its last write time in UTC ticks.</summary>
public sealed record VerifyCacheEntry(
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("lastWriteTicks")] long LastWriteTicks);
