using BrabeVio.Models.Games;

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrabeVio.Models
{
    /// <summary>
    /// Games is nullable and defaults to null, so readers must handle a manifest without build
    /// keys.
    /// </summary>
    public record ClientManifest(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("baseUrl")] string BaseUrl,
        [property: JsonPropertyName("files")] List<ManifestFile> Files,
        // Build keys per game (keyed by GameInfo.RuntimeName). Absent for legacy manifests.
        [property: JsonPropertyName("games")] Dictionary<string, GameBuildKeys>? Games = null);
}
