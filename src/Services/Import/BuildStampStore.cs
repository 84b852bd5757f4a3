using System.IO;
using System.Text.Json;
using BrabeVio.Models.Games;

namespace BrabeVio.Services.Import;

/// <summary>
/// Reads and writes <c>&lt;project&gt;/out/&lt;runtime name&gt;/build-keys.json</c>.
/// </summary>
/// <remarks>
/// Read failures return null rather than throwing: a corrupt or hand-edited stamp must cost
/// the launcher one confirmation prompt, never the build it describes.
/// </remarks>
public sealed class BuildStampStore : IBuildStampStore
{
    public const string FileName = "build-keys.json";

    /// <summary>Indented, so the file stays readable.</summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>Where one game's stamp lives under a project directory.</summary>
    public static string PathFor(string projectDirectory, GameInfo game)
        => System.IO.Path.Combine(projectDirectory, "out", game.RuntimeName, FileName);

    public BuildStamp? Read(string projectDirectory, GameInfo game)
    {
        try
        {
            var path = PathFor(projectDirectory, game);
            // No stamp file is an ordinary state, for a build never stamped, and reads as null
            // like a damaged one.
            if (!File.Exists(path))
                return null;
            // Deserialize also returns null for a literal JSON null, which callers see the same as
            // a missing stamp.
            return JsonSerializer.Deserialize<BuildStamp>(File.ReadAllText(path));
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public void Write(string projectDirectory, GameInfo game, BuildStamp stamp)
    {
        var path = PathFor(projectDirectory, game);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);

        // Sibling file + replace: a crash mid-write leaves the previous stamp, never a
        // half-written one.
        var temp = path + ".partial";
        File.WriteAllText(temp, JsonSerializer.Serialize(stamp, WriteOptions));
        // The move replaces the target in one step on the same volume, which is what keeps the old
        // stamp intact on failure.
        File.Move(temp, path, overwrite: true);
    }
}
