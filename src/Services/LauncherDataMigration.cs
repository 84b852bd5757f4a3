using System.Globalization;
using System.IO;

namespace BrabeVio.Services;

/// <summary>What <see cref="LauncherDataMigration.Run"/> did, and what a start should log.</summary>
public enum LauncherDataMigrationOutcome
{
    /// <summary>The legacy folder wasn't there, so there was nothing to bring.</summary>
    NoLegacyFolder,

    /// <summary>This folder already holds the launcher's settings, which the launcher reads;
    /// the legacy folder wasn't touched.</summary>
    RootHasSettings,

    /// <summary>Everything from the legacy folder is now in this one.</summary>
    Migrated,

    /// <summary>A previous start completed this.</summary>
    AlreadyMigrated,
}

/// <summary>
/// Moves this launcher's settings from the legacy data folder, where earlier versions wrote
/// them, into this folder.
///
/// An upgrade installs into a new folder (a new app id is a new folder) but keeps the user's
/// data; this is what makes the new folder's <c>settings.json</c> the installed one instead of
/// defaults over a stranded copy. It runs before anything reads <see cref="LauncherDataFolder.Root"/>:
/// merging into a folder that already holds data means losing the comparison of the two
/// <c>settings.json</c>s, and which one won would be decided by what happened to launch first.
///
/// Apart from writing the marker, a failed copy or move is not caught here; only the cleanup
/// of staging folders swallows its errors.
/// </summary>
public static class LauncherDataMigration
{
    /// <summary>
    /// What a run leaves behind in this folder: a line saying what it did, and the sign that
    /// a start has already run it.
    /// </summary>
    public const string MarkerFileName = "migrated-from-BrabeVio.log";

    /// <summary>Fixes which stale staging folders a start is allowed to touch.</summary>
    public const string StagingSuffix = ".migrating";

    /// <param name="legacyRoot">The folder earlier versions wrote into.</param>
    /// <param name="root">The folder this launcher reads and writes from now on.</param>
    /// <param name="nowUtc">Stamps the marker; injected.</param>
    public static LauncherDataMigrationOutcome Run(string legacyRoot, string root, DateTime nowUtc)
    {
        // Runs before the marker check, so leftovers are swept even on starts that migrate
        // nothing.
        DiscardStaleStaging(root);

        // One attempt per version, regardless of what it found: a folder the user has emptied on
        // purpose isn't repopulated by the next start, and neither is one already in use.
        string marker = Path.Combine(root, MarkerFileName);
        if (File.Exists(marker))
            return LauncherDataMigrationOutcome.AlreadyMigrated;
        if (!Directory.Exists(legacyRoot))
            return LauncherDataMigrationOutcome.NoLegacyFolder;

        // This folder holds the settings this version reads; overwriting them with the legacy
        // ones would be the loss the merge rule below exists to prevent.
        if (File.Exists(Path.Combine(root, "settings.json")))
        {
            // The marker is written here too, so this check runs just once and later starts return
            // AlreadyMigrated.
            File.WriteAllText(marker, NotCopiedLine(legacyRoot, nowUtc));
            return LauncherDataMigrationOutcome.RootHasSettings;
        }

        // A fresh suffix per run, so a leftover from an interrupted run is never reused; the name
        // starts with root and StagingSuffix, which is the pattern DiscardStaleStaging sweeps.
        string staging = $"{root}{StagingSuffix}-{Guid.NewGuid():N}";
        try
        {
            (int files, long bytes) = CopyTree(legacyRoot, staging);

            if (!Directory.Exists(root))
            {
                // The whole folder moved, marker included, as one rename: a crash before it is
                // the staging folder (swept by name), and no window holds a half-filled folder
                // that the next start would read as one that was never merged.
                File.WriteAllText(Path.Combine(staging, MarkerFileName), CopiedLine(legacyRoot, nowUtc, files, bytes, existing: 0));
                Directory.Move(staging, root);
            }
            else
            {
                // Counted before the move, so the note tells how many files were already here
                // before the merge.
                int existing = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Count();
                (int moved, long movedBytes) = MoveInto(staging, root);

                // Last, because it's what says the merge happened: written earlier, a crash in
                // between would leave a folder claiming files it doesn't have. A crash here
                // leaves the moved files (next to what was already there) and no marker, so
                // the next start finishes and writes it.
                File.WriteAllText(marker, CopiedLine(legacyRoot, nowUtc, moved, movedBytes, existing));
            }

            // After a successful rename the staging path no longer exists, so the cleanup below
            // does nothing.
            return LauncherDataMigrationOutcome.Migrated;
        }
        finally
        {
            // Runs on failure as well, so a half-built copy isn't left beside the data folder.
            DiscardStaging(staging);
        }
    }

