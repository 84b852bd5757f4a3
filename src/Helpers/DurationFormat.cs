namespace BrabeVio.Helpers;

/// <summary>
/// Human-readable download durations for the log ("Downloaded in 1m 23s"). Under a
/// minute is shown in seconds with one decimal; longer durations use whole minutes
/// and seconds.
/// </summary>
public static class DurationFormat
{
    /// <summary>
    /// Under a minute: 42.25s shows as "42.3s". From a minute up, minutes are truncated and seconds
    /// are the component, so 83.7s shows as "1m 23s".
    /// </summary>
    public static string Format(TimeSpan elapsed) =>
        elapsed.TotalSeconds < 60
            ? $"{elapsed.TotalSeconds:F1}s"
            : $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s";
}
