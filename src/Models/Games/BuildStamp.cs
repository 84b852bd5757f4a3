using System.Text.Json.Serialization;

namespace BrabeVio.Models.Games;

/// <summary>What a dev build was actually built from.</summary>
public sealed record BuildStamp(
    [property: JsonPropertyName("runtimeVersion")] string RuntimeVersion,
    [property: JsonPropertyName("decompile")] string Decompile,
    [property: JsonPropertyName("compile")] string Compile,
    [property: JsonPropertyName("builtAtUtc")] DateTime BuiltAtUtc)
{
    /// <summary>
    /// Left out of JSON so the stamp file holds the two versions only once; it is rebuilt from them
    /// on every read.
    /// </summary>
    [JsonIgnore]
    public GameBuildKeys Keys => new(Decompile, Compile);
}

/// <summary>The pair that names an engine build: its decompile and compile
/// versions.</summary>
public sealed record GameBuildKeys(
    [property: JsonPropertyName("decompile")] string? Decompile,
    [property: JsonPropertyName("compile")] string? Compile)
{
    /// <summary>
    /// Whitespace-only versions count as missing, so " " does not pass as complete.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(Decompile) && !string.IsNullOrWhiteSpace(Compile);
}
