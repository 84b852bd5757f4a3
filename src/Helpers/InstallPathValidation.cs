namespace BrabeVio.Helpers;

/// <summary>
/// Ok lets the path through, Warning lets the user override, and Error refuses the path.
/// </summary>
public enum InstallPathSeverity { Ok, Warning, Error }

/// <summary>
/// Message is empty for Ok.
/// </summary>
public record InstallPathValidation(InstallPathSeverity Severity, string Message);
