using System;
using System.Collections.Generic;
using BrabeVio.Models;
using BrabeVio.Services;

namespace BrabeVio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private static readonly TimeSpan OnDemandCheckCooldown = TimeSpan.FromHours(12);
    /// <summary>
    /// Internal, unlike the on-demand cooldown, so other code in the assembly can read it.
    /// </summary>
    internal static readonly TimeSpan ManualCheckCooldown = TimeSpan.FromMinutes(10);

    // One line for what a manifest file did not survive. A hash that did not match
    // and an answer that is not there are different sentences.
    internal static string DescribeManifestFileFailure(ManifestFile file, Exception why, string manifestVersion)
    {
        // A type test, so subclasses of the mismatch exception take the hash wording too.
        if (why is DownloadHashMismatchException)
        {
            // The caller passes the bare version, since "v" is prefixed here. "1.4" reads "v1.4",
            // while "v1.4" would read "vv1.4".
            return $"{file.Path} did not match the v{manifestVersion} manifest";
        }

        // Only an answer of 404 reads as one; any other failure gives its own message.
        if (why is HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound })
            return $"{file.Path} answered 404 under the v{manifestVersion} manifest";
        return $"{file.Path} could not be downloaded under the v{manifestVersion} manifest: {why.Message}";
    }

    /// <summary>
    /// What the interrupted partial carries past a publish: the state itself, the
    /// version it was published over, and notes about its files.
    /// </summary>
    internal sealed record DownloadCarryOver(
        DownloadState State,
        string PublishedOver,
        IReadOnlyList<string> Notes);

    /// <summary>
    /// What a ClientStatus check settles on: the status text, whether it is an
    /// error, and an offline warning.
    /// </summary>
    internal readonly partial record struct ClientStatusResult(
        string Text,
        bool IsError,
        string OfflineWarning);
}
