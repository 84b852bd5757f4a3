using BrabeVio.Models.InGame;

namespace BrabeVio.ViewModels;

/// <summary>An option-list entry — the value the engine config stores plus the label the launcher shows.</summary>
public sealed record Choice<T>(T Value, string Label);

/// <summary>
/// The option lists for the InGame screen, offered as what each choice means rather than as the
/// raw values the engine writes — the launcher translates between the two.
/// </summary>
public static class InGameChoices
{
    /// <summary>
    /// Special keys are stored with this bit added. F1, for example, is 1073741824 | 58 =
    /// 1073741882, and F12 uses 58 + 11 = 69. Printable keys such as Tab (9) leave the bit clear.
    /// </summary>
    private const long Scancode = 1 << 30;

    private static readonly IReadOnlyList<(int W, int H)> StandardSizes =
    [
        (1280, 720), (1600, 900), (1920, 1080), (2560, 1440), (2560, 1600), (3440, 1440), (3840, 2160),
    ];

    /// <summary>
    /// The same "WxH" text is both the stored value and the key that GameSizes compares on, so
    /// changing the format changes both.
    /// </summary>
    public static string SizeKey(int w, int h) => $"{w}x{h}";

    /// <summary>The common resolutions, with whatever the game is currently set to added when it is unusual.</summary>
    public static IReadOnlyList<Choice<string>> GameSizes(int currentW, int currentH)
    {
        var list = StandardSizes.Select(s => new Choice<string>(SizeKey(s.W, s.H), $"{s.W} × {s.H}")).ToList();
        // A size is added only when both sides are positive and it is not already listed. It goes
        // at the front, so an unusual current setting shows first and is never lost.
        if (currentW > 0 && currentH > 0 && list.All(c => c.Value != SizeKey(currentW, currentH)))
            list.Insert(0, new Choice<string>(SizeKey(currentW, currentH), $"{currentW} × {currentH} (as set)"));
        return list;
    }

    /// <summary>Adds <paramref name="current"/> to a fixed list when the game is set to something off it.</summary>
    public static IReadOnlyList<Choice<T>> WithCurrent<T>(IReadOnlyList<Choice<T>> list, T current, string label) =>
        list.Any(c => c.Value!.Equals(current))
            ? list
            : list.Prepend(new Choice<T>(current, label)).ToList();

    public static readonly IReadOnlyList<Choice<InGameDisplayMode>> DisplayModes =
    [
        new(InGameDisplayMode.Windowed, "Windowed"),
        new(InGameDisplayMode.Borderless, "Borderless fullscreen"),
    ];

    /// <summary>
    /// Stored values are 0-based, while the labels count from 1: value 0 shows as "Display 1".
    /// </summary>
    public static readonly IReadOnlyList<Choice<int>> Displays =
        Enumerable.Range(0, 4).Select(i => new Choice<int>(i, $"Display {i + 1}")).ToList();

    public static readonly IReadOnlyList<Choice<int>> FrameRates =
    [
        new(60, "60 fps"),
        new(100, "100 fps"),
        new(150, "150 fps"),
    ];

    public static readonly IReadOnlyList<Choice<AspectChoice>> Aspects =
    [
        new(AspectChoice.Auto, "Match the window"),
        new(AspectChoice.FourByThree, "4:3"),
        new(AspectChoice.SixteenByNine, "16:9"),
    ];

    /// <summary>
    /// A level of 1 means one sample per pixel, which is why it is labelled "Off" rather than 0.
    /// </summary>
    public static readonly IReadOnlyList<Choice<int>> MsaaLevels =
    [
        new(1, "Off"),
        new(2, "2x"),
        new(4, "4x"),
        new(8, "8x"),
        new(16, "16x"),
    ];

    public static readonly IReadOnlyList<Choice<AaMode>> AaModes =
    [
        new(AaMode.Off, "Off"),
        new(AaMode.Fxaa, "FXAA"),
        new(AaMode.Smaa, "SMAA"),
    ];

    public static readonly IReadOnlyList<Choice<SoundOutput>> SoundOutputs =
    [
        new(SoundOutput.Auto, "Automatic"),
        new(SoundOutput.Mono, "Mono"),
        new(SoundOutput.Stereo, "Stereo"),
        new(SoundOutput.Surround51, "5.1 surround"),
        new(SoundOutput.Surround71, "7.1 surround"),
    ];

    /// <summary>
    /// A language's value is its position in GameLanguages.Names. Reordering or inserting names
    /// changes which language a saved value selects.
    /// </summary>
    public static readonly IReadOnlyList<Choice<int>> Languages =
        GameLanguages.Names.Select((name, i) => new Choice<int>(i, name)).ToList();

    public static readonly IReadOnlyList<Choice<ScreenshotFormat>> ScreenshotFormats =
    [
        new(ScreenshotFormat.Png, "PNG"),
        new(ScreenshotFormat.WebP, "WebP"),
    ];

    /// <summary>
    /// Keys the engine accepts: a printable character as its own value, special keys with the
    /// SDL-style scancode bit set.
    /// </summary>
    public static readonly IReadOnlyList<Choice<long>> Keys =
    new List<Choice<long>>
    {
        new(Scancode | 226, "Left Alt"),
        new(Scancode | 230, "Right Alt"),
        new(Scancode | 224, "Left Ctrl"),
        new(Scancode | 225, "Left Shift"),
        new(9, "Tab"),
        new(96, "` (backquote)"),
        new(Scancode | 73, "Insert"),
        new(Scancode | 74, "Home"),
        new(Scancode | 77, "End"),
        new(Scancode | 75, "Page Up"),
        new(Scancode | 78, "Page Down"),
    }
        .Concat(Enumerable.Range(1, 12).Select(n => new Choice<long>(Scancode | (58 + n - 1), $"F{n}")))
        .ToList();
}
