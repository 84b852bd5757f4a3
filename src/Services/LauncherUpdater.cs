using System.Linq;
using System.Text.RegularExpressions;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace BrabeVio.Services;

/// <summary>
/// Wraps a Velopack UpdateManager whose feed is checked before any release from it is accepted, so
/// a feed naming another package, a path or no digest stops the update.
/// </summary>
public sealed class LauncherUpdater : ILauncherUpdater
{
    public const string PackId = "GartaRix";

    /// <summary>
    /// 0.05 minutes is three seconds, enough for the small feed JSON while still failing quickly on
    /// a stalled connection.
    /// </summary>
    private const double FeedTimeoutMinutes = 0.05;
    private const double PackageTimeoutMinutes = 30;

    private readonly Uri _feed;
    private readonly UpdateManager _manager;

    public LauncherUpdater(string feedUrl, IFileDownloader? downloader = null,
        IVelopackLocator? locator = null)
    {
        _feed = new Uri(feedUrl);
        // Packages are downloaded through a source with a long timeout. The feed's
        // JSON is small and is fetched through a source whose timeout is short, so a
        // stalled connection cannot hold the check for long.
        var source = new CheckedFeedSource(
            new SimpleWebSource(_feed, downloader, FeedTimeoutMinutes),
            new SimpleWebSource(_feed, downloader, PackageTimeoutMinutes),
            _feed);
        _manager = new UpdateManager(source, locator: locator);
    }

    /// <summary>
    /// Null means the launcher may update itself; otherwise the text says why it may not. The https
    /// rule is tested first, so a copy that is both uninstalled and on plain http reports the feed.
    /// </summary>
    public string? Refusal
    {
        get
        {
            if (_feed.Scheme != Uri.UriSchemeHttps) return "The update feed is not https, so the update could be tampered with in transit.";
            return _manager.IsInstalled
                ? null
                : "This copy was not installed by Setup.exe, so it cannot update itself.";
        }
    }

    public async Task<LauncherUpdate?> CheckAsync()
    {
        // A null result means no newer release; it is passed through as null rather than as an
        // empty update.
        var info = await _manager.CheckForUpdatesAsync();
        return info is null ? null : new LauncherUpdate(info.TargetFullRelease.Version.ToString(), info);
    }

    public Task DownloadAsync(LauncherUpdate update, Action<int> progress,
        CancellationToken ct = default)
        => _manager.DownloadUpdatesAsync(update.Info, progress, ct);

    public void ApplyAndRestart(LauncherUpdate update)
        => _manager.ApplyUpdatesAndRestart(update.Info.TargetFullRelease);

    /// <summary>
    /// Throws LauncherFeedException on the first asset that breaks a rule. Every asset, of any
    /// type, must carry this package id; only full and delta packages must also have a plain file
    /// name and a SHA-256 digest.
    /// </summary>
    internal static void CheckFeed(VelopackAssetFeed feed, Uri feedFile)
    {
        var theFeed = $"The launcher feed at {feedFile}";
        // A feed without an asset list is treated as empty, so it fails below for listing no full
        // release rather than with a null reference.
        var assets = feed.Assets ?? Array.Empty<VelopackAsset>();

        foreach (var asset in assets)
        {
            if (!string.Equals(asset.PackageId, PackId, StringComparison.Ordinal))
                throw new LauncherFeedException(
                    $"{theFeed} names the package {asset.PackageId}, not {PackId}.");

            // Other asset types are not downloaded as packages, so their names and digests are not
            // checked.
            if (asset.Type is not (VelopackAssetType.Full or VelopackAssetType.Delta)) continue;

            if (asset.FileName is null || !PlainFileName.IsMatch(asset.FileName))
                throw new LauncherFeedException(
                    $"{theFeed} names {asset.FileName}, which is not a file beside the feed.");

            if (asset.SHA256 is null || !Sha256Hex.IsMatch(asset.SHA256))
                throw new LauncherFeedException($"{theFeed} declares no SHA-256 for " +
                                                $"{asset.FileName}, so the download could not be checked against it.");
        }

        // A feed of deltas alone cannot install from scratch, so at least one full release must be
        // listed.
        if (!assets.Any(a => a.Type == VelopackAssetType.Full))
            throw new LauncherFeedException($"{theFeed} lists no full release of {PackId}.");
    }

    // A file the release names must be a plain name. A path separator or a drive would
    // send the download outside the directory the release lives in.
    private static readonly Regex PlainFileName = new(
        @"^[A-Za-z0-9][A-Za-z0-9._+-]*$", RegexOptions.CultureInvariant);

    // The feed must name a SHA-256 digest for every package; a feed that lacks one
    // is refused.
    private static readonly Regex Sha256Hex = new(
        @"^[0-9A-Fa-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Velopack's <see cref="SimpleWebSource"/> reads the feed into an
    /// <see cref="VelopackAssetFeed"/>. Decode failures stay typed here so the launcher
    /// does not expose System.Text.Json as its update-feed error contract.
    /// </summary>
    private sealed class CheckedFeedSource : IUpdateSource
    {
        private readonly IUpdateSource _feedSource;
        private readonly IUpdateSource _packageSource;
        private readonly Uri _feed;

        public CheckedFeedSource(IUpdateSource feedSource, IUpdateSource packageSource, Uri feed)
        {
            _feedSource = feedSource;
            _packageSource = packageSource;
            _feed = feed;
        }

        public async Task<VelopackAssetFeed?> GetReleaseFeed(
            Velopack.Logging.IVelopackLogger logger, string appId, string channel,
            Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
        {
            // Used only in messages, so an error names the same file Velopack reads for this
            // channel.
            var feedFile = new Uri(_feed, $"releases.{channel}.json");
            try
            {
                var feed = await _feedSource.GetReleaseFeed(logger, appId, channel,
                    stagingId, latestLocalRelease);
                // Runs before the feed is returned to Velopack, so a rejected feed never reaches
                // the download step.
                CheckFeed(feed!, feedFile);
                return feed;
            }
            catch (System.Text.Json.JsonException e)
            {
                // Keeps the JSON exception as the inner exception, so the parser detail is still
                // available to a caller that logs it.
                throw new LauncherFeedException(
                    $"The launcher feed at {feedFile} is not a release feed: {e.Message}", e);
            }
        }

        /// <summary>
        /// Packages use the long-timeout source; only the feed read goes through the short one.
        /// </summary>
        public Task DownloadReleaseEntry(Velopack.Logging.IVelopackLogger logger,
            VelopackAsset releaseEntry, string localFile, Action<int>? progress,
            CancellationToken cancelToken)
            => _packageSource.DownloadReleaseEntry(logger, releaseEntry, localFile, progress,
                cancelToken);
    }
}
