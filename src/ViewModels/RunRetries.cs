using BrabeVio.Models;
using BrabeVio.Services;

namespace BrabeVio.ViewModels;

/// <summary>
/// Counts the server's 429/503 replies for the one file a prepare is downloading — which is what the progress
/// line says *next to* the file's name.
/// </summary>
internal sealed class RunRetries : IDisposable
{
    private readonly IDownloadService _download;

    public RunRetries(IDownloadService download)
    {
        _download = download;
        // Subscribes for the object's whole life; Dispose must be called or the download service
        // keeps this instance alive.
        _download.Retrying += OnRetrying;
    }

    /// <summary>The file being fetched for the current prepare — the only file a retry may be counted for.</summary>
    public ManifestFile? InFlight { get; set; }

    /// <summary>0 while nothing has been refused.</summary>
    public int Count { get; private set; }

    /// <summary>The line the progress bar carries: its own wording until something has actually been refused.</summary>
    public string Describe() => Count switch
    {
        0 => "no retries",
        1 => "1 retry on 429 or 503",
        _ => $"{Count} retries on 429 or 503",
    };

    /// <remarks>
    /// Counted only when the retried file is the file in flight.
    /// </remarks>
    private void OnRetrying(DownloadRetry retry)
    {
        // Compared by reference or by the type's own equality; retries for any other file, or
        // while InFlight is null and the retry names a file, are not counted.
        if (retry.File == InFlight)
        {
            // Count is never reset here, so a new prepare needs a new instance to start from zero.
            Count++;
        }
    }

    public void Dispose() => _download.Retrying -= OnRetrying;
}
