using System.Reflection;

namespace BrabeVio.Helpers;

/// <summary>
/// Reads the version the launcher was built as, from the assembly's informational version with any build metadata
/// after '+' removed.
/// </summary>
public static class BuildVersion
{
    /// <summary>
    /// The assembly's informational version without its build metadata, or null when the assembly carries none.
    /// </summary>
    public static string? Of(Assembly assembly)
    {
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(informational))
        {
            return null;
        }
        int metadataStart = informational.IndexOf('+');
        // Example: "1.4.2+abc123" gives "1.4.2"; a version without '+' is only trimmed.
        return (metadataStart < 0 ? informational : informational[..metadataStart]).Trim();
    }

    /// <summary>
    /// The launcher's own version.
    /// </summary>
    public static string Current { get; } = Of(typeof(BuildVersion).Assembly)
        ?? throw new InvalidOperationException("The launcher's assembly carries no informational version.");
}
