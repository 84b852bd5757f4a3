namespace BrabeVio.Services.Modes;

/// <summary>
/// A zip of command-line tools that the launcher uses, with the files that must be present once it is
/// unpacked.
/// </summary>
public sealed record ToolPack(string Name, IReadOnlyList<string> RequiredFiles)
{
    /// <summary>
    /// ffmpeg, ffprobe, realesrgan-ncnn-vulkan and the two realesr-animevideov3-x4 model files.
    /// </summary>
    public static readonly ToolPack CutsceneUpscaler = new(
        "cutscene-upscaler",
        [
            "ffmpeg.exe",
            "ffprobe.exe",
            "realesrgan-ncnn-vulkan.exe",
            "models/realesr-animevideov3-x4.param",
            "models/realesr-animevideov3-x4.bin"
        ]);
}

public sealed record ToolPackStatus(
    ToolPackState State,
    string? Directory,
    string Message,
    IReadOnlyList<string> Missing);

public sealed class ToolPackUnavailableException : Exception
{
    public ToolPackUnavailableException(string message) : base(message)
    {
    }
}
