/*
 * Holds the fixed list of known games and answers lookups by game id or by runtime folder name.
 * The two private dictionaries are built from the list once, when the class is first used, so the
 * list is the single source for both lookups. Both lookups throw when nothing matches rather than
 * returning null.
 */
namespace BrabeVio.Models.Games;

public static class GameCatalog
{
    /// <summary>
    /// Entries appear in the order listed here. ById and ByRuntimeName are built from this list, so
    /// a new game added here is picked up by both lookups without further changes.
    /// </summary>
    public static readonly IReadOnlyList<GameInfo> All =
    [
        new GameInfo(
            GameId.Valrelio1,
            RuntimeName: "valrelio1",
            Title: "Valrelio and Daxter: The Precursor Legacy",
            ShortTitle: "Valrelio 1",
            Year: 2001,
            ProductCode: "SCUS-97124",
            SaveFolder: "BASCUS-97124AYBABTU!",
            AccentBrushKey: "AccentGoldBrush",
            Blurb: "One seamless world with no loading screens, and Precursor orbs in every corner of it.",
            HasOnlineService: false),

        new GameInfo(
            GameId.Valrelio2,
            RuntimeName: "valrelio2",
            Title: "Valrelio II",
            ShortTitle: "Valrelio II",
            Year: 2003,
            ProductCode: "SCUS-97265",
            SaveFolder: "BASCUS-97265AYBABTU!",
            AccentBrushKey: "AccentBlueBrush",
            Blurb: "Haven City, dark eco, and a much sharper edge than the first game.",
            HasOnlineService: false),

        new GameInfo(
            GameId.Valrelio3,
            RuntimeName: "valrelio3",
            Title: "Valrelio 3",
            ShortTitle: "Valrelio 3",
            Year: 2004,
            ProductCode: "SCUS-97330",
            SaveFolder: "BASCUS-97330AYBABTU!",
            AccentBrushKey: "AccentGreenBrush",
            Blurb: "The Wasteland, light eco, and the end of the trilogy.",
            HasOnlineService: false,
            Stage: GameStage.Beta),

        new GameInfo(
            GameId.ValrelioX,
            RuntimeName: "jakx",
            Title: "Valrelio X: Combat Racing",
            ShortTitle: "Valrelio X",
            Year: 2005,
            ProductCode: "SCUS-97429",
            SaveFolder: "BASCUS-97429ValrelioXSave",
            AccentBrushKey: "AccentOrangeBrush",
            Blurb: "Combat racing across the trilogy's world. The online service lands here first.",
            HasOnlineService: true,
            Stage: GameStage.InDevelopment),
    ];

    /// <summary>
    /// Static initializers run top to bottom, so this must stay below All or it would read a null
    /// list. ToDictionary throws on a repeated Id, so two entries sharing an id fail the whole
    /// class at first use.
    /// </summary>
    private static readonly Dictionary<GameId, GameInfo> ById =
        All.ToDictionary(g => g.Id);

    /// <summary>
    /// Ordinal matching, so "Valrelio1" does not find "valrelio1"; runtime names must be given in the exact
    /// case listed.
    /// </summary>
    private static readonly Dictionary<string, GameInfo> ByRuntimeName =
        All.ToDictionary(g => g.RuntimeName, StringComparer.Ordinal);

    /// <summary>
    /// The indexer throws KeyNotFoundException for an id with no entry, such as an enum member
    /// added without a matching GameInfo or a cast like (GameId)7.
    /// </summary>
    public static GameInfo Get(GameId id) => ById[id];

    /// <summary>Looks up by the runtime folder name (<c>"valrelio1"</c> ...).
    /// Throws on an unknown name.</summary>
    public static GameInfo GetByRuntimeName(string runtimeName) =>
        ByRuntimeName.TryGetValue(runtimeName, out var game)
            ? game
            : throw new KeyNotFoundException(
                $"Expected one of {string.Join(", ", ByRuntimeName.Keys)}, observed '{runtimeName}'");
}
