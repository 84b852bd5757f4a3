using System.IO;

namespace BrabeVio.Helpers;

/// <summary>
/// Validates a user-chosen install directory before the install dialog accepts it.
/// Hard failures (can't write, drive missing) return Error and the caller should
/// refuse. Soft warnings (OneDrive, removable drive, system folder) return Warning
/// and the caller should show the message and let the user override.
/// </summary>
public static class InstallPathValidator
{
    /// <summary>
    /// 180 of the 260-character limit leaves 80 for nested files below the install root.
    /// </summary>
    private const int MaxSensiblePathLength = 180; // MAX_PATH is 260, leave room for nested mods/<name>/...

    public static InstallPathValidation Validate(string path)
    {
        // Null, empty and whitespace-only input all stop here before GetFullPath can throw on
        // them.
        if (string.IsNullOrWhiteSpace(path))
            return new(InstallPathSeverity.Error, "Install path cannot be empty.");

        string full;
        // Relative paths resolve against the current directory, so the same text can validate
        // differently depending on where the launcher was started.
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) { return new(InstallPathSeverity.Error, $"Invalid path: {ex.Message}"); }

        // An over-long path returns at once as a Warning, so the write, drive, system-folder and
        // cloud checks are all skipped for it.
        if (full.Length > MaxSensiblePathLength)
            return new(InstallPathSeverity.Warning,
                $"Path is {full.Length} characters. Windows limits total path length to 260; " +
                $"nested files like mods/... may fail. Consider a shorter path.");

        // Write probe: catching UnauthorizedAccessException, OneDrive folders, etc.
        var writeError = TryWriteProbe(full);
        // The checks run in fixed order and return on the first finding. Only one message is ever
        // shown, and a write failure takes priority over every warning.
        if (writeError is not null) return new(InstallPathSeverity.Error, writeError);

        // Drive type warning: USB, network, or CD/DVD.
        var driveWarning = CheckDriveType(full);
        if (driveWarning is not null) return new(InstallPathSeverity.Warning, driveWarning);

        // System folder warning: Program Files, Windows, anywhere above admin-required space.
        var sysWarning = CheckSystemFolder(full);
        if (sysWarning is not null) return new(InstallPathSeverity.Warning, sysWarning);

        // OneDrive (or other known cloud-sync folder) warning.
        var cloudWarning = CheckCloudSyncFolder(full);
        if (cloudWarning is not null) return new(InstallPathSeverity.Warning, cloudWarning);

        // Ok carries an empty message.
        return new(InstallPathSeverity.Ok, "");
    }

    private static string? TryWriteProbe(string path)
    {
        try
        {
            // The chosen folder may not exist yet, so the probe writes into its nearest existing
            // ancestor.
            var probeRoot = NearestExistingDirectory(path);
            if (probeRoot is null)
                return "No part of this path exists. Check the drive letter.";

            // The random suffix keeps concurrent or leftover probes from colliding with an
            // existing folder name.
            var probe = Path.Combine(probeRoot, ".valrelio-probe-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(probe);
            try { File.WriteAllText(Path.Combine(probe, "probe"), "probe"); }
            finally { Directory.Delete(probe, recursive: true); }
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return "Can't write to this location. Try a folder outside Program Files or system directories.";
        }
        catch (IOException ex)
        {
            return $"Can't write to this location: {ex.Message}";
        }
        catch (Exception ex)
        {
            // Any other failure is reported as unusable rather than thrown to the dialog.
            return $"Install path unusable: {ex.Message}";
        }
    }

    /// <summary>
    /// The nearest ancestor of fullPath that exists on disk, or null when not even
    /// the drive root exists.
    /// </summary>
    internal static string? NearestExistingDirectory(string fullPath)
    {
        // The walk climbs one parent at a time and ends after the root, whose Parent is null.
        for (var probe = new DirectoryInfo(fullPath); probe is not null; probe = probe.Parent)
        {
            if (probe.Exists) return probe.FullName;
        }
        return null;
    }

    private static string? CheckDriveType(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            // Paths with no root yield no drive warning.
            if (string.IsNullOrEmpty(root)) return null;

            var drive = new DriveInfo(root);
            // A drive that is not ready gets a Warning, not an Error.
            if (!drive.IsReady) return $"Drive {drive.Name} is not ready.";

            return drive.DriveType switch
            {
                DriveType.Removable => $"{drive.Name} looks like a USB or removable drive. If it unplugs, the game will refuse to launch.",
                DriveType.Network => $"{drive.Name} is a network drive. Downloads will be slower and may fail during network interruptions.",
                DriveType.CDRom => $"{drive.Name} is read-only (CD/DVD drive). Pick a writable location.",
                _ => null,
            };
        }
        catch { return null; } // Don't block on best-effort warning
    }

    /// <summary>
    /// The list holds enum names as strings, and each is parsed back before use.
    /// </summary>
    private static readonly string[] SystemFolderNames =
    {
        Environment.SpecialFolder.ProgramFiles.ToString(),
        Environment.SpecialFolder.ProgramFilesX86.ToString(),
        Environment.SpecialFolder.Windows.ToString(),
        Environment.SpecialFolder.System.ToString(),
        Environment.SpecialFolder.SystemX86.ToString(),
    };

    private static string? CheckSystemFolder(string path)
    {
        foreach (var name in SystemFolderNames)
        {
            // Names that fail to parse are skipped.
            if (!Enum.TryParse<Environment.SpecialFolder>(name, out var folder)) continue;
            var dir = Environment.GetFolderPath(folder);
            // Folders that do not resolve on this machine yield an empty path and are skipped, so
            // an empty prefix never matches everything.
            if (string.IsNullOrEmpty(dir)) continue;
            // This is a plain prefix test with no separator check, so "C:\Program FilesX" also
            // matches "C:\Program Files".
            if (path.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                return $"{dir} requires admin rights to write. " +
                       "the game saving its settings or our updater will fail silently. " +
                       "Pick a location outside Program Files / Windows.";
        }
        return null;
    }

    private static string? CheckCloudSyncFolder(string path)
    {
        // Known cloud-sync folder env vars. The OneDrive one is set by the OneDrive client.
        foreach (var env in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
        {
            // An unset variable is skipped; an empty prefix would otherwise match every path.
            var dir = Environment.GetEnvironmentVariable(env);
            if (string.IsNullOrEmpty(dir)) continue;
            // This is a prefix match without a separator check, same as the system-folder test.
            if (path.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                return $"This path is inside {env}. Large files (game data runs to several GB) " +
                       "will constantly sync and may lock during writes. Install outside the cloud-sync folder.";
        }

        // Heuristic checks: Dropbox, iCloud have well-known folder patterns.
        try
        {
            // The walk checks the path and every ancestor for a marker. Folders that do not exist
            // report no marker and the walk continues upward.
            for (var probe = new DirectoryInfo(path); probe is not null; probe = probe.Parent)
            {
                if (File.Exists(Path.Combine(probe.FullName, ".dropbox")))
                    return "This path is inside a Dropbox folder. syncing game data will cause lockups and version conflicts.";
                if (Directory.Exists(Path.Combine(probe.FullName, "iCloud Drive")))
                    return "This path is inside an iCloud Drive folder. syncing game data will cause lockups.";
            }
        }
        catch { }
        return null;
    }
}
