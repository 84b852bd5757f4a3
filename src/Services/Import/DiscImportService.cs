/*
 * Runs the extractor program once per stage for a disc request, reports progress, and turns the
 * first failing exit code into a result. ImportAsync and RebuildAsync check the extractor and
 * their input before any work starts, choose a stage list, and hand off to RunStagesAsync.
 * RunStagesAsync runs each stage through the injected process runner, using arguments from
 * ExtractorArguments. Each output line goes to a rolling tail and to a per-stage batcher that
 * feeds progress. A nonzero code stops the run and is described by ExtractorExitCodes; if every
 * stage finishes, the result is a success that carries the tail.
 */
using System.Collections.Generic;
using System.IO;
using BrabeVio.Helpers;
using BrabeVio.Models.Games;
using BrabeVio.Models.Import;

namespace BrabeVio.Services.Import;

/// <summary>
/// Imports and rebuilds by running the runtime's <c>extractor.exe</c>, one stage at a time:
/// <b>extract</b>, then <b>decompile</b>, then <b>compile</b>, each with its own argument
/// vector. The launcher knows which stage it is running, so it reports which one failed and
/// keeps the tail of that stage's output to show when the run fails.
/// </summary>
public sealed class DiscImportService : IDiscImportService
{
    /// <summary>
    /// The most recent lines of a stage, kept so that a failure can say what the extractor last
    /// printed.
    /// </summary>
    private const int LogTailLength = 40;

    /// <summary>
    /// RunStagesAsync awaits one call per stage, so stage processes never overlap.
    /// </summary>
    private readonly IProcessRunner _runner;

    /// <summary>
    /// The stages a rebuild runs through, in order.
    /// </summary>
    public static IReadOnlyList<ExtractorStage> StagesFor(RebuildScope scope) => scope switch
    {
        RebuildScope.Compile => CompileStages,
        RebuildScope.Full => RebuildStages,
        _ => throw new System.ArgumentOutOfRangeException(nameof(scope), scope, "Expected a rebuild scope; None rebuilds nothing"),
    };

    /// <summary>
    /// Only ImportAsync uses this list; rebuilds start from an already extracted tree and skip
    /// Extract.
    /// </summary>
    private static readonly ExtractorStage[] ImportStages =
    [
        ExtractorStage.Extract,
        ExtractorStage.Decompile,
        ExtractorStage.Compile,
    ];

    private static readonly ExtractorStage[] RebuildStages =
    [
        ExtractorStage.Decompile,
        ExtractorStage.Compile,
    ];

    private static readonly ExtractorStage[] CompileStages =
    [
        ExtractorStage.Compile,
    ];

    public DiscImportService(IProcessRunner runner) => _runner = runner;

    public bool IsExtractorAvailable(string runtimeDirectory)
    {
        if (string.IsNullOrWhiteSpace(runtimeDirectory)) return false;
        // Path and access exceptions from building or probing the path become false, so the probe
        // answers instead of throwing; any other exception still propagates.
        try { return File.Exists(Path.Combine(runtimeDirectory, ExtractorArguments.ExtractorExe)); }
        catch (System.Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ArgumentException)
        {
            return false;
        }
    }

    public bool HasExtractedDisc(string isoDataDirectory)
    {
        if (string.IsNullOrWhiteSpace(isoDataDirectory)) return false;
        try { return Directory.Exists(isoDataDirectory); }
        catch (System.Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ArgumentException)
        {
            return false;
        }
    }

    public Task<DiscImportResult> ImportAsync(
        DiscImportRequest request,
        IProgress<DiscImportProgress>? progress,
        CancellationToken ct)
    {
        // ImportAsync is not an async method, so this throw and the missing-image throw reach the
        // caller at the call itself, not from an awaited Task. The extractor is checked first, so
        // when both are missing, that is the error reported.
        string extractor = Extractor(request);
        if (!File.Exists(request.DiscImagePath))
            throw new FileNotFoundException($"Expected the disc image at {request.DiscImagePath}", request.DiscImagePath);

        return RunStagesAsync(extractor, ImportStages, "Import complete.", request, progress, ct);
    }

    public Task<DiscImportResult> RebuildAsync(
        DiscImportRequest request,
        IProgress<DiscImportProgress>? progress,
        CancellationToken ct)
    {
        string extractor = Extractor(request);
        // Rebuild stages read the extracted tree, so it must exist. StagesFor then throws for a
        // scope with no stages, after both path checks.
        if (!Directory.Exists(request.IsoDataDirectory))
        {
            throw new DirectoryNotFoundException(
                $"Expected the extracted disc at {request.IsoDataDirectory}; import the disc first");
        }

        return RunStagesAsync(extractor, StagesFor(request.Scope), "Rebuild complete.", request, progress, ct);
    }

    private static string Extractor(DiscImportRequest request)
    {
        string exe = Path.Combine(request.RuntimeDirectory, ExtractorArguments.ExtractorExe);
        if (!File.Exists(exe))
            throw new FileNotFoundException($"Expected the extractor at {exe}", exe);
        return exe;
    }

    private async Task<DiscImportResult> RunStagesAsync(
        string extractor,
        IReadOnlyList<ExtractorStage> stages,
        string doneMessage,
        DiscImportRequest request,
        IProgress<DiscImportProgress>? progress,
        CancellationToken ct)
    {
        // One queue spans every stage and is never cleared, so a failing stage that printed fewer
        // than 40 lines has the end of the previous stage's output ahead of its own.
        var tail = new Queue<string>(LogTailLength);

        for (int i = 0; i < stages.Count; i++)
        {
            ExtractorStage stage = stages[i];
            int number = i + 1;
            progress?.Report(new DiscImportProgress(stage, number, stages.Count,
                $"Starting {ExtractorExitCodes.StageName(stage)}"));

            // `using var` disposes the batcher at the end of each loop pass, after the flush
            // below.
            using var batcher = new LineBatcher(
                lines => progress?.Report(new DiscImportProgress(stage, number, stages.Count, lines)));

            int code = await _runner.RunAsync(
                extractor,
                ExtractorArguments.Build(stage, request),
                request.RuntimeDirectory,
                line =>
                {
                    // At 40 lines the oldest is dropped before the new one is added, so the 41st
                    // line evicts the first and the count never exceeds LogTailLength.
                    if (tail.Count == LogTailLength) tail.Dequeue();
                    tail.Enqueue(line);
                    batcher.Add(line);
                },
                ct);

            // Whatever the stage said after its last batch would otherwise be lost.
            batcher.Flush();

            // The first nonzero code ends the run; later stages are never started.
            if (code != 0)
            {
                // The tail is passed to Describe, which searches it for the extractor's own error
                // line, and is also returned for the user to see.
                return new DiscImportResult(
                    false,
                    stage,
                    code,
                    ExtractorExitCodes.Describe(code, stage, request.Game, tail.ToArray()),
                    tail.ToArray());
            }
        }

        return DiscImportResult.Success(tail.ToArray(), doneMessage);
    }
}
