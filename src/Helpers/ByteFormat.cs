namespace BrabeVio.Helpers;

/// <summary>
/// One-line, human-readable byte counts for download progress, in binary units that match Windows' own file sizes.
/// </summary>
public static class ByteFormat
{
    private const double Gb = 1024d * 1024d * 1024d;
    private const double Mb = 1024d * 1024d;
    private const double Kb = 1024d;

    public static string Format(long bytes)
    {
        // Thresholds sit in the 1024-based units, so 1,048,576 bytes shows as "1 MB", not "1024
        // KB".
        if (bytes >= Gb)
        {
            // Only gigabytes keep a decimal: 1.5 GiB shows as "1.5 GB", while 1.5 MiB rounds to "2
            // MB".
            return $"{bytes / Gb:F1} GB";
        }
        if (bytes >= Mb)
        {
            return $"{bytes / Mb:F0} MB";
        }
        if (bytes >= Kb)
        {
            return $"{bytes / Kb:F0} KB";
        }
        // Zero and negative counts print as raw bytes, e.g. "0 B".
        return $"{bytes} B";
    }
}
