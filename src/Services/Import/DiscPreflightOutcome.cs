namespace BrabeVio.Services.Import;

/// <summary>
/// What the import preflight says about a picked file, before any extraction work.
/// </summary>
public enum DiscPreflightOutcome
{
    /// <summary>
    /// Only Ok goes on to extraction; every other outcome stops before any work.
    /// </summary>
    Ok,             // a disc image this game can be built from: extract it
    UnknownSerial,  // a disc image with a serial this game does not know
    WrongGame,      // a disc image of another game
    NotADisc,       // not a disc image
    Truncated,      // the file is shorter than it should be
    NoSystemFile    // no system boot file on the disc
}
