using System.Text.Json.Nodes;
using BrabeVio.Models.Games;

namespace BrabeVio.Models.InGame;

/// <summary>
/// Bridges the flat <see cref="InGameSettings"/> model to and from the files the game
/// persists: <c>settings</c> (GOAL key/value), the display settings and <c>debug_settings</c> (ImGui preferences).
///
/// <para>
/// A key missing from a file reads back as the engine default
/// (<c>ps2-shadow?</c> reads back as <see cref="InGameSettings.ExtendedShadows"/>).
/// Reading does not write: opening the pane and closing it does not change either file.
/// </para>
///
/// <para>
/// A GOAL key the file does not carry is never added on save, and a key the pane does not own
/// is left alone rather than stripped — the settings belong to the installation, not to the launcher.
/// </para>
/// </summary>
public static class InGameSettingsCodec
{
    /// <summary>Default value of <c>debug_settings</c> <c>hide_imgui_key</c>.</summary>
    private const long DefaultHideKey = 1073742050L;

    /// <summary>
    /// Volumes are stored as fractions: Valrelio 1 keeps 0–1 and the later games keep 0–100, so a Valrelio 1
    /// value of 0.75 becomes 75 on the shared scale and 75 / 100 = 0.75 on the way back.
    /// </summary>
    public static double VolumeScale(GameId game) => game == GameId.Valrelio1 ? 100 : 1;

    /// <summary>The feature toggles that exist on one game but not the others, with their display text.</summary>
    public static IReadOnlyList<(string Key, string Title)> ExtraKeys(GameId game) => game switch
    {
        GameId.Valrelio1 => new[]
        {
            ("skip-movies?", "Cutscene skipping"),
            ("money-starburst?", "Starburst on the money"),
            ("extra-hud?", "Extra HUD elements"),
            ("memcard-play-hints?", "Memory card play hints"),
        },
        GameId.Valrelio2 => new[]
        {
            ("fast-airlock?", "Fast airlocks"),
            ("fast-elevator?", "Fast elevators"),
            ("fast-progress?", "Fast progress menu"),
            ("smooth-minimap?", "Smooth minimap"),
            ("minimap-force-north", "Minimap always north"),
            ("hires-clouds?", "High-resolution clouds"),
            ("controller-swap-r1-r2?", "Swap R1 and R2"),
        },
        GameId.Valrelio3 => new[]
        {
            ("fast-airlock?", "Fast airlocks"),
            ("fast-elevator?", "Fast elevators"),
            ("fast-progress?", "Fast progress menu"),
            ("smooth-minimap?", "Smooth minimap"),
            ("minimap-force-north", "Minimap always north"),
            ("hires-clouds?", "High-resolution clouds"),
            ("fix-projectile-focus", "Fix projectile focus"),
            ("pacman-dpad?", "D-pad in the Pac-Man minigame"),
            ("controller-swap-r1-r2?", "Swap R1 and R2"),
        },
        _ => Array.Empty<(string, string)>(),
    };

    /// <summary>Valrelio X has no Discord presence setting.</summary>
    public static bool HasDiscordPresence(GameId game) => game != GameId.ValrelioX;

