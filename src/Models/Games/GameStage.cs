namespace BrabeVio.Models.Games;

/// <summary>Where the launcher says a game stands.
/// Stable = the default; Beta = playable, with rough edges;
/// InDevelopment = known to the catalog, not yet playable.</summary>
public enum GameStage
{
    /// <summary>
    /// The first member, so the default(GameStage) value and the GameInfo default both mean stable,
    /// with empty chip and note text.
    /// </summary>
    Stable,
    Beta,
    InDevelopment,
}
