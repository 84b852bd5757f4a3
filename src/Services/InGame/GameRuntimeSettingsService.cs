using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrabeVio.Models.Games;
using BrabeVio.Models.InGame;

namespace BrabeVio.Services.InGame;

/// <summary>
/// Reads and writes the three files under <c>%APPDATA%\Talsabex\&lt;game&gt;\settings</c> — the
/// same files the in-game pause menu edits.
/// </summary>
public sealed class GameRuntimeSettingsService : IGameRuntimeSettings
{
    private readonly string _appData;

    /// <summary>
    /// The folder under the player's AppData that holds each game's runtime files.
    /// </summary>
    public const string UserFolderName = "Talsabex";

    /// <summary>
    /// A root can be injected so the three settings files can be read and written under a directory
    /// other than the real AppData.
    /// </summary>
    public GameRuntimeSettingsService(string? appDataRoot = null)
        => _appData = appDataRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>The game's folder under a given AppData root.</summary>
    /// <remarks>
    /// Static so the view can show the path it is about to write before the service is built —
    /// the same constant drives the reader, the writer and that label.
    /// </remarks>
    public static string GameFolderIn(string appDataRoot, GameInfo game)
        => Path.Combine(appDataRoot, UserFolderName, game.RuntimeName);

    /// <summary>The game's folder under this service's AppData root.</summary>
    public string RootFor(GameId game) => GameFolderIn(_appData, GameCatalog.Get(game));

    private string GoalPath(GameId game) => Path.Combine(RootFor(game), "settings", "pc-settings.gc");
    private string DisplayPath(GameId game) => Path.Combine(RootFor(game), "settings", "display.json");
    private string DebugPath(GameId game) => Path.Combine(RootFor(game), "settings", "debug.json");

    /// <summary>
    /// Only the pc-settings file marks the game as having run; the JSON files may be absent and are
    /// then read as empty objects.
    /// </summary>
    public bool IsAvailable(GameId game) => File.Exists(GoalPath(game));

    public InGameSettings? Load(GameId game)
    {
        if (!IsAvailable(game))
            return null;

        // All three files are read before decoding, so a bad JSON file fails the whole load rather
        // than giving a partly read result.
        var goal = GoalSettingsDocument.Parse(File.ReadAllText(GoalPath(game)));
        var display = ReadJson(DisplayPath(game));
        var debug = ReadJson(DebugPath(game));
        return InGameSettingsCodec.Read(game, goal, display, debug);
    }

    public void Save(InGameSettings settings)
    {
        // Re-encode before writing so the launcher can never save a value the game would
        // reject — an inverted range or an out-of-range gamepad index.
        InGameSettingsCodec.Write(settings);

        var game = settings.Game;
        // The three files are written one after another without a temporary file, so a failure
        // partway can leave them out of step.
        File.WriteAllText(GoalPath(game), settings.Goal.Write());
        WriteJson(DisplayPath(game), settings.Display);
        WriteJson(DebugPath(game), settings.Debug);
    }

    // These files are the game's: every key this launcher does not edit survives untouched.

    private static JsonObject ReadJson(string path)
    {
        // An absent file reads as empty so saving later creates it holding only the launcher's
        // keys.
        if (!File.Exists(path))
            return new JsonObject();
        try
        {
            // A JSON file whose root is an array or scalar is treated as empty rather than
            // rejected, and that content is replaced on save.
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
        }
        catch (JsonException exception)
        {
            // Parse errors surface as FormatException naming the file, so the caller can tell the
            // player which file is damaged.
            throw new FormatException(
                $"Expected valid JSON in {path}; the runtime's file did not parse: {exception.Message}",
                exception);
        }
    }

    private static void WriteJson(string path, JsonObject json)
    {
        // The directory is created because display and debug files may be written before the game
        // ever made them.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
    }
}
