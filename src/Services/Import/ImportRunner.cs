namespace BrabeVio.Services.Import;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Import;

/// <summary>Which kind of run the import runner is doing.</summary>
public enum ImportRunKind
{
    /// <summary>
    /// None is 0, the value Kind holds by default.
    /// </summary>
    None,
    Import,
    Rebuild,
}

/// <summary>
/// The one import, serialized app-wide, and the long run's state outside any particular screen.
/// </summary>
public interface IDiscImportRunner : INotifyPropertyChanged
{
    bool IsRunning { get; }
    ImportRunKind Kind { get; }
    GameInfo Game { get; }       // the run's game, whichever page shows it
    string StageText { get; }
    string LastLine { get; }
    double Percent { get; }
    string RebuildPurpose { get; }
    bool IsExtractorAvailable(string runtimeDirectory);
    bool HasExtractedDisc(string isoDataDirectory);
    Task<bool> StartAsync(GameId game);
    Task<bool> RebuildAsync(GameId game, string purpose);

    /// <summary>
    /// Rebuild triggered by the runtime update check.
    /// </summary>
    Task<bool> RebuildForRuntimeAsync(GameId game, RebuildScope scope);

    /// <summary>
    /// Takes no game, because there is only one run app-wide.
    /// </summary>
    void Cancel();
    /// <summary>
    /// Carries the run's GameId, so a page can tell whether the finished run was its own.
    /// </summary>
    event Action<GameId> Completed;
}
