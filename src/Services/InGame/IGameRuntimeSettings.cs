namespace BrabeVio.Services.InGame;

using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.InGame;

/// <summary>
/// In-game settings, held per game.
/// </summary>
public interface IGameRuntimeSettings
{
    /// <summary>This game's runtime root.</summary>
    string RootFor(GameId game);
    bool IsAvailable(GameId game);
    InGameSettings Load(GameId game);
    /// <summary>
    /// Save takes no GameId, unlike Load and IsAvailable, so this call does not name the game.
    /// </summary>
    void Save(InGameSettings settings);
}