    /// <summary>
    /// Builds the pane's model from the three parsed files, keeping references to them so Write
    /// edits the same documents; every key read here falls back to a default when absent.
    /// </summary>
    public static InGameSettings Read(GameId game, GoalSettingsDocument goal, JsonObject display, JsonObject debug)
    {
        var settings = new InGameSettings(game, goal, display, debug);
        var volumeScale = VolumeScale(game);

        // Only 0 counts as windowed; any other stored value, and a missing key (default 2), reads
        // as fullscreen.
        settings.DisplayMode = Int(display, "display_mode", (int)InGameDisplayMode.Borderless) == (int)InGameDisplayMode.Windowed ? InGameDisplayMode.Windowed : InGameDisplayMode.Borderless;
        settings.DisplayId = Int(display, "display_id", 0);

        settings.TargetFps = (int)Int(goal, "fps", 60L);
        settings.Vsync = Bool(goal, "vsync", true);
        settings.Letterbox = Bool(goal, "letterbox", true);
        var aspectState = goal.Get("aspect-state");
        // The fourth token is the auto flag and wins over the orientation in the first; a list
        // shorter than one token, or any other orientation, reads as 4:3.
        settings.Aspect = aspectState is { Count: >= 4 } && GoalValues.ParseBool(aspectState[3]) ? AspectChoice.Auto
            : aspectState is { Count: >= 1 } && aspectState[0] == "aspect16x9" ? AspectChoice.SixteenByNine
            : AspectChoice.FourByThree;
        var gameSize = goal.Get("game-size");
        // Width and height come together or not at all: a list with fewer than two tokens gives 0
        // × 0.
        settings.GameWidth = gameSize is { Count: >= 2 } ? (int)GoalValues.ParseInt(gameSize[0]) : 0;
        settings.GameHeight = gameSize is { Count: >= 2 } ? (int)GoalValues.ParseInt(gameSize[1]) : 0;
        settings.Msaa = (int)Int(goal, "msaa", 1);
        // Out-of-range stored modes are clamped into the enum so the cast never yields an
        // undefined value.
        settings.AaMode = (AaMode)Math.Clamp((int)Int(goal, "aa-mode", 0), (int)AaMode.Off, (int)AaMode.Smaa);
        // The file stores the opposite sense (PS2 shadows on), so the flag is inverted here and
        // again on write.
        settings.ExtendedShadows = !Bool(goal, "ps2-shadow?", false);
        settings.OriginalLodDistances = Bool(goal, "ps2-lod-dist?", false);
        settings.ForceEnvmap = Bool(goal, "force-envmap?", true);
        settings.Ps2ParticleCap = Bool(goal, "ps2-parts?", false);

        settings.SoundOutput = (SoundOutput)Math.Clamp((int)Int(goal, "sound-output-mode", 0), (int)SoundOutput.Auto, (int)SoundOutput.Surround71);
        settings.VolumeSfx = Volume(goal, "memcard-volume-sfx", volumeScale);
        settings.VolumeMusic = Volume(goal, "memcard-volume-music", volumeScale);
        settings.VolumeDialog = Volume(goal, "memcard-volume-dialog", volumeScale);
        settings.Ps2Music = Bool(goal, "ps2-music?", true);
        settings.Ps2SoundEffects = Bool(goal, "ps2-se?", true);
        settings.MusicFadeIn = Bool(goal, "music-fadein?", true);
        settings.MusicFadeOut = Bool(goal, "music-fadeout?", true);

        settings.StickDeadzone = Float(goal, "stick-deadzone", 0.3);
        settings.FirstCameraHInverted = Bool(goal, "first-camera-h-inverted?", false);
        settings.FirstCameraVInverted = Bool(goal, "first-camera-v-inverted?", true);
        settings.ThirdCameraHInverted = Bool(goal, "third-camera-h-inverted?", true);
        settings.ThirdCameraVInverted = Bool(goal, "third-camera-v-inverted?", true);
        settings.Vibration = Bool(goal, "memcard-vibration?", true);
        settings.IgnoreControllerWhenUnfocused = Bool(goal, "ignore-controller-win-unfocused?", false);

        settings.TextLanguage = (int)Int(goal, "text-language", 0);
        settings.SubtitleLanguage = (int)Int(goal, "subtitle-language", 0);
        settings.HintTitles = Bool(goal, "hinttitles?", true);
        settings.Ps2Hints = Bool(goal, "ps2-hints?", true);
        // Lets the pane hide the language pickers on a file that has neither key, since Put would
        // not write them anyway.
        settings.HasLanguageKeys = goal.Has("text-language") || goal.Has("subtitle-language");
        // The key was renamed with the language keys; an installation that has not run the new
        // build still carries the old one.
        settings.SubtitlesKey = goal.Has("subtitles?") ? "subtitles?"
            : goal.Has("memcard-subtitles?") ? "memcard-subtitles?"
            : null;
        // With neither key present the toggle reads as off and Write leaves subtitles alone.
        settings.Subtitles = settings.SubtitlesKey is not null && Bool(goal, settings.SubtitlesKey, false);

        settings.HasDiscordPresence = HasDiscordPresence(game);
        settings.DiscordRpc = Bool(goal, "discord-rpc?", true);

        settings.SpeedrunnerMode = Bool(goal, "speedrunner-mode?", false);
        foreach (var (key, title) in ExtraKeys(game))
        {
            // An extra only appears in the pane if the file already carries it, which keeps Write
            // from adding keys.
            if (goal.Has(key))
            {
                settings.Extras.Add(new ExtraToggle(key, title, Bool(goal, key, false)));
            }
        }

        settings.ShowDebugBar = Bool(debug, "show_imgui", false);
        settings.DebugFontScale = Double(debug, "imgui_font_scale", 1);
        settings.MonospacedFont = Bool(debug, "monospaced_font", true);
        settings.AlternateStyle = Bool(debug, "alternate_style", false);
        // Read as a long because the default does not fit in an int.
        settings.HideDebugBarKey = Long(debug, "hide_imgui_key", DefaultHideKey);

        // Only 1 means WebP; any other value falls back to PNG.
        settings.ScreenshotFormat = Int(debug, "screenshot_format", (int)ScreenshotFormat.Png) == (int)ScreenshotFormat.WebP ? ScreenshotFormat.WebP : ScreenshotFormat.Png;
        settings.ScreenshotLossless = Bool(debug, "screenshot_webp_lossless", true);
        settings.ScreenshotQuality = Int(debug, "screenshot_webp_quality", 90);
        settings.ScreenshotToClipboard = Bool(debug, "screenshot_copy_to_clipboard", true);

        return settings;
    }

