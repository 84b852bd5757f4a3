using System.IO;
using BrabeVio.Models;
using BrabeVio.Models.Games;

namespace BrabeVio.Services.Import;

/// <summary>
/// Owns the data-folder convention, and enumerates and deletes a game's import and build output:
/// what the "Remove game data" pill shows and removes.
/// </summary>
public sealed class GameDataService : IGameDataService
{
    /// <summary>Where one game's data is looked for under a project: the extracted disc, what the
    /// decompiler wrote, and the build output.</summary>
    public static IReadOnlyList<string> CandidateFolders(string projectDirectory, string runtimeName) =>
    [
        Path.Combine(projectDirectory, "iso_data", runtimeName),
        Path.Combine(projectDirectory, "decompiler_out", runtimeName),
        Path.Combine(projectDirectory, "out", runtimeName),
    ];

    /// <summary>
    /// An unset project directory means no data folders, rather than paths relative to the working
    /// directory.
    /// </summary>
    public IReadOnlyList<string> FoldersFor(AppSettings settings, GameId game)
    {
        string? project = settings.ProjectDirectory;
        if (string.IsNullOrWhiteSpace(project)) return [];

        string runtimeName = GameCatalog.Get(game).RuntimeName;
        // Only folders that exist are returned, so the list can be sized and removed as it stands.
        return CandidateFolders(project, runtimeName)
            .Where(Directory.Exists)
            .ToList();
    }

    /// <summary>Every game's decompiler output folder that exists under the project.</summary>
    public IReadOnlyList<string> DecompilerOutputFolders(AppSettings settings)
    {
        string? project = settings.ProjectDirectory;
        if (string.IsNullOrWhiteSpace(project)) return [];

        return GameCatalog.All
            .Select(game => Path.Combine(project, "decompiler_out", game.RuntimeName))
            .Where(Directory.Exists)
            .ToList();
    }

    /// <summary>
    /// Everything in a runtime install that is not a game's data folder.
    /// </summary>
    /// <remarks>
    /// The game-data folder names are one closed catalog, <see cref="GameDataFolderNames"/>.
    /// </remarks>
    public IReadOnlyList<string> RuntimeEntries(string installRoot, string projectDirectory)
    {
        var entries = new List<string>();
        // A missing install yields an empty list rather than an exception from the enumeration.
        if (!Directory.Exists(installRoot)) return entries;

        string project = Normalize(projectDirectory);

        // Inside the project folder its game-data folders are skipped; the project folder, where
        // it sits inside the install, is walked rather than listed whole.
        void Collect(string directory)
        {
            // True only when the directory being walked is the project folder itself.
            bool atProjectFolder = Normalize(directory) == project;

            foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
            {
                bool isGameDataFolder =
                    GameDataFolderNames.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase);

                // Inside the project folder the game-data folders are left out; they are listed
                // and removed per game through FoldersFor.
                if (atProjectFolder && isGameDataFolder) continue; // FoldersFor reports and removes these

                // The project folder, where it sits inside the install, is walked into instead of
                // listed as one entry, so its game data is not swept in with it.
                if (!atProjectFolder && Normalize(entry) == project && Directory.Exists(entry))
                {
                    Collect(entry);
                    continue;
                }

                entries.Add(entry);
            }
        }

        Collect(installRoot);
        return entries;
    }

    /// <summary>The closed catalog of game-data folder names (see <see cref="RuntimeEntries"/>).</summary>
    public static readonly IReadOnlyList<string> GameDataFolderNames = ["iso_data", "decompiler_out", "out"];

    /// <summary>A canonical spelling of a path, so two paths compare equal however they were
    /// typed (case, slash direction, trailing slash).</summary>
    private static string Normalize(string path) =>
        Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();

    public long SizeOf(IEnumerable<string> folders)
    {
        long total = 0;
        foreach (string folder in folders)
        {
            // Folders gone since they were listed add nothing rather than throwing.
            if (!Directory.Exists(folder)) continue;

            // EnumerationOptions skips a subfolder it cannot read or that went away mid-walk,
            // where the SearchOption overload throws out of the loop; hidden files still count.
            var walk = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 };
            foreach (string file in Directory.EnumerateFiles(folder, "*", walk))
            {
                // One unreadable file is skipped so the total still comes back; the total may then
                // be low.
                try { total += new FileInfo(file).Length; }
                catch (IOException) { } // a file can vanish or lock between the walk and the stat
                catch (UnauthorizedAccessException) { }
            }
        }

        return total;
    }

    /// <summary>
    /// Runs on the thread pool so a large recursive delete does not block the UI thread.
    /// </summary>
    public Task RemoveAsync(IEnumerable<string> paths, CancellationToken ct = default)
        => Task.Run(() =>
        {
            foreach (string path in paths)
            {
                // Checked between paths only; a path already being deleted is finished before
                // cancellation is seen.
                ct.ThrowIfCancellationRequested();

                // A path that no longer exists is skipped, so removing the same list twice does
                // not throw.
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
                else if (File.Exists(path))
                    File.Delete(path);
            }
        }, ct);
}
