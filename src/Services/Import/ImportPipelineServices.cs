namespace BrabeVio.Services.Import;

using System.Buffers.Binary;
using BrabeVio.Models.Games;
using BrabeVio.Models.Import;

/// <summary>The extractor's exit codes.</summary>
public enum ExtractorExitCode
{
    /// <summary>
    /// The explicit values let an int exit code cast straight to a member; a code not listed casts
    /// to an unnamed value without error.
    /// </summary>
    Success = 0,
    InvalidCliInput = 3990,
    InvalidCliInputMissingFolder = 3991,
    ValidationCantLocateElf = 4000,
    ValidationSerialMissingFromDb = 4001,
    ValidationElfMissingFromDb = 4002,
    ValidationTreeNotRequestedGame = 4003,
    ValidationBadIsoContents = 4010,
    ValidationIncorrectExtractionCount = 4011,
    ValidationFileContentsUnexpected = 4012,
    ValidationBadExtraction = 4020,
    DecompilationGenericError = 4030,
    ExtractionInvalidIsoPath = 4040,
    ExtractionIsoUnexpectedSize = 4041,
    CompilationBadProjectPath = 4050,
    CompilationGenericError = 4051,
}

/// <summary>
/// The record of which build a project folder's compiled data came from.
/// </summary>
public interface IBuildStampStore
{
    BuildStamp Read(string projectDirectory, GameInfo game);
    void Write(string projectDirectory, GameInfo game, BuildStamp stamp);
}

/// <summary>Extracts and rebuilds a game's data from a disc image.</summary>
public interface IDiscImportService
{
    bool IsExtractorAvailable(string runtimeDirectory);
    bool HasExtractedDisc(string isoDataDirectory);
    Task<DiscImportResult> ImportAsync(DiscImportRequest request, IProgress<DiscImportProgress> progress, CancellationToken ct);
    Task<DiscImportResult> RebuildAsync(DiscImportRequest request, IProgress<DiscImportProgress> progress, CancellationToken ct);
}

/// <summary>Checks a picked disc image before any extraction work.</summary>
public interface IDiscPreflight
{
    /// <summary>
    /// Synchronous, unlike the import itself.
    /// </summary>
    DiscPreflightResult Check(string discImagePath, GameInfo game);
}

/// <summary>Runs an external tool, line by line.</summary>
public interface IProcessRunner
{
    /// <summary>
    /// Output arrives through onLine, one call per line.
    /// </summary>
    Task<int> RunAsync(string executable, IReadOnlyList<string> arguments, string workingDirectory, Action<string> onLine, CancellationToken ct);
}
