using System.Collections.Generic;
using System.Linq;
using BrabeVio.Models.Games;

namespace BrabeVio.Models.Modes;

/// <summary>
/// A variant that changes what the game presents while the install stays ordinary.
/// </summary>
/// <param name="Id">Stable identifier.</param>
/// <param name="Game">Which game it applies to.</param>
/// <param name="Title">Name shown to the player.</param>
/// <param name="Blurb">What it does and what it costs, in the player's terms.</param>
/// <param name="ToolPack">Component holding what applying it needs.</param>
public sealed record GameMode(
    string Id,
    GameId Game,
    string Title,
    string Blurb,
    string ToolPack);

/// <summary>The modes the launcher offers, in the order it offers them.</summary>
public static class ModeCatalog
{
    /// <summary>
    /// This Id is stored and compared, so changing the string orphans anything recorded under it.
    /// </summary>
    public const string UpscaledCutscenes = "upscaled-cutscenes";

    /// <summary>
    /// List order is the order the modes are shown.
    /// </summary>
    public static readonly IReadOnlyList<GameMode> All =
    [
        new(
            UpscaledCutscenes,
            GameId.ValrelioX,
            "AI-upscaled cutscenes",
            "Valrelio X tells its story in 43 pre-rendered clips at the PlayStation 2's resolution. " +
            "Prepare fetches the tools; Upscale runs each clip through a small upscaling model " +
            "on your own GPU, four times the size, and the game plays the result. Around twenty " +
            "minutes for all of them on a fast GPU and hours on an integrated one; it can be " +
            "cancelled and picks up where it left off.",
            "cutscene-upscaler"),
    ];

    /// <summary>
    /// Returns a new list each call; a game with no modes gets an empty list, never null.
    /// </summary>
    public static IReadOnlyList<GameMode> For(GameId game) => All.Where(m => m.Game == game).ToList();
}
