using System.Text.Json.Serialization;

namespace BrabeVio.Models;

/// <summary>The mods the server lists.</summary>
public sealed record ModManifest(
    [property: JsonPropertyName("mods")] List<ModEntry> Mods);

/// <summary>
/// One listed mod. Name is also the folder its zip unpacks into under mods/.
/// </summary>
public sealed record ModEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url);
