/*
 * Exercises the in-game settings round trip. A temporary root holds a per-game settings folder
 * with a pc-settings.gc list file and an optional display.json. GameRuntimeSettingsService loads
 * both into one settings object and saves edits back to them. InGameSettingsCodec is also driven
 * directly on parsed documents, to check how stored numbers map to choices and to each game's
 * volume scale. Further cases cover out-of-range values and damaged files, which raise
 * FormatException. Each test instance gets its own temp directory, which Dispose deletes.
 */
using System.Text.Json.Nodes;
using BrabeVio.Models.Games;
using BrabeVio.Models.InGame;
using BrabeVio.Services.InGame;

namespace BrabeVio.Tests.InGame;

public sealed class InGameSettingsTests : IDisposable
{
    /// <summary>
    /// The values are chosen for the first test to check: vsync is spelled 1, the aspect is 4x3, a
    /// custom-thing entry must survive a save verbatim, and there is no msaa key.
    /// </summary>
    private const string Goal = """
        (settings 1.2
          (fps 60)
          (vsync 1)
          (aspect-state aspect4x3 4 3 #f)
          (game-size 1280 720)
          (aa-mode 1)
          (sound-output-mode 2)
          (memcard-volume-sfx 75.0000)
          (subtitles? #f)
          (discord-rpc? #t)
          (custom-thing "keep me")
          )
        """;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory and no files
    /// are shared.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("brabevio-ingame-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Resolves &lt;root&gt;/Talsabex/&lt;runtime name&gt;/settings/&lt;name&gt;, taking the
    /// runtime name from the game catalog, which is where the service looks.
    /// </summary>
    private string SettingsFile(GameId game, string name) =>
        Path.Combine(_root, "Talsabex", GameCatalog.Get(game).RuntimeName, "settings", name);

    private GameRuntimeSettingsService WriteGame(GameId game, string goal, string? display)
    {
        // The name "x" is never written; it only lets GetDirectoryName yield the settings folder
        // itself.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile(game, "x"))!);
        File.WriteAllText(SettingsFile(game, "pc-settings.gc"), goal);
        // A null display skips display.json entirely, so a load can be tested without it.
        if (display is not null) File.WriteAllText(SettingsFile(game, "display.json"), display);
        return new GameRuntimeSettingsService(_root);
    }

    [Fact]
    public void Settings_read_change_write_and_read_back()
    {
        var service = WriteGame(GameId.Valrelio2, Goal, """{"display_mode":0,"display_id":1,"other":"kept"}""");
        // Only Valrelio2 has files, so loading another game returns null rather than throwing.
        Assert.Null(service.Load(GameId.Valrelio1));

        var s = service.Load(GameId.Valrelio2)!;
        // Display mode 0 reads as Windowed, aa-mode 1 as Fxaa and sound-output-mode 2 as Stereo,
        // and 75.0000 reads as 75 on this game's volume scale.
        Assert.Equal((InGameDisplayMode.Windowed, 1, 60, true, AspectChoice.FourByThree, 1280, AaMode.Fxaa, SoundOutput.Stereo, 75, false),
            (s.DisplayMode, s.DisplayId, s.TargetFps, s.Vsync, s.Aspect, s.GameWidth, s.AaMode, s.SoundOutput, s.VolumeSfx, s.Subtitles));

        (s.DisplayMode, s.TargetFps, s.Vsync, s.Aspect, s.AaMode, s.Msaa, s.Subtitles, s.ShowDebugBar) =
            (InGameDisplayMode.Borderless, 144, false, AspectChoice.SixteenByNine, AaMode.Smaa, 4, true, true);
        service.Save(s);

        var goal = File.ReadAllText(SettingsFile(GameId.Valrelio2, "pc-settings.gc"));
        Assert.Contains("  (vsync 0)", goal); // numeric spelling kept
        // Only the aspect symbol changes; the trailing 4 3 #f stays as stored.
        Assert.Contains("(aspect-state aspect16x9 4 3 #f)", goal);
        Assert.Contains("(custom-thing \"keep me\")", goal);
        Assert.DoesNotContain("msaa", goal); // a key the file lacks is not added
        var display = JsonNode.Parse(File.ReadAllText(SettingsFile(GameId.Valrelio2, "display.json")))!;
        // A JSON field the codec does not know survives the save, and the saved display.json
        // carries version 1.2.
        Assert.Equal(("kept", "1.2"), ((string?)display["other"], (string?)display["version"]));

        // Reloading from disk confirms the edited fields persisted; Msaa is not checked because
        // this file has no key for it.
        var back = service.Load(GameId.Valrelio2)!;
        Assert.Equal((InGameDisplayMode.Borderless, 144, false, AspectChoice.SixteenByNine, AaMode.Smaa, true, true),
            (back.DisplayMode, back.TargetFps, back.Vsync, back.Aspect, back.AaMode, back.Subtitles, back.ShowDebugBar));
    }

    [Theory]
    [InlineData("display_mode", 5, "Borderless")]
    [InlineData("aa-mode", 9, "Smaa")]
    [InlineData("aa-mode", -2, "Off")]
    [InlineData("sound-output-mode", 12, "Surround71")]
    [InlineData("sound-output-mode", -1, "Auto")]
    public void Out_of_range_stored_values_read_as_the_nearest_member(string key, int stored, string expected)
    {
        var display = new JsonObject();
        // Both list keys start at 0 so Replace can put the stored value into whichever key is
        // under test; display_mode lives in the JSON instead.
        var goal = "(settings 1.2\n  (aa-mode 0)\n  (sound-output-mode 0)\n  )";
        if (key == "display_mode") display[key] = stored;
        else goal = goal.Replace($"({key} 0)", $"({key} {stored})");

        // The codec is called without a service, with display.json given as the first JSON object
        // and an empty second one.
        var s = InGameSettingsCodec.Read(GameId.Valrelio3, GoalSettingsDocument.Parse(goal), display, new JsonObject());

        var read = key switch { "display_mode" => s.DisplayMode.ToString(), "aa-mode" => s.AaMode.ToString(), _ => s.SoundOutput.ToString() };
        Assert.Equal(expected, read);
    }

    [Theory]
    [InlineData(GameId.Valrelio1, "0.75", "0.5000")]
    [InlineData(GameId.Valrelio2, "75.0", "50.0000")]
    public void Volumes_use_each_games_scale(GameId game, string stored, string written)
    {
        // Valrelio1 stores volume as a fraction and Valrelio2 on a hundred scale, yet 0.75 and
        // 75.0 both read as 75.
        var s = InGameSettingsCodec.Read(game,
            GoalSettingsDocument.Parse($"(settings 1.2\n  (memcard-volume-music {stored})\n  )"), new JsonObject(), new JsonObject());
        Assert.Equal(75, s.VolumeMusic);

        s.VolumeMusic = 50;
        // Write updates the document held in s.Goal, which the assertion reads back: 50 becomes
        // 0.5000 or 50.0000, each with four decimals.
        InGameSettingsCodec.Write(s);

        Assert.Equal([written], s.Goal.Get("memcard-volume-music"));
    }

    [Theory]
    [InlineData("(wrong 1.2\n)", null)]
    [InlineData(Goal, "{\"display_mode\":")]
    public void A_damaged_file_fails_the_load(string goal, string? display)
    {
        // Either a list not headed by settings or a display.json cut off mid-value must make Load
        // throw instead of falling back to defaults.
        var service = WriteGame(GameId.Valrelio3, goal, display);

        Assert.Throws<FormatException>(() => service.Load(GameId.Valrelio3));
    }
}
