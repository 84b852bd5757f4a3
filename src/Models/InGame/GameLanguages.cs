using System.Collections.Generic;

namespace BrabeVio.Models.InGame;

/// <summary>
/// The nineteen language names the game's text system carries, in the game's own order.
/// </summary>
public static class GameLanguages
{
    /// <summary>
    /// A language's position in this list is its number in the game's settings, so entries must
    /// never be reordered or inserted.
    /// </summary>
    public static readonly IReadOnlyList<string> Names =
    [
        "English", "French", "German", "Spanish", "Italian", "Japanese", "UK English", "Portuguese",
        "Finnish", "Swedish", "Danish", "Norwegian", "Dutch", "Brazilian Portuguese", "Hungarian",
        "Catalan", "Icelandic", "Korean", "Russian",
    ];
}
