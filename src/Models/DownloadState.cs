using System.Text.Json.Serialization;

namespace BrabeVio.Models;

/// <summary>
/// Where a runtime download stands on disk, so an interrupted run resumes: the manifest version
/// it downloads, the file it was writing, and the files it finished with their hashes.
/// </summary>
public class DownloadState
{
    [JsonPropertyName("currentVersion")]
    public string? CurrentVersion { get; set; }

    /// <summary>The manifest path of the file whose .partial holds resumable bytes.</summary>
    [JsonPropertyName("inProgressFile")]
    public string? InProgressFile { get; set; }

    /// <summary>Finished files: manifest path to the SHA-256 they were verified against.</summary>
    [JsonPropertyName("completed")]
    public Dictionary<string, string> Completed { get; set; } = new(StringComparer.Ordinal);

    /// <summary>The plain path list older launchers wrote; null in a state this build wrote.</summary>
    [JsonPropertyName("completedFiles")]
    public List<string>? LegacyCompletedFiles { get; set; }
}
