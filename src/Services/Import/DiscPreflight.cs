using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BrabeVio.Models.Games;

namespace BrabeVio.Services.Import;

/// <summary>Which binding a disc carries, or why none can be read.</summary>
/// <param name="Outcome">What was found.</param>
/// <param name="Serial">The product id, when the disc names one.</param>
/// <param name="SerialGame">The game that serial is for, when the launcher lists it.</param>
/// <param name="Message">What the user is shown.</param>
public sealed record DiscPreflightResult(
    DiscPreflightOutcome Outcome,
    string? Serial,
    GameInfo? SerialGame,
    string Message)
{
    /// <summary>Whether the import may proceed.</summary>
    public bool MayProceed => Outcome is DiscPreflightOutcome.Ok or DiscPreflightOutcome.UnknownSerial;

    /// <summary>
    /// The game given is the one the serial maps to, which Check only passes here after it matched
    /// the requested game.
    /// </summary>
    public static DiscPreflightResult Ok(string serial, GameInfo game) =>
        new(DiscPreflightOutcome.Ok, serial, game, $"Disc serial {serial} is {game.ShortTitle}.");
}

/// <summary>
/// Reads a disc image's identity before anything about it is handed to the extraction
/// toolchain.
/// </summary>
/// <remarks>
/// <para>
/// It rejects a file that is not a game disc at all, and - because it matches the disc's serial
/// against <see cref="GameCatalog"/> - refuses a disc for the wrong game, telling the user
/// which game it is for. A serial the launcher does not list is left to the extractor.
/// </para>
/// <para>
/// It reads the disc itself and never spawns the extractor to ask.
/// </para>
/// </remarks>
public sealed class DiscPreflight : IDiscPreflight
{
    /// <summary>
    /// Root file that names the boot executable; the serial is read out of its BOOT2 line.
    /// </summary>
    private const string SystemFile = "SYSTEM.CNF";

    /// <summary>
    /// The disc serials the launcher knows, and the game each is for. A serial that is not here
    /// is reported as unknown, never as the wrong game.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, GameId> KnownSerials =
        new Dictionary<string, GameId>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["SCUS-97124"] = GameId.Valrelio1,
            ["SCES-50361"] = GameId.Valrelio1,
            ["SCPS-15021"] = GameId.Valrelio1,
            ["SCPS-56003"] = GameId.Valrelio1,
            ["SCUS-97265"] = GameId.Valrelio2,
            ["SCES-51608"] = GameId.Valrelio2,
            ["SCPS-15057"] = GameId.Valrelio2,
            ["SCKA-20010"] = GameId.Valrelio2,
            ["SCUS-97330"] = GameId.Valrelio3,
            ["SCUS-97516"] = GameId.Valrelio3,
            ["SCKA-20040"] = GameId.Valrelio3,
            ["SCES-52460"] = GameId.Valrelio3,
            ["SCUS-97429"] = GameId.ValrelioX,
            ["SCES-53286"] = GameId.ValrelioX,
        };

    /// <summary>The boot line. The serial is the game's: <c>BOOT2 = cdrom0:\SCUS_971.24;1</c>.</summary>
    private static readonly Regex Boot = new(
        @"BOOT2\s*=\s*cdrom0:\\+([A-Z]{4})_(\d{3})\.(\d{2})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The stream is disposed once the check returns; the image is only read, never written.
    /// </summary>
    public DiscPreflightResult Check(string discImagePath, GameInfo game)
    {
        using FileStream image = File.OpenRead(discImagePath);
        return Check(image, game);
    }

    /// <summary>Checks a disc as a stream.</summary>
    public static DiscPreflightResult Check(Stream image, GameInfo game)
    {
        (Iso9660.ReadOutcome outcome, string? systemFile) = Iso9660.ReadRootFile(image, SystemFile);

        // Any outcome not named here is Ok, which guarantees systemFile below is not null.
        switch (outcome)
        {
            case Iso9660.ReadOutcome.NotADisc:
                return new DiscPreflightResult(DiscPreflightOutcome.NotADisc, null, null,
                    "This file is not a disc image: there is no ISO 9660 volume descriptor where one belongs.");
            case Iso9660.ReadOutcome.Truncated:
                return new DiscPreflightResult(DiscPreflightOutcome.Truncated, null, null,
                    "The disc image is shorter than its own volume descriptor says; the dump is incomplete.");
            case Iso9660.ReadOutcome.FileNotFound:
                return new DiscPreflightResult(DiscPreflightOutcome.NoSystemFile, null, null,
                    "The disc has no SYSTEM.CNF at its root, so it is not a PlayStation 2 disc.");
        }

        // A SYSTEM.CNF without a matching BOOT2 line counts as no system file: the disc cannot be
        // identified.
        string? serial = ParseSerial(systemFile!);
        if (serial is null)
        {
            return new DiscPreflightResult(DiscPreflightOutcome.NoSystemFile, null, null,
                "The disc's SYSTEM.CNF names no PlayStation 2 executable.");
        }

        // Lookup ignores case, though ParseSerial already upper-cases the prefix.
        if (!KnownSerials.TryGetValue(serial, out GameId found))
        {
            // A release the launcher does not list is left to the extractor's database.
            return new DiscPreflightResult(DiscPreflightOutcome.UnknownSerial, serial, null,
                $"Disc serial {serial} is not one the launcher lists; the extractor's database decides.");
        }

        // Only serials in KnownSerials reach here, so GameCatalog is asked only for a game the
        // table names.
        GameInfo serialGame = GameCatalog.Get(found);
        // Refused rather than left to the extractor, so the user learns which game the disc
        // actually is.
        if (found != game.Id)
        {
            return new DiscPreflightResult(DiscPreflightOutcome.WrongGame, serial, serialGame,
                $"This disc is {serialGame.ShortTitle} (serial {serial}), not {game.ShortTitle}.");
        }

        return DiscPreflightResult.Ok(serial, serialGame);
    }

    /// <summary>
    /// The product id out of a SYSTEM.CNF, in the disc's own dashed form (<c>SCUS-97124</c>), or
    /// <see langword="null"/> when there is none.
    /// </summary>
    public static string? ParseSerial(string systemFile)
    {
        // The underscore and dot of the boot file name become the dashed serial: SCUS_971.24 gives
        // SCUS-97124.
        Match match = Boot.Match(systemFile);
        return match.Success
            ? $"{match.Groups[1].Value.ToUpperInvariant()}-{match.Groups[2].Value}{match.Groups[3].Value}"
            : null;
    }
}
