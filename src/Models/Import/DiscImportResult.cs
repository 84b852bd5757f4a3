namespace BrabeVio.Models.Import;

/// <summary>The outcome of one <see cref="GameExtractor.ImportDiscAsync"/> run.
/// On failure, <see cref="FailedStage"/> says which stage stopped it and
/// <see cref="LogTail"/> carries the extractor's final stderr lines so the
/// "Details" expander can explain it.</summary>
public sealed record DiscImportResult(
    bool Succeeded,
    ExtractorStage? FailedStage,
    int ExitCode,
    string Message,
    IReadOnlyList<string> LogTail)
{
    /// <summary>A successful import; no failed stage, exit code zero.</summary>
    public static DiscImportResult Success(IReadOnlyList<string> logTail, string message = "Import complete.")
        => new(true, null, 0, message, logTail);
}