    /// <summary>Writes the mirrored keys back to the documents the settings were read from.</summary>
    public static void Write(InGameSettings s)
    {
        var goal = s.Goal;
        var volumeScale = VolumeScale(s.Game);

        // Display keys are written unconditionally, unlike GOAL keys, so they are added when
        // missing.
        s.Display["display_mode"] = (int)s.DisplayMode;
        s.Display["display_id"] = s.DisplayId;
        // The current format that `display_mode` is read from; an old one ignores a key it
        // does not know but finds no `version` it recognises, so the pair has to travel together.
        if (s.Display["version"] is null)
        {
            s.Display["version"] = "1.2";
        }

        Put(goal, "fps", GoalValues.Int(s.TargetFps));
        PutBool(goal, "vsync", s.Vsync);
        PutBool(goal, "letterbox", s.Letterbox);
        var aspect = goal.Get("aspect-state");
        // Resolution and zoom are carried over from the file when it has at least three tokens,
        // otherwise 4 and 3 are used.
        var resolution = aspect is { Count: >= 3 } ? aspect[1] : "4";
        var zoom = aspect is { Count: >= 3 } ? aspect[2] : "3";
        var orientation = s.Aspect switch
        {
            AspectChoice.FourByThree => "aspect4x3",
            AspectChoice.SixteenByNine => "aspect16x9",
            _ => aspect is { Count: >= 1 } ? aspect[0] : "aspect4x3",
        };
        // Set directly rather than through Put because four tokens are built here; the Has check
        // keeps the same no-add rule.
        if (goal.Has("aspect-state"))
        {
            goal.Set("aspect-state", orientation, resolution, zoom, GoalValues.Bool(s.Aspect == AspectChoice.Auto));
        }
        Put(goal, "game-size", GoalValues.Int(s.GameWidth), GoalValues.Int(s.GameHeight));
        Put(goal, "msaa", GoalValues.Int(s.Msaa));
        Put(goal, "aa-mode", GoalValues.Int((int)s.AaMode));
        PutBool(goal, "ps2-shadow?", !s.ExtendedShadows);
        PutBool(goal, "ps2-lod-dist?", s.OriginalLodDistances);
        PutBool(goal, "force-envmap?", s.ForceEnvmap);
        PutBool(goal, "ps2-parts?", s.Ps2ParticleCap);

        Put(goal, "sound-output-mode", GoalValues.Int((int)s.SoundOutput));
        // Dividing by the scale reverses Volume, e.g. 75 → 0.75 for Valrelio 1, 75 → 75 for the others.
        Put(goal, "memcard-volume-sfx", GoalValues.Float(s.VolumeSfx / volumeScale));
        Put(goal, "memcard-volume-music", GoalValues.Float(s.VolumeMusic / volumeScale));
        Put(goal, "memcard-volume-dialog", GoalValues.Float(s.VolumeDialog / volumeScale));
        PutBool(goal, "ps2-music?", s.Ps2Music);
        PutBool(goal, "ps2-se?", s.Ps2SoundEffects);
        PutBool(goal, "music-fadein?", s.MusicFadeIn);
        PutBool(goal, "music-fadeout?", s.MusicFadeOut);

        Put(goal, "stick-deadzone", GoalValues.Float(s.StickDeadzone));
        PutBool(goal, "first-camera-h-inverted?", s.FirstCameraHInverted);
        PutBool(goal, "first-camera-v-inverted?", s.FirstCameraVInverted);
        PutBool(goal, "third-camera-h-inverted?", s.ThirdCameraHInverted);
        PutBool(goal, "third-camera-v-inverted?", s.ThirdCameraVInverted);
        PutBool(goal, "memcard-vibration?", s.Vibration);
        PutBool(goal, "ignore-controller-win-unfocused?", s.IgnoreControllerWhenUnfocused);

        Put(goal, "text-language", GoalValues.Int(s.TextLanguage));
        Put(goal, "subtitle-language", GoalValues.Int(s.SubtitleLanguage));
        PutBool(goal, "hinttitles?", s.HintTitles);
        PutBool(goal, "ps2-hints?", s.Ps2Hints);
        // The key the file carries, under whichever name the source build knows it by.
        if (s.SubtitlesKey is not null)
        {
            PutBool(goal, s.SubtitlesKey, s.Subtitles);
        }
        // Valrelio X has no presence key; skipping it there keeps a stray key from being written by a
        // shared model.
        if (s.HasDiscordPresence)
        {
            PutBool(goal, "discord-rpc?", s.DiscordRpc);
        }

        PutBool(goal, "speedrunner-mode?", s.SpeedrunnerMode);
        foreach (var extra in s.Extras)
        {
            PutBool(goal, extra.Key, extra.Value);
        }

        s.Debug["show_imgui"] = s.ShowDebugBar;
        // Only rewritten when the value actually changed, so a stored 1 stays 1 rather than
        // becoming 1.0; a missing key reads as NaN, whose comparison is false, so it is not added.
        if (Math.Abs(Double(s.Debug, "imgui_font_scale", double.NaN) - s.DebugFontScale) > 1e-9)
        {
            s.Debug["imgui_font_scale"] = s.DebugFontScale;
        }
        s.Debug["monospaced_font"] = s.MonospacedFont;
        s.Debug["alternate_style"] = s.AlternateStyle;
        s.Debug["hide_imgui_key"] = s.HideDebugBarKey;
        s.Debug["screenshot_format"] = (int)s.ScreenshotFormat;
        s.Debug["screenshot_webp_lossless"] = s.ScreenshotLossless;
        // Clamped to 0–100 before writing whatever the model holds.
        s.Debug["screenshot_webp_quality"] = Math.Clamp(s.ScreenshotQuality, 0, 100);
        s.Debug["screenshot_copy_to_clipboard"] = s.ScreenshotToClipboard;
        // Same pairing as the display file: a written file always carries a version.
        if (s.Debug["version"] is null)
        {
            s.Debug["version"] = "1.2";
        }
    }

