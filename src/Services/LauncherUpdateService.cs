using Velopack;

namespace BrabeVio.Services;

/// <summary>An available update, in the vocabulary the rest of the launcher speaks.</summary>
public sealed record LauncherUpdate(string Version, UpdateInfo Info);

/// <summary>The update feed could not be read or used.</summary>
public sealed class LauncherFeedException : Exception
{
    /// <summary>
    /// Keeps the underlying error as the inner exception so the cause of a feed failure survives.
    /// </summary>
    public LauncherFeedException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
