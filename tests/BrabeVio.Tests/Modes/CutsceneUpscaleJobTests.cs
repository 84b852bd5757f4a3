/*
 * Runs the cutscene upscale job end to end against a loopback feed. The tool pack's files and
 * their manifest are served, and ToolPackService downloads them into the install. A short MPEG-2
 * clip is made with the system ffmpeg, and CutsceneUpscaleService plans and runs the upscale on
 * it. Finally ffprobe checks the codec, size and frame count of the output. The test needs ffmpeg
 * and ffprobe on the PATH and a Unix host, because the fetched .exe files are shell scripts that
 * are given an execute bit.
 */
using System.Diagnostics;
using System.Text.Json;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Services;
using BrabeVio.Services.Import;
using BrabeVio.Services.Modes;
using BrabeVio.Tests.Download;

namespace BrabeVio.Tests.Modes;

public sealed class CutsceneUpscaleJobTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brabevio-upscale-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task The_tool_pack_is_fetched_then_a_clip_is_upscaled_to_av1_and_removed()
    {
        // The pack as the feed publishes it: Debian's ffmpeg under the tool names, the upscaler
        // stand-in from stubs/, and the model files the upscaler looks for.
        using var feed = new LoopbackFeed();
        // Each key serves both as the feed path under tools/ and as the manifest entry name.
        var packFiles = new Dictionary<string, byte[]>
        {
            ["ffmpeg.exe"] = "#!/bin/sh\nexec ffmpeg \"$@\"\n"u8.ToArray(),
            ["ffprobe.exe"] = "#!/bin/sh\nexec ffprobe \"$@\"\n"u8.ToArray(),
            ["realesrgan-ncnn-vulkan.exe"] = File.ReadAllBytes(TestKit.Stub("realesrgan-ncnn-vulkan.exe")),
            ["models/realesr-animevideov3-x4.param"] = "7767517\n"u8.ToArray(),
            ["models/realesr-animevideov3-x4.bin"] = new byte[64],
        };
        foreach (var (path, body) in packFiles) feed.Serve("tools/" + path, body);
        // The manifest's base URL is tools/ on the feed, and each entry is built from the file's
        // name and body by the install tests' helper.
        var manifest = new ClientManifest("1", feed.Url("tools/"),
            packFiles.Select(f => InstallJobTests.Entry(f.Key, f.Value)).ToList());
        feed.Serve("client/tools/cutscene-upscaler/manifest.json", JsonSerializer.SerializeToUtf8Bytes(manifest));

        var appData = Path.Combine(_root, "appdata");
        var settings = new SettingsService(appData);
        settings.Save(new AppSettings { InstallPath = Path.Combine(_root, "install") });
        // The game's own verify cache, which the pack's check must leave alone.
        var verifyCache = new VerifyCacheService(appData);
        // A one-entry cache for gk.exe; after the pack is fetched it must still hold exactly that
        // key.
        verifyCache.Save(new VerifyCache(DateTime.UtcNow, new() { ["gk.exe"] = new(1, "", 1) }));

        using var feedClient = new HttpClient(new ToFeed(feed.BaseUri));
        using var http = new HttpClient();
        // API calls go through a handler aimed at the loopback feed, while downloads use a plain
        // client on the feed's own URLs.
        var tools = new ToolPackService(settings, new ApiService(feedClient), new DownloadService(http, verifyCache));
        // Nothing is on disk before EnsureAsync, so the pack reports Downloadable.
        Assert.Equal(ToolPackState.Downloadable, (await tools.CheckAsync(ToolPack.CutsceneUpscaler)).State);

        var toolDirectory = await tools.EnsureAsync(ToolPack.CutsceneUpscaler, null);
        Assert.Equal(ToolPackState.Ready, (await tools.CheckAsync(ToolPack.CutsceneUpscaler)).State);
        Assert.Equal(["gk.exe"], verifyCache.Load().Files.Keys);
        // Windows runs an .exe whatever its mode; here the downloaded programs get their run bit.
        foreach (var program in Directory.GetFiles(toolDirectory, "*.exe"))
            File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // A short clip where the game's cutscenes are found: <project>/iso_data/<runtime>/STR.
        var current = settings.Load();
        // ValrelioX's clips are looked for under the jakx runtime folder, which is where Plan
        // finds this one.
        var clips = Path.Combine(current.ProjectDirectory!, "iso_data", "jakx", "STR");
        Directory.CreateDirectory(clips);
        // Writes five 64x48 frames at 25 fps as a raw MPEG-2 stream named intro.m2v.
        Assert.Equal(0, Run("ffmpeg", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=64x48:rate=25",
            "-frames:v", "5", "-c:v", "mpeg2video", "-f", "mpeg2video", Path.Combine(clips, "intro.m2v")).Exit);

        var upscale = new CutsceneUpscaleService(new ProcessRunner());
        var plan = upscale.Plan(current, GameId.ValrelioX);
        // Exactly one clip is pending, because none has been upscaled yet.
        var clip = Assert.Single(plan.Pending);
        await upscale.RunAsync(plan, toolDirectory, null, CancellationToken.None);

        // The 4x model turns 64x48 into 256x192, and all five frames must come through in the AV1
        // output.
        Assert.Equal("av1,256,192,5", Run("ffprobe", "-v", "error", "-count_frames", "-show_entries",
            "stream=codec_name,width,height,nb_read_frames", "-of", "csv=p=0", clip.OutputPath).Output.Trim());
        // A fresh Plan sees the finished output and counts it as Done.
        Assert.Equal(1, upscale.Plan(current, GameId.ValrelioX).Done);

        // Removing the output deletes its whole directory, which returns the clip to Pending.
        upscale.RemoveOutput(current, GameId.ValrelioX);
        Assert.False(Directory.Exists(upscale.OutputDirectory(current, GameId.ValrelioX)));
        Assert.Single(upscale.Plan(current, GameId.ValrelioX).Pending);
    }

    /// <summary>
    /// Runs a program and returns its exit code and stdout. Stdout is read to the end before
    /// waiting, so a full pipe cannot stall the child.
    /// </summary>
    private static (int Exit, string Output) Run(string program, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