    /// <summary>Copies <paramref name="source"/> into a new folder <paramref name="target"/>, leaving <paramref name="source"/> untouched.</summary>
    private static (int Files, long Bytes) CopyTree(string source, string target)
    {
        Directory.CreateDirectory(target);
        // Directories are created first, empty ones included, so every file copy below has a
        // parent folder to land in.
        foreach (string directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));

        int files = 0;
        long bytes = 0;
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string destination = Path.Combine(target, Path.GetRelativePath(source, file));
            // Without overwrite, File.Copy throws if the target exists; target is a fresh folder,
            // so it never already holds one.
            File.Copy(file, destination);
            files++;
            bytes += new FileInfo(destination).Length;
        }
        return (files, bytes);
    }

    /// <summary>
    /// Moves every file of <paramref name="staging"/> that <paramref name="root"/> doesn't
    /// already have: what the user has since chosen here is never what they had elsewhere.
    /// </summary>
    private static (int Files, long Bytes) MoveInto(string staging, string root)
    {
        foreach (string directory in Directory.EnumerateDirectories(staging, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(root, Path.GetRelativePath(staging, directory)));

        // settings.json moves last: until it is there, a start still reads this folder as one
        // that has not been merged.
        List<string> files = Directory
            .EnumerateFiles(staging, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(staging, path))
            .OrderBy(relative => relative == "settings.json" ? 1 : 0)
            .ToList();

        int moved = 0;
        long bytes = 0;
        foreach (string relative in files)
        {
            string destination = Path.Combine(root, relative);
            if (File.Exists(destination))
                continue; // keep what this folder already has
            string source = Path.Combine(staging, relative);
            // The size is read before the move, because the source path is gone after it.
            long size = new FileInfo(source).Length;
            File.Move(source, destination);
            moved++;
            bytes += size;
        }
        return (moved, bytes);
    }

    private static string CopiedLine(string legacyRoot, DateTime nowUtc, int files, long bytes, int existing)
    {
        string keptNote = existing switch
        {
            0 => "",
            1 => "; the 1 file already here was kept",
            _ => $"; the {existing} files already here were kept",
        };
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{nowUtc:O} Copied {Count(files)} ({bytes:N0} bytes) from {legacyRoot} into this folder, which the launcher reads from now on{keptNote}. " +
            $"{legacyRoot} was left in place, unchanged and no longer read, until the next version.{Environment.NewLine}");
    }

    /// <summary>The marker for a folder that already held the settings this version reads.</summary>
    private static string NotCopiedLine(string legacyRoot, DateTime nowUtc) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{nowUtc:O} Copied nothing from {legacyRoot}: this folder already held settings.json, which the launcher reads. " +
            $"{legacyRoot} was left in place, unchanged and no longer read, until the next version.{Environment.NewLine}");

    /// <summary>
    /// The singular is written out on its own, so a count of 1 reads "1 file".
    /// </summary>
    private static string Count(int files) => files == 1 ? "1 file" : $"{files} files";

    /// Sweeps leftovers of a run interrupted before its rename.
    private static void DiscardStaleStaging(string root)
    {
        // A drive root has no parent, so there is nowhere to look for siblings.
        string? parent = Path.GetDirectoryName(root);
        if (parent is null)
            return;

        string[] stale;
        try
        {
            // The wildcard after the suffix matches the unique part each run appends to the
            // staging name.
            stale = Directory.Exists(parent)
                ? Directory.GetDirectories(parent, Path.GetFileName(root) + StagingSuffix + "*")
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return;
        }

        foreach (string folder in stale)
            DiscardStaging(folder);
    }

    /// Never deletes anything that isn't there, and never surfaces a cleanup that can't help anyone.
    private static void DiscardStaging(string staging)
    {
        try
        {
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The copy's log already names a folder the launcher didn't read; a cleanup error
            // adds nothing the user can act on that the folder itself doesn't already say.
        }
    }
}
