namespace BrabeVio.Services.Modes;

using System.ComponentModel;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Modes;

/// <summary>Which tool this run is: none, the preparation pass, or the upscale.</summary>
public enum CutsceneRunKind { None, Prepare, Upscale }

/// <summary>
/// The cutscene upscale's one run at a time.
/// </summary>
public interface ICutsceneUpscaleRunner : INotifyPropertyChanged
{
    bool IsRunning { get; }
    CutsceneRunKind Kind { get; }
    GameInfo Game { get; }      // the run's game, whichever page shows it
    string StageText { get; }
    double Percent { get; }

    /// <summary>The preparation pass on its own.</summary>
    Task<bool> PrepareAsync(GameId game);

    /// <summary>
    /// only defaults to null; PrepareAsync is the way to run the preparation pass alone.
    /// </summary>
    Task<bool> StartAsync(GameId game, IReadOnlyCollection<string>? only = null);
    /// <summary>
    /// Takes no game, because the runner holds only one run at a time.
    /// </summary>
    void Cancel();
    event Action<GameId> Completed;
}
