namespace BrabeVio.Models.Games;

/// <summary>What the library shows for one game: readiness, not maturity.</summary>
public enum GameLibraryStatus
{
    ReadyToPlay,      // the runtime is installed, the client is ready to start
    RuntimeMissing,   // no runtime build to launch yet
    DataMissing,      // the runtime is here, the extracted game data is not
    RebuildNeeded     // a rebuild is pending
}

/// <summary>Which preset a game runs with.</summary>
public enum GamePreset
{
    RetailFaithful,
    Remastered
}

/// <summary>Where the runtime came from.</summary>
public enum RuntimeSource
{
    Server,
    LocalBuild
}

/// <summary>How much compiling a change needs before the client runs it.</summary>
public enum RebuildScope
{
    /// <summary>
    /// None is 0, so a default RebuildScope asks for no rebuild. Full covers Compile's work too.
    /// </summary>
    None,       // nothing to do
    Compile,    // compile only
    Full        // extract and compile
}
