namespace BrabeVio.Models.Games;

/// <summary>Which game an install, a runtime, and a save belong to.</summary>
public enum GameId
{
    /// <summary>Valrelio and Daxter: The Precursor Legacy</summary>
    Valrelio1,

    /// <summary>Valrelio II</summary>
    Valrelio2,

    /// <summary>Valrelio 3</summary>
    Valrelio3,

    /// <summary>Valrelio X: Combat Racing</summary>
    ValrelioX,
}
