namespace BrabeVio.Helpers;

/// <summary>
/// Where the launcher keeps its per-user data (settings.json, session tokens, debug
/// logs). The folder moved from "BrabeVio" to "TalsabexLauncher"; the legacy
/// folder is kept addressable so its files can be migrated.
/// </summary>
public static class LauncherDataFolder
{
    /// <summary>Current folder name under %APPDATA%.</summary>
    public const string Name = "TalsabexLauncher";

    /// <summary>Old folder name, for migration.</summary>
    public const string LegacyName = "BrabeVio";

    /// <summary>
    /// The path is resolved once per process for the current user's roaming profile.
    /// </summary>
    private static readonly string Roaming =
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// Root and LegacyRoot share one base, so the two folders are always siblings.
    /// </summary>
    public static string Root { get; } = Path.Combine(Roaming, Name);

    public static string LegacyRoot { get; } = Path.Combine(Roaming, LegacyName);
}
