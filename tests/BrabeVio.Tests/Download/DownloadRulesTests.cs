/*
 * Checks DownloadService's rules one at a time: which manifest entries are refused and why, which
 * local files are locked against overwriting, how long a retry waits, when an HTTP refusal ends a
 * download, which partial files and backups are swept, and when the verify cache is written. Each
 * test works in its own temporary folder, deleted in Dispose. Tests that need a server use a
 * LoopbackFeed, with waits replaced by a no-op.
 */
using System.Net;
using System.Net.Http.Headers;
using BrabeVio.Models;
using BrabeVio.Services;

namespace BrabeVio.Tests.Download;

public sealed class DownloadRulesTests : IDisposable
{
    /// <summary>
    /// Four copies of the 16 hex digits make a 64-character lowercase string, the length and
    /// alphabet of a SHA-256 hex digest, so rows that should pass carry a well-formed hash.
    /// </summary>
    private const string H16 = "0123456789abcdef";
    private const string Hash = H16 + H16 + H16 + H16;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh, empty root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("brabevio-rules-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Each row breaks one rule, or none and expects null, and the reason is compared exactly.
    /// 107_374_182_401 is 100L &lt;&lt; 30 plus one byte. The non-hex row keeps 64 characters, so
    /// only its last 'g' can trip it.
    /// </summary>
    [Theory]
    [InlineData("gk.exe", 10, Hash, null)]
    [InlineData("", 10, Hash, "empty path")]
    [InlineData("gk.exe", -1, Hash, "negative size (-1)")]
    [InlineData("gk.exe", 107_374_182_401, Hash, "size 107374182401 exceeds per-file cap")]
    [InlineData("gk.exe", 10, "abc", "bad sha256 length")]
    [InlineData("gk.exe", 10, H16 + H16 + H16 + "0123456789abcdeg", "sha256 has non-hex chars")]
    [InlineData("data/../../gk.exe", 10, Hash, "path contains ..")]
    [InlineData("\\gk.exe", 10, Hash, "path is rooted")]
    [InlineData("C:gk.exe", 10, Hash, "path contains drive or stream separator")]
    public void ValidateManifestEntry_names_the_first_rule_broken(string path, long size, string sha, string? reason) =>
        Assert.Equal(reason, DownloadService.ValidateManifestEntry(new ManifestFile(path, size, sha)));

    /// <summary>
    /// The first row has three 100 GiB entries, which must be refused as a manifest exceeding a
    /// cap. The second row's bad size sits last, after two valid entries. Only a substring of the
    /// message is checked.
    /// </summary>
    [Theory]
    [InlineData(100L << 30, 100L << 30, 100L << 30, "exceeds cap")]
    [InlineData(10, 10, -5, "negative size")]
    public async Task GetFilesToUpdateAsync_refuses_a_bad_entry_or_an_oversized_manifest(
        long first, long second, long third, string message)
    {
        // The root stays empty, so the refusal has to come from the entries, not from files on
        // disk.
        var manifest = new ClientManifest("1", "http://localhost/",
            [new("a", first, Hash), new("b", second, Hash), new("c", third, Hash)]);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new DownloadService(new HttpClient()).GetFilesToUpdateAsync(manifest, _root));
        Assert.Contains(message, ex.Message);
    }

