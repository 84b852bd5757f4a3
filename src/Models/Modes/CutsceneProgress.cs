namespace BrabeVio.Models.Modes;

/// <summary>
/// Where converting a mode's cutscenes has got to: which clip out of how many, the step it is on, how far
/// that step has come, and the lines to show for it.
/// </summary>
public sealed record CutsceneProgress(
    int ClipIndex,
    int ClipCount,
    string ClipName,
    CutsceneStep Step,
    double StepFraction,
    IReadOnlyList<string> Lines)
{
    /// <summary>A step with a single line to show.</summary>
    public CutsceneProgress(int clipIndex, int clipCount, string clipName, CutsceneStep step, double stepFraction, string line)
        : this(clipIndex, clipCount, clipName, step, stepFraction, [line]) { }
}

/// <summary>What a cutscene already converted was made from, and how.</summary>
public sealed class CutsceneSetEntry
{
    /// <summary>The cutscene's name.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Filled as an empty string when unset, like Name.
    /// </summary>
    public string Model { get; set; } = "";

    /// <summary>The size of the game file it was made from, in bytes.</summary>
    public long SourceBytes { get; set; }

    /// <summary>The scale it was converted at.</summary>
    public int Scale { get; set; }

    /// <summary>
    /// Stored in UTC so the time compares the same whatever the machine's time zone.
    /// </summary>
    public DateTime ProducedAtUtc { get; set; }
}
