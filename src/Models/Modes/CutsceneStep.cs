namespace BrabeVio.Models.Modes;

/// <summary>The named steps of a cutscene upscale run.</summary>
public enum CutsceneStep
{
    /// <summary>
    /// Probe is 0, so a default CutsceneStep reads as Probe.
    /// </summary>
    Probe,
    Extract,
    Upscale,
    Encode
}
