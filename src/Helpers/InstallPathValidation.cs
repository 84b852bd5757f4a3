/*
 * Carries a path check's outcome: a severity and its message, which InstallPathValidator leaves
 * empty for Ok.
 */
namespace BrabeVio.Helpers;

public record InstallPathValidation(InstallPathSeverity Severity, string Message);
