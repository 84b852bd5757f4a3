namespace BrabeVio.Models.Modes;

/// <summary>
/// A mode's cutscene set: where its converted copies live, every cutscene it asked for, and those that
/// don't have a converted copy yet.
/// </summary>
public sealed record CutscenePlan(
    string OutputDirectory,
    IReadOnlyList<CutsceneClip> Clips,
    IReadOnlyList<CutsceneClip> Pending)
{
    /// <summary>How many of the requested cutscenes already have a converted copy waiting.</summary>
    public int Done => Clips.Count - Pending.Count;
}
