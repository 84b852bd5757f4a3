/*
 * Holds two launcher debug switches, both off by default, serialized under lowercase JSON names.
 */
using System.Text.Json.Serialization;

namespace BrabeVio.Models;

/// <summary>
/// Launcher debug options.
/// </summary>
public class DebugSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = false;

    [JsonPropertyName("showGameConsole")]
    public bool ShowGameConsole { get; set; } = false;
}