    // --- JSON helpers -------------------------------------------------------

    /// <summary>
    /// JSON reader that takes an integer written as a real and a float written as an integer
    /// (<c>imgui_font_scale: 1.0</c>, <c>screenshot_webp_quality: 90</c>) — an engine
    /// update can write either form, and a strict reader silently resets the value to its
    /// default. Read through <see cref="System.Text.Json.Nodes.JsonValue.TryGetValue{T}"/> with
    /// no options so a quoted number does not convert either way.
    /// </summary>
    private static long Long(JsonObject json, string key, long fallback)
    {
        if (json[key] is not JsonValue value)
        {
            return fallback;
        }
        if (value.TryGetValue<long>(out var asLong))
        {
            return asLong;
        }
        // Reached only if the long conversion failed, before trying a real.
        if (value.TryGetValue<int>(out var asInt))
        {
            return asInt;
        }
        if (value.TryGetValue<double>(out var asReal))
        {
            // A real truncates toward zero, so 90.7 reads as 90.
            return (long)asReal;
        }
        return fallback;
    }

    /// <summary>
    /// The narrowing cast wraps a stored value beyond int range rather than failing.
    /// </summary>
    private static int Int(JsonObject json, string key, int fallback) => (int)Long(json, key, fallback);

    private static double Double(JsonObject json, string key, double fallback)
    {
        if (json[key] is not JsonValue value)
        {
            return fallback;
        }
        if (value.TryGetValue<double>(out var asDouble))
        {
            return asDouble;
        }
        if (value.TryGetValue<int>(out var asInt))
        {
            return asInt;
        }
        if (value.TryGetValue<long>(out var asLong))
        {
            return asLong;
        }
        return fallback;
    }

