namespace BrabeVio.Services.Import;

using System.Windows;
using BrabeVio.Models;
using BrabeVio.Models.Games;

/// <summary>The folders a game's data lives in, their size, and their removal.</summary>
public interface IGameDataService
{
    /// <summary>The folders a game's compiled data lives in.</summary>
    IReadOnlyList<string> FoldersFor(AppSettings settings, GameId game);

    /// <summary>The decompiler's output folders across all games.</summary>
    IReadOnlyList<string> DecompilerOutputFolders(AppSettings settings);

    /// <summary>A runtime project's entries the client needs.</summary>
    IReadOnlyList<string> RuntimeEntries(string installRoot, string projectDirectory);

    /// <summary>Total bytes the folders hold right now.</summary>
    long SizeOf(IEnumerable<string> folders);

    /// <summary>
    /// Takes paths, not only folders, so the entries from RuntimeEntries can be passed as well.
    /// Async, unlike SizeOf.
    /// </summary>
    Task RemoveAsync(IEnumerable<string> paths, CancellationToken ct = default);
}