    /// <summary>
    /// Only rows with a path under mods or Data\Log, not required, and with a local copy expect a
    /// lock. A required entry, a missing local copy or a data/ path each lift it.
    /// </summary>
    [Theory]
    [InlineData("mods/mine.txt", false, true, true)]
    [InlineData("Data\\Log\\run.log", false, true, true)]
    [InlineData("mods/mine.txt", true, true, false)]
    [InlineData("mods/mine.txt", false, false, false)]
    [InlineData("data/iso.bin", false, true, false)]
    public async Task A_user_owned_file_with_a_local_copy_is_locked_and_never_downloaded_over(
        string path, bool required, bool localExists, bool locked)
    {
        var file = new ManifestFile(path, 1, Hash, Required: required);
        if (localExists)
        {
            // Forward slashes become the platform separator so the copy lands where the manifest
            // path points.
            var local = Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            File.WriteAllText(local, "mine");
        }

        Assert.Equal(locked, DownloadService.IsLocked(file, _root));
        // A locked file must be refused by DownloadFileAsync with InvalidOperationException, not
        // an HTTP error, as well as reported by IsLocked.
        if (locked)
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => new DownloadService(new HttpClient()).DownloadFileAsync("http://localhost/", file, _root));
    }

    /// <summary>
    /// A 5 s delta wins. A date 10 s ahead gives 10 s, and a date 10 s past clamps to zero. With no
    /// header, attempt 3 gives 4 s, as doubling from 1 s would. Attempt 6 would double to 32 s and
    /// is capped at 30 s.
    /// </summary>
    [Theory]
    [InlineData(1, 5, null, 5)]
    [InlineData(1, null, 10, 10)]
    [InlineData(1, null, -10, 0)]
    [InlineData(3, null, null, 4)]
    [InlineData(6, null, null, 30)]
    public void RetryWait_takes_the_delta_then_the_date_then_doubles_capped(
        int attempt, int? deltaSeconds, int? dateSeconds, int expectedSeconds)
    {
        // A fixed now makes the date form exact to the second.
        var now = new DateTimeOffset(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);
        // Builds the delta form, the absolute-date form, or no Retry-After header at all.
        var header = deltaSeconds is { } delta ? new RetryConditionHeaderValue(TimeSpan.FromSeconds(delta))
            : dateSeconds is { } date ? new RetryConditionHeaderValue(now.AddSeconds(date))
            : null;
        Assert.Equal(TimeSpan.FromSeconds(expectedSeconds), DownloadService.RetryWait(attempt, header, now));
    }

    /// <summary>
    /// A 500 is expected to end the download after one request. A 503 is retried until MaxAttempts
    /// requests have been made. In both cases the status reaches the caller on the
    /// HttpRequestException.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, 1)]
    [InlineData(HttpStatusCode.ServiceUnavailable, DownloadService.MaxAttempts)]
    public async Task A_refusal_ends_the_download_at_once_unless_retryable_then_after_the_last_attempt(
        HttpStatusCode status, int requests)
    {
        using var feed = new LoopbackFeed();
        var body = new byte[] { 1, 2, 3 };
        feed.Serve("files/x.bin", body);
        // The file is refused on every attempt, so the served body is never reached.
        feed.Refuse("files/x.bin", Enumerable.Repeat(status, DownloadService.MaxAttempts).ToArray());
        using var http = new HttpClient();
        // Waits are replaced by a completed task so the retries run without sleeping.
        var download = new DownloadService(http) { Wait = (_, _) => Task.CompletedTask };

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => download.DownloadFileAsync(
            feed.Url("files/"), InstallJobTests.Entry("x.bin", body), _root));
        Assert.Equal(status, ex.StatusCode);
        Assert.Equal(requests, feed.Requests.Count);
        // No finished file may be left behind after a refused download.
        Assert.False(File.Exists(Path.Combine(_root, "x.bin")));
    }

    /// <summary>
    /// done.bin.partial goes because done.bin exists and is not pending. pending.bin.partial stays
    /// because its file is still pending. resumable.bin.partial stays because it has no finished
    /// file beside it.
    /// </summary>
    [Fact]
    public void CleanupOrphanPartials_drops_only_partials_of_finished_files_not_pending()
    {
        foreach (var name in new[] { "done.bin", "done.bin.partial", "pending.bin", "pending.bin.partial", "resumable.bin.partial" })
            File.WriteAllText(Path.Combine(_root, name), name);

        new DownloadService(new HttpClient()).CleanupOrphanPartials(_root, new HashSet<string> { "pending.bin" });

        Assert.Equal(["done.bin", "pending.bin", "pending.bin.partial", "resumable.bin.partial"],
            Directory.GetFiles(_root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void CleanupOldBackups_sweeps_backups_past_retention_and_their_empty_folders()
    {
        var backups = Path.Combine(_root, DownloadService.BackupDirName);
        var old = Path.Combine(backups, "old", "a.bin");
        var fresh = Path.Combine(backups, "b.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(old)!);
        File.WriteAllText(old, "a");
        File.WriteAllText(fresh, "b");
        // Backdating past BackupRetention by an hour puts old/a.bin outside retention, while b.bin
        // keeps the current time.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow - DownloadService.BackupRetention - TimeSpan.FromHours(1));

        new DownloadService(new HttpClient()).CleanupOldBackups(_root);

        // The emptied "old" folder must go too, leaving only the fresh backup.
        Assert.Equal([fresh], Directory.GetFileSystemEntries(backups));
    }

    /// <summary>
    /// The cache starts with an other.bin entry. A check that uses the cache rewrites it to hold
    /// only the verified gk.exe. A check with skipCache leaves the stored cache as it was.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task The_verify_cache_is_saved_only_when_the_check_used_it(bool skipCache)
    {
        var body = new byte[] { 7, 7, 7 };
        File.WriteAllBytes(Path.Combine(_root, "gk.exe"), body);
        var cache = new VerifyCacheService(Path.Combine(_root, "appdata"));
        cache.Save(new VerifyCache(DateTime.UtcNow, new() { ["other.bin"] = new(1, Hash, 1) }));

        await new DownloadService(new HttpClient(), cache).GetFilesToUpdateAsync(
            new ClientManifest("1", "http://localhost/", [InstallJobTests.Entry("gk.exe", body)]), _root, skipCache: skipCache);

        Assert.Equal(skipCache ? ["other.bin"] : ["gk.exe"], cache.Load().Files.Keys);
    }
}
