/*
 * Turns an extractor exit code into a sentence the user can act on, given the stage it came from
 * and the game being imported. The four-argument Describe first checks one special case:
 * InvalidCliInput together with a tail line mentioning "input game name" means the runtime lacks
 * this game. Every other case falls to the three-argument overload. That overload sends codes
 * defined in ExtractorExitCode to the private switch and answers any other number with a sentence
 * that names the stage. StageName supplies the lower-case stage word used in these sentences and
 * in DiscImportService's "Starting ..." progress message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrabeVio.Models.Games;
using BrabeVio.Models.Import;

namespace BrabeVio.Services.Import;

/// <summary>
/// What the extractor's exit code means, and how to say it in a sentence rather than a number.
/// </summary>
public static class ExtractorExitCodes
{
    /// <summary>A sentence for a code, using the stage's last lines where they say more.</summary>
    public static string Describe(
        int exitCode,
        ExtractorStage stage,
        GameInfo game,
        IReadOnlyList<string> tail) =>
        // An extractor built without this game rejects its name; say so rather than give the code.
        exitCode == (int)ExtractorExitCode.InvalidCliInput && tail.Any(line =>
            line.Contains("input game name", StringComparison.OrdinalIgnoreCase))
            ? $"This runtime's extractor does not know {game.ShortTitle}: it was built without '{game.RuntimeName}'. "
              + $"It needs a runtime built from the fork with that game in it."
            : Describe(exitCode, stage, game);

    /// <summary>
    /// A code with a sentence of its own for the step it came from, or a sentence that at least
    /// names the step - never a bare number the user cannot do anything with.
    /// </summary>
    public static string Describe(int exitCode, ExtractorStage stage, GameInfo game) =>
        System.Enum.IsDefined(typeof(ExtractorExitCode), exitCode)
            ? Describe((ExtractorExitCode)exitCode, stage, game)
            : $"The {StageName(stage)} step exited with code {exitCode}, which the launcher does not recognize. "
              + $"The log tail has its last lines.";

    private static string Describe(ExtractorExitCode code, ExtractorStage stage, GameInfo game) => code switch
    {
        ExtractorExitCode.Success => "Completed.",

        ExtractorExitCode.InvalidCliInput =>
            "The extractor rejected its arguments. This is a launcher defect; the log tail has the line it printed.",
        ExtractorExitCode.InvalidCliInputMissingFolder =>
            "The disc image or folder does not exist any more.",
        ExtractorExitCode.ValidationCantLocateElf =>
            "No game executable was found on this disc. Is it a PlayStation 2 game image?",
        ExtractorExitCode.ValidationSerialMissingFromDb =>
            "This disc is not one the runtime's database knows; the retail discs it knows are listed in its extractor.",
        ExtractorExitCode.ValidationElfMissingFromDb =>
            $"The game executable on this disc does not match any known {game.ShortTitle} release.",
        ExtractorExitCode.ValidationTreeNotRequestedGame =>
            $"This folder was not imported for {game.ShortTitle} by the launcher, so the {StageName(stage)} stage cannot use it. "
            + "Import the disc again.",
        ExtractorExitCode.ValidationBadIsoContents =>
            "The disc's contents do not match what the fork expects for this release; the image may be modified or damaged.",
        ExtractorExitCode.ValidationIncorrectExtractionCount =>
            "The disc extracted to a different number of files than this release has; the image may be incomplete.",
        ExtractorExitCode.ValidationFileContentsUnexpected =>
            "The extracted files do not hash to the known release; the image may be modified or damaged.",
        ExtractorExitCode.ValidationBadExtraction =>
            "The extraction itself failed part way. Check free space on the drive and try again.",
        ExtractorExitCode.DecompilationGenericError =>
            "Decompilation failed. The log tail has the decompiler's last lines.",
        ExtractorExitCode.ExtractionInvalidIsoPath =>
            "The disc image path could not be opened.",
        ExtractorExitCode.ExtractionIsoUnexpectedSize =>
            "The disc image is not the size of a PlayStation 2 disc; it may be truncated or not an ISO.",
        ExtractorExitCode.CompilationBadProjectPath =>
            "The compile step could not find the project folder it was given.",
        ExtractorExitCode.CompilationGenericError =>
            $"The {game.ShortTitle} build failed in the {StageName(stage)} stage. "
            + "The log tail has the compiler's own lines.",

        _ => $"The {StageName(stage)} step exited with code {(int)code}, which the launcher does not recognize. "
             + "The log tail has its last lines.",
    };

    /// <summary>
    /// Any unlisted member falls back to its own name in lower case, so this never throws and
    /// always yields some word for a message.
    /// </summary>
    public static string StageName(ExtractorStage stage) => stage switch
    {
        ExtractorStage.Extract => "extract",
        ExtractorStage.Decompile => "decompile",
        ExtractorStage.Compile => "compile",
        _ => stage.ToString().ToLowerInvariant(),
    };
}
