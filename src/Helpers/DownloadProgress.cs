namespace BrabeVio.Helpers;

/// <summary>
/// Whole-install progress: fraction of the install's bytes downloaded so far.
/// currentFileDownloaded is the byte count received so far for the file still
/// downloading, so the reading climbs continuously for large files instead of
/// waiting for each big file to finish. Pure, for testability.
/// </summary>
public static class DownloadProgress
{
    /// <summary>
    /// bytesDone counts completed files only; the partial count of the file in flight is added on
    /// top. Example: 600 done + 150 in flight of 1000 total gives 75.
    /// </summary>
    public static double Percent(long bytesDone, long currentFileDownloaded, long totalBytes)
    {
        // An unknown or zero total reads as 0% rather than dividing by zero.
        if (totalBytes <= 0) return 0;
        // A negative in-flight count is treated as zero so it can never pull the reading below the
        // finished bytes.
        double pct = (bytesDone + Math.Max(0, currentFileDownloaded)) * 100.0 / totalBytes;
        return Math.Clamp(pct, 0, 100);
    }

    public static string Describe(double percent, long totalBytes) =>
        $"{percent:F0}% of {ByteFormat.Format(totalBytes)}";
}