    /// <summary>
    /// Only a JSON true/false counts; a 0/1 or a string returns the fallback.
    /// </summary>
    private static bool Bool(JsonObject json, string key, bool fallback) => json[key] is JsonValue value && value.TryGetValue<bool>(out var stored) ? stored : fallback;

    // --- Goal-file helpers --------------------------------------------------

    /// <summary>Replaces a key's token list, leaving a key the file does not carry untouched.</summary>
    private static void Put(GoalSettingsDocument goal, string key, params string[] tokens)
    {
        if (goal.Has(key))
        {
            goal.Set(key, tokens);
        }
    }

    /// <summary>
    /// Rewrites a boolean while keeping its token's spelling — a value written as <c>0</c>/<c>1</c>
    /// stays that way rather than becoming <c>#t</c>/<c>#f</c>,
    /// and flipping the spelling on a save would show in a diff as a change nobody made.
    /// </summary>
    private static void PutBool(GoalSettingsDocument goal, string key, bool value)
    {
        var tokens = goal.Get(key);
        // A missing key or one whose first token is not a boolean is left untouched, so a
        // non-boolean value is never overwritten.
        if (tokens is not { Count: >= 1 } || !GoalValues.IsBoolToken(tokens[0]))
        {
            return;
        }
        var numeric = tokens[0] is "0" or "1";
        // Numeric spelling stays numeric; anything else is written in the GOAL boolean form.
        goal.Set(key, numeric ? value ? "1" : "0" : GoalValues.Bool(value));
    }

    private static bool Bool(GoalSettingsDocument goal, string key, bool fallback)
    {
        var tokens = goal.Get(key);
        return tokens is { Count: >= 1 } ? GoalValues.ParseBool(tokens[0]) : fallback;
    }

    private static long Int(GoalSettingsDocument goal, string key, long fallback)
    {
        var tokens = goal.Get(key);
        return tokens is { Count: >= 1 } ? GoalValues.ParseInt(tokens[0]) : fallback;
    }

    private static double Float(GoalSettingsDocument goal, string key, double fallback)
    {
        var tokens = goal.Get(key);
        return tokens is { Count: >= 1 } ? GoalValues.ParseFloat(tokens[0]) : fallback;
    }

    /// <summary>Reads a volume key and converts it to <see cref="InGameSettings"/>' shared 0–100 scale.</summary>
    private static int Volume(GoalSettingsDocument goal, string key, double scale) => (int)Math.Round(Math.Clamp(Float(goal, key, 0) * scale, 0, 100));
}
