using System.Reflection;

namespace BrabeVio.Models.Games;

/// <summary>Static facts about one game. <see cref="RuntimeName"/> is the
/// game's runtime folder name; <see cref="SaveFolder"/> is the per-game data
/// folder, which is NOT derived (Valrelio X's "BASCUS-97429ValrelioXSave" has no
/// number-driven pattern).</summary>
public sealed record GameInfo(
    GameId Id,
    string RuntimeName,
    string Title,
    string ShortTitle,
    int Year,
    string ProductCode,
    string SaveFolder,
    string AccentBrushKey,
    string Blurb,
    bool HasOnlineService,
    GameStage Stage = GameStage.Stable)
{
    /// <summary>Short badge text for the stage; empty for stable games.</summary>
    public string StageChip => Stage switch
    {
        GameStage.Beta => "BETA",
        GameStage.InDevelopment => "IN DEVELOPMENT",
        _ => "",
    };

    /// <summary>Tooltip version of the same chip; empty for stable games.</summary>
    public string StageNote => Stage switch
    {
        GameStage.Beta => "Beta: playable, with rough edges",
        GameStage.InDevelopment => "In development, not yet playable",
        _ => "",
    };

    /// <summary>Pack URI of the game's title art.</summary>
    public string TitleArt =>
        $"pack://application:,,,/{AssemblyName};component/Assets/Games/{RuntimeName}.png";

    private static readonly string AssemblyName = typeof(GameInfo).Assembly.GetName().Name!;
}
