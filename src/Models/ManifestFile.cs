using System.Text.Json.Serialization;

namespace BrabeVio.Models;

/// <summary>
/// One file the client manifest lists: where it goes under the install folder, its size and
/// hash, and whether it is required or belongs to an optional group.
/// </summary>
public sealed record ManifestFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("required")] bool Required = false,
    [property: JsonPropertyName("optional")] bool Optional = false,
    [property: JsonPropertyName("group")] string? Group = null);

/// <summary>A retry the download service is about to wait out: the file, which attempt was
/// refused, the status code it was refused with, and how long it waits.</summary>
public sealed record DownloadRetry(ManifestFile File, int Attempt, int StatusCode, TimeSpan Wait);
