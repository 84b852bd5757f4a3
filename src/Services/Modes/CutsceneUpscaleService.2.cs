namespace BrabeVio.Services.Modes;

using System.Buffers.Binary;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Modes;
using BrabeVio.Services.Import;

/// <summary>
/// The cutscene upscale service: plan, run, and the output folder.
/// </summary>
public interface ICutsceneUpscaleService
{
    /// <summary>
    /// Synchronous, and takes the same settings and game as OutputDirectory and RemoveOutput.
    /// </summary>
    CutscenePlan Plan(AppSettings settings, GameId game);

    /// <param name="toolDirectory">From IToolPackService.EnsureAsync.</param>
    Task RunAsync(CutscenePlan plan, string toolDirectory, IProgress<CutsceneProgress> progress, CancellationToken ct);

    string OutputDirectory(AppSettings settings, GameId game);
    void RemoveOutput(AppSettings settings, GameId game);
}

/// <summary>Where a tool pack stands.</summary>
public enum ToolPackState
{
    /// <summary>
    /// Ready is 0, so a default ToolPackState reads as Ready.
    /// </summary>
    Ready,
    Downloadable,
    Unavailable,
}

/// <summary>The downloadable tool packs the cutscene work runs on.</summary>
public interface IToolPackService
{
    string DirectoryFor(ToolPack pack);
    Task<ToolPackStatus> CheckAsync(ToolPack pack, CancellationToken ct = default);
    /// <summary>
    /// Returns a directory path, the one RunAsync takes as toolDirectory.
    /// </summary>
    Task<string> EnsureAsync(ToolPack pack, IProgress<(long, long)> progress, CancellationToken ct = default);
    void Remove(ToolPack pack);
}
