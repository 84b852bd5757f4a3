/*
 * Upscales a game's cutscene clips and records which ones are finished so later runs skip them.
 * Plan lists every .M2V file in the project's iso_data STR folder and marks as pending the clips
 * whose set-file entry is missing, stale or has no output file. RunAsync then takes each pending
 * clip in turn through four external tools, all started through the injected process runner:
 * ffprobe for the frame rate, ffmpeg to extract PNG frames, realesrgan-ncnn-vulkan to upscale
 * them, and ffmpeg again to encode an IVF. Each step's output lines are batched into progress
 * reports. The set file is rewritten after every finished clip, and a shared work folder is
 * rebuilt before each clip and removed after it.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Modes;
using BrabeVio.Services.Import;
using System.Buffers.Binary;

namespace BrabeVio.Services.Modes;

/// <summary>
/// Turns a game's own cutscene movies into something that still looks good when the window is bigger than
/// the source. Each clip is taken back apart into frames, every frame goes through Real-ESRGAN x4 (the anime
/// model), and the frames are packed back up as AV1 in an IVF file under
/// <c>custom_assets/&lt;runtime folder&gt;/movies</c> of the project folder.
/// </summary>
public sealed class CutsceneUpscaleService : ICutsceneUpscaleService
{
    /// <summary>
    /// Passed to the upscaler with -n and stored in each set entry; changing it makes every clip
    /// pending again on the next Plan.
    /// </summary>
    public const string Model = "realesr-animevideov3";
    /// <summary>
    /// Passed to the upscaler with -s and stored in each set entry, so a different value also sends
    /// every clip back to pending.
    /// </summary>
    public const int Scale = 4;

    /// <summary>
    /// Kept inside the output folder, next to the .ivf files whose state it records.
    /// </summary>
    public const string SetFile = "cutscenes.json";

    /// <summary>
    /// Matched case-insensitively against file names in the source folder.
    /// </summary>
    private const string ClipExtension = ".M2V";
    /// <summary>
    /// Created inside the output folder and wiped before every clip, so only one clip's frames are
    /// ever in it.
    /// </summary>
    private const string WorkFolder = "_work";

    /// <summary>
    /// Matches the frame=N lines that ffmpeg writes to stdout with -progress pipe:1; group 1 holds
    /// the count.
    /// </summary>
    private static readonly Regex FfmpegFrame = new(@"^frame=\s*(\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Matches a leading num/den pair, so the ffprobe line "25/1" gives the frame rate "25/1",
    /// which ffmpeg reads back as a fraction.
    /// </summary>
    private static readonly Regex ProbeLine = new(@"^(?<num>\d+)/(?<den>\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Any line with the whole word "done", in any case, counts as one finished frame for the
    /// upscale progress.
    /// </summary>
    private static readonly Regex UpscaledOne = new(@"\bdone\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly IProcessRunner _runner;

    public CutsceneUpscaleService(IProcessRunner runner) => _runner = runner;

    /// <summary>
    /// Shared by Plan and OutputDirectory, so the planned and removed folders are always the same
    /// path.
    /// </summary>
    public static string OutputDirectoryFor(string projectDirectory, GameInfo game) =>
        Path.Combine(projectDirectory, "custom_assets", game.RuntimeName, "movies");

    /// <summary>
    /// Null when no project folder is set, rather than the exception that Plan throws.
    /// </summary>
    public string? OutputDirectory(AppSettings settings, GameId game) =>
        settings.ProjectDirectory is { } project
            ? OutputDirectoryFor(project, GameCatalog.Get(game))
            : null;

    public void RemoveOutput(AppSettings settings, GameId game)
    {
        var directory = OutputDirectory(settings, game);
        // Also deletes the set file inside the folder, so the next Plan marks every clip as
        // pending.
        if (directory is not null && Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
    }

    public CutscenePlan Plan(AppSettings settings, GameId game)
    {
        var info = GameCatalog.Get(game);
        // Plan cannot work without a project folder, because both the source and the output paths
        // are built from it.
        var project = settings.ProjectDirectory ?? throw new InvalidOperationException(
            "Expected a project folder for the cutscenes; set the local project folder in Settings, Runtime");

        var source = Path.Combine(project, "iso_data", info.RuntimeName, "STR");
        var output = OutputDirectoryFor(project, info);
        // Read from the output folder, so a folder removed by RemoveOutput gives an empty set.
        var done = ReadSet(output);

        var clips = new List<CutsceneClip>();
        if (Directory.Exists(source))
            // OrdinalIgnoreCase so that a lower-case "intro.m2v" is picked up as well.
            foreach (var file in Directory.EnumerateFiles(source)
                                          .Where(f => f.EndsWith(ClipExtension, StringComparison.OrdinalIgnoreCase))
                                          .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                // Upper-cased so names match the case-insensitive set file; for example
                // "intro.m2v" becomes INTRO, written to INTRO.ivf.
                var name = Path.GetFileNameWithoutExtension(file).ToUpperInvariant();
                clips.Add(new CutsceneClip(name, file, new FileInfo(file).Length, Path.Combine(output, name + ".ivf")));
            }

        // Pending keeps the sorted order of the clips, which is also the order RunAsync works
        // through them.
        var pending = clips.Where(clip => NeedsDoing(done, clip, output)).ToList();
        return new CutscenePlan(output, clips, pending);
    }

    private static bool NeedsDoing(Dictionary<string, CutsceneSetEntry> done, CutsceneClip clip, string directory)
    {
        // Any one of these falling out means starting the clip again: a different source size, model or
        // scale, or an output file that is no longer there.
        return !done.TryGetValue(clip.Name, out var entry)
            || entry.SourceBytes != clip.SourceBytes
            || entry.Model != Model
            || entry.Scale != Scale
            || !File.Exists(clip.OutputPath);
    }

    public async Task RunAsync(
        CutscenePlan plan,
        string toolDirectory,
        IProgress<CutsceneProgress>? progress,
        CancellationToken ct)
    {
        // Needed before the work folder and the set file can be written into it.
        Directory.CreateDirectory(plan.OutputDirectory);

        var ffmpeg = Path.Combine(toolDirectory, "ffmpeg.exe");
        var ffprobe = Path.Combine(toolDirectory, "ffprobe.exe");
        var upscaler = Path.Combine(toolDirectory, "realesrgan-ncnn-vulkan.exe");
        var models = Path.Combine(toolDirectory, "models");

        // Read again here rather than taken from the plan, so entries for clips outside this plan
        // are kept when the set is rewritten.
        var set = ReadSet(plan.OutputDirectory);
        var total = plan.Pending.Count;

        for (var index = 0; index < total; index++)
        {
            // Cancellation is checked between clips; inside a clip the token is passed on to every
            // tool run.
            ct.ThrowIfCancellationRequested();

            var clip = plan.Pending[index];
            var work = Path.Combine(plan.OutputDirectory, WorkFolder);
            var frames = Path.Combine(work, "frames");
            var upscaled = Path.Combine(work, "upscaled");

            // Clears any frames left from an earlier clip or run before this clip's frames are
            // written.
            ResetDirectory(work);
            Directory.CreateDirectory(frames);
            Directory.CreateDirectory(upscaled);

            try
            {
                var frameRate = await ProbeAsync(ffprobe, clip, index, total, progress, ct).ConfigureAwait(false);
                await ExtractAsync(ffmpeg, clip, frames, index, total, progress, ct).ConfigureAwait(false);

                // Counted from the folder, because the upscale and encode progress fractions are
                // computed against this number.
                var frameCount = Directory.EnumerateFiles(frames).Count();
                if (frameCount == 0)
                    throw new ToolFailedException(CutsceneStep.Extract, $"ffmpeg wrote no frames for {clip.Name}.");

                await UpscaleAsync(upscaler, models, frames, upscaled, frameCount, clip, index, total, progress, ct)
                    .ConfigureAwait(false);
                await EncodeAsync(ffmpeg, upscaled, frameRate, frameCount, clip, index, total, progress, ct)
                    .ConfigureAwait(false);

                // Recorded only after the encode has confirmed the output file, so a clip that
                // fails or is cancelled stays pending.
                set[clip.Name] = new CutsceneSetEntry
                {
                    Name = clip.Name,
                    SourceBytes = clip.SourceBytes,
                    Model = Model,
                    Scale = Scale,
                    ProducedAtUtc = DateTime.UtcNow
                };
                // Written after each clip, so a run stopped partway still keeps every clip
                // finished before the stop.
                WriteSet(plan.OutputDirectory, set);
            }
            finally
            {
                // Runs on success, failure and cancellation alike; an exception still leaves the
                // loop and the remaining clips are not started.
                TryDelete(work);
            }
        }
    }

    private async Task<string> ProbeAsync(
        string ffprobe, CutsceneClip clip, int index, int total,
        IProgress<CutsceneProgress>? progress, CancellationToken ct)
    {
        // r_frame_rate of the first video stream; NTSC is assumed when ffprobe reports nothing usable.
        var frameRate = "30000/1001";
        var tail = new List<string>();

        // csv=p=0 makes ffprobe print only the value, such as "30000/1001", with no section or key
        // names.
        var exit = await _runner.RunAsync(
            ffprobe,
            new[] { "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=r_frame_rate", "-of", "csv=p=0", clip.SourcePath },
            Path.GetDirectoryName(clip.SourcePath)!,
            line =>
            {
                tail.Add(line);
                // When several lines match, the last one sets the frame rate.
                if (ProbeLine.Match(line.Trim()) is { Success: true } fraction)
                    frameRate = $"{fraction.Groups["num"].Value}/{fraction.Groups["den"].Value}";
            },
            ct).ConfigureAwait(false);

        // A non-zero exit is only mentioned in the message; the default rate is kept and the clip
        // goes on to extraction.
        progress?.Report(new CutsceneProgress(
            index, total, clip.Name, CutsceneStep.Probe, 1, $"{clip.Name}: {frameRate} frames per second{(exit == 0 ? null : $" (ffprobe exited {exit}; assuming NTSC)")}"));
        return frameRate;
    }

    private async Task ExtractAsync(
        string ffmpeg, CutsceneClip clip, string frames, int index, int total,
        IProgress<CutsceneProgress>? progress, CancellationToken ct)
    {
        // Holds the last lines ffmpeg printed, for the error message if it fails.
        var tail = new Queue<string>();

        using var batcher = new LineBatcher(batch => progress?.Report(
            new CutsceneProgress(index, total, clip.Name, CutsceneStep.Extract, 0, batch)));

        // yadif=deint=interlaced deinterlaces only the frames flagged as interlaced and leaves progressive
        // frames alone.
        var exit = await _runner.RunAsync(
            ffmpeg,
            new[]
            {
                "-hide_banner", "-loglevel", "warning", "-nostats", "-progress", "pipe:1",
                "-y", "-i", clip.SourcePath,
                "-vf", "yadif=deint=interlaced",
                Path.Combine(frames, "%06d.png")
            },
            frames,
            line =>
            {
                Remember(tail, line);
                // Frame counter lines are left out of the batches here, because extraction reports
                // no fraction while it runs.
                if (!FfmpegFrame.IsMatch(line)) batcher.Add(line);
            },
            ct).ConfigureAwait(false);

        // Flushed before the final report, so any lines still buffered arrive before the step is
        // reported complete.
        batcher.Flush();
        if (exit != 0) throw new ToolFailedException(CutsceneStep.Extract, Failure("ffmpeg", exit, tail));
        // The fraction 1 with no lines marks the extract step as finished.
        progress?.Report(new CutsceneProgress(index, total, clip.Name, CutsceneStep.Extract, 1, Array.Empty<string>()));
    }

    private async Task UpscaleAsync(
        string upscaler, string models, string frames, string upscaled, int frameCount,
        CutsceneClip clip, int index, int total,
        IProgress<CutsceneProgress>? progress, CancellationToken ct)
    {
        // Raised with Interlocked so each increment is atomic; the batcher's report divides it by
        // frameCount, so 150 of 600 frames reports 0.25.
        var done = 0;
        var tail = new Queue<string>();

        // Math.Min caps the fraction at 1 in case more "done" lines arrive than there are frames.
        using var batcher = new LineBatcher(batch => progress?.Report(
            new CutsceneProgress(index, total, clip.Name, CutsceneStep.Upscale, Math.Min(1, done / (double)frameCount), batch)));

        // The model is resolved through the -m folder given explicitly, so it is found from any working
        // directory. PNG because the intermediate frames are thrown away afterwards.
        var exit = await _runner.RunAsync(
            upscaler,
            new[]
            {
                "-i", frames, "-o", upscaled,
                "-n", Model,
                "-s", Scale.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-m", models,
                "-f", "png"
            },
            upscaled,
            line =>
            {
                Remember(tail, line);
                if (UpscaledOne.IsMatch(line)) Interlocked.Increment(ref done);
                batcher.Add(line);
            },
            ct).ConfigureAwait(false);

        batcher.Flush();
        if (exit != 0) throw new ToolFailedException(CutsceneStep.Upscale, Failure("realesrgan-ncnn-vulkan", exit, tail));
        progress?.Report(new CutsceneProgress(index, total, clip.Name, CutsceneStep.Upscale, 1, Array.Empty<string>()));
    }

    private async Task EncodeAsync(
        string ffmpeg, string upscaled, string frameRate, int frameCount,
        CutsceneClip clip, int index, int total,
        IProgress<CutsceneProgress>? progress, CancellationToken ct)
    {
        // Set from ffmpeg's cumulative frame=N lines, so each one replaces the value rather than
        // adding to it.
        var encoded = 0;
        var tail = new Queue<string>();

        using var batcher = new LineBatcher(batch => progress?.Report(
            new CutsceneProgress(index, total, clip.Name, CutsceneStep.Encode, Math.Min(1, encoded / (double)frameCount), batch)));

        // AV1 with a key frame every 60 frames, written into an IVF container at the probed frame rate.
        var exit = await _runner.RunAsync(
            ffmpeg,
            new[]
            {
                "-hide_banner", "-loglevel", "warning", "-nostats", "-progress", "pipe:1",
                "-y", "-framerate", frameRate, "-i", Path.Combine(upscaled, "%06d.png"),
                "-c:v", "libsvtav1", "-preset", "6", "-crf", "28", "-g", "60",
                "-pix_fmt", "yuv420p",
                "-f", "ivf",
                clip.OutputPath
            },
            upscaled,
            line =>
            {
                Remember(tail, line);
                // The frame lines are still passed to the batcher, unlike in ExtractAsync.
                if (FfmpegFrame.Match(line) is { Success: true } match)
                    encoded = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                batcher.Add(line);
            },
            ct).ConfigureAwait(false);

        batcher.Flush();
        if (exit != 0) throw new ToolFailedException(CutsceneStep.Encode, Failure("ffmpeg", exit, tail));
        // A zero exit alone is not taken as proof of success; the set entry depends on the file
        // being there.
        if (!File.Exists(clip.OutputPath))
            throw new ToolFailedException(CutsceneStep.Encode, $"ffmpeg exited cleanly but {clip.OutputPath} is not there.");
        progress?.Report(new CutsceneProgress(index, total, clip.Name, CutsceneStep.Encode, 1, Array.Empty<string>()));
    }

    private static void Remember(Queue<string> tail, string line)
    {
        // Caps the queue at 20 entries, so Failure reports at most the last 20 lines a tool
        // printed.
        if (tail.Count == 20) tail.Dequeue();
        tail.Enqueue(line);
    }

    /// <summary>
    /// Gives the tool name, its exit code and the remembered lines, one per line.
    /// </summary>
    private static string Failure(string tool, int exit, Queue<string> tail) =>
        $"{tool} exited with code {exit}. Its last lines:{Environment.NewLine}{string.Join(Environment.NewLine, tail)}";

    // The set file records which clips are done. A corrupt one just makes the next run start these clips
    // again.
    private static Dictionary<string, CutsceneSetEntry> ReadSet(string outputDirectory)
    {
        var file = Path.Combine(outputDirectory, SetFile);
        if (!File.Exists(file)) return new Dictionary<string, CutsceneSetEntry>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var entries = JsonSerializer.Deserialize<List<CutsceneSetEntry>>(File.ReadAllText(file)) ?? [];
            // The dictionary ignores case in names, matching the upper-cased clip names from Plan.
            return entries.ToDictionary(e => e.Name, e => e, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException) { return new Dictionary<string, CutsceneSetEntry>(StringComparer.OrdinalIgnoreCase); }
    }

    private static void WriteSet(string outputDirectory, Dictionary<string, CutsceneSetEntry> set)
    {
        var file = Path.Combine(outputDirectory, SetFile);
        // Entries are sorted by name, so the file's order does not depend on the order clips
        // finished in.
        var json = JsonSerializer.Serialize(
            set.Values.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(file, json);
    }

    private static void ResetDirectory(string directory)
    {
        // A leftover that cannot be removed fails the clip: its frames would be counted and
        // encoded into this one.
        if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        Directory.CreateDirectory(directory);
    }

    private static void TryDelete(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* A leftover work folder is noise, not a failure. */ }
    }
}

