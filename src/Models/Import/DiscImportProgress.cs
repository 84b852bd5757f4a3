namespace BrabeVio.Models.Import;

/// <summary>One moment in a running import, reported as it happens rather than at the end.</summary>
/// <param name="Stage">The stage currently running.</param>
/// <param name="StageNumber">One-based position of <see cref="Stage"/> in its list.</param>
/// <param name="StageCount">How many stages the run has in total.</param>
/// <param name="Lines">Output lines received since the last report, in the order the tool wrote them.</param>
public sealed record DiscImportProgress(ExtractorStage Stage, int StageNumber, int StageCount, IReadOnlyList<string> Lines)
{
    /// <summary>
    /// Convenience for a report carrying a single output line.
    /// </summary>
    public DiscImportProgress(ExtractorStage stage, int stageNumber, int stageCount, string line)
        : this(stage, stageNumber, stageCount, new[] { line }) { }

    /// <summary>The most recent line received on this report, or an empty string when there was none.</summary>
    public string LastLine => Lines.Count > 0 ? Lines[^1] : "";
}
