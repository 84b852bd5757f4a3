using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrabeVio.Models.TexturePacks;

/// <summary>An installed pack: its folder name, what it says about itself, where it lies and how
/// many textures it replaces.</summary>
public sealed record TexturePack(string Id, TexturePackMetadata Metadata, string Directory, int TextureCount)
{
    public string Name => Metadata.Name;
}

/// <summary>A pack's metadata.json. Every field is optional; a pack that names no games fits
/// every game.</summary>
public sealed class TexturePackMetadata
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("author")]
    public string Author { get; set; } = "";

    /// <summary>Runtime names of the games the pack is made for.</summary>
    [JsonPropertyName("supportedGames")]
    public List<string> SupportedGames { get; set; } = [];

    public bool Supports(string runtimeName) =>
        SupportedGames.Count == 0 ||
        SupportedGames.Contains(runtimeName, StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads metadata.json text; missing or unreadable metadata reads as empty, since it
    /// only describes the pack.</summary>
    public static TexturePackMetadata Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new TexturePackMetadata();
        try
        {
            var metadata = JsonSerializer.Deserialize<TexturePackMetadata>(json) ?? new TexturePackMetadata();
            metadata.Name ??= "";
            metadata.Description ??= "";
            metadata.Version ??= "";
            metadata.Author ??= "";
            metadata.SupportedGames ??= [];
            return metadata;
        }
        catch (JsonException)
        {
            return new TexturePackMetadata();
        }
    }
}

/// <summary>A pack the player placed for a game, in priority order, switched on or off.</summary>
public sealed class TexturePackChoice(string id, bool enabled)
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = id;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = enabled;
}