/// <summary>
/// The cutscene upscale service: plan, run, and the output folder.
/// </summary>
public interface ICutsceneUpscaleService
{
    /// <summary>
    /// Throws when no project folder is set; the returned plan holds every clip plus the pending
    /// ones.
    /// </summary>
    CutscenePlan Plan(AppSettings settings, GameId game);

    /// <param name="toolDirectory">From IToolPackService.EnsureAsync.</param>
    Task RunAsync(CutscenePlan plan, string toolDirectory, IProgress<CutsceneProgress> progress, CancellationToken ct);

    /// <summary>
    /// Points to the folder that RemoveOutput deletes.
    /// </summary>
    string OutputDirectory(AppSettings settings, GameId game);
    void RemoveOutput(AppSettings settings, GameId game);
}

/// <summary>Where a tool pack stands.</summary>
public enum ToolPackState
{
    Ready,
    Downloadable,
    Unavailable,
}

/// <summary>The downloadable tool packs the cutscene work runs on.</summary>
public interface IToolPackService
{
    /// <summary>
    /// Gives where a pack's files are unpacked.
    /// </summary>
    string DirectoryFor(ToolPack pack);
    Task<ToolPackStatus> CheckAsync(ToolPack pack, CancellationToken ct = default);
    /// <summary>
    /// The returned string is the folder passed to RunAsync as toolDirectory, where the executables
    /// and the models folder are expected.
    /// </summary>
    Task<string> EnsureAsync(ToolPack pack, IProgress<(long Done, long Total)> progress, CancellationToken ct = default);
    void Remove(ToolPack pack);
}
