namespace BrabeVio.Helpers;

/// <summary>How serious a problem with the chosen install location is.</summary>
public enum InstallPathSeverity
{
    /// <summary>
    /// Declared in rising seriousness, so Ok is 0 and the default value.
    /// </summary>
    Ok,
    Warning,
    Error,
}
