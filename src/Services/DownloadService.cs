using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using BrabeVio.Models;

namespace BrabeVio.Services;

public sealed class DownloadHashMismatchException : InvalidOperationException
{
    public DownloadHashMismatchException(ManifestFile file, string actualSha256)
        : base($"Download hash mismatch for {file.Path}: expected {file.Sha256}, got {actualSha256}")
    {
        File = file;
        ActualSha256 = actualSha256;
    }

    public ManifestFile File { get; }
    public string ActualSha256 { get; }
}

public class DownloadService : IDownloadService
{
    internal const string BackupDirName = "_pre-update-backup";

    /// <summary>
    /// 100L &lt;&lt; 30 is 107,374,182,400 bytes; the shift on a long avoids int overflow.
    /// </summary>
    internal const long MaxPerFileSize = 100L << 30; // 100 GB
    internal const long MaxTotalSize = 200L << 30;   // 200 GB

    /// <summary>
    /// Returns a reason string for the first rule an entry breaks, or null when the entry is
    /// acceptable.
    /// </summary>
    internal static string? ValidateManifestEntry(ManifestFile file)
    {
        if (string.IsNullOrEmpty(file.Path)) return "empty path";
        if (file.Size < 0) return $"negative size ({file.Size})";
        if (file.Size > MaxPerFileSize) return $"size {file.Size} exceeds per-file cap";
        if (file.Sha256 is null || file.Sha256.Length != 64) return "bad sha256 length";
        foreach (var c in file.Sha256)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                return "sha256 has non-hex chars";
        // Rejecting "..", a leading slash or backslash, and any ':' keeps
        // Path.Combine(installPath, path) inside the install folder and away from drive letters
        // and NTFS alternate streams.
        if (file.Path.Contains("..", StringComparison.Ordinal)) return "path contains ..";
        if (file.Path.StartsWith('/') || file.Path.StartsWith('\\')) return "path is rooted";
        if (file.Path.Contains(':')) return "path contains drive or stream separator";
        return null;
    }

    // Required files are never locked. A non-required file under a user-owned path is
    // locked once a local copy exists, so an update never overwrites it.
    public static bool IsLocked(ManifestFile file, string installPath)
    {
        // Required files are always updated, even under a user-owned path.
        if (file.Required)
            return false;
        if (!IsUserOwnedPath(file.Path))
            return false;
        var local = Path.Combine(installPath, file.Path.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(local);
    }

    internal static bool IsUserOwnedPath(string manifestPath)
    {
        // Manifest paths use forward slashes; normalise the separator defensively so a
        // stray backslash can't dodge the checks.
        var normalized = manifestPath.Replace('\\', '/');

        // Matching ignores case because Windows paths do, so "Mods/x" is user-owned like "mods/x".
        foreach (var exact in UserOwnedExactPaths)
            if (normalized.Equals(exact, StringComparison.OrdinalIgnoreCase))
                return true;

        foreach (var prefix in UserOwnedPrefixes)
            if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;

        return false;
    }

    // Subtrees the user or the game writes into: user mods, data extracted from the user's
    // own ISO, and compiler output and logs.
    private static readonly string[] UserOwnedPrefixes =
    [
        "mods/",
        "data/iso_data/",
        "data/decompiler_out/",
        "data/out/",
        "data/log/",
    ];

    // Individual user-owned paths outside the prefixes above.
    private static readonly string[] UserOwnedExactPaths = [];

    // How long pre-update backups are kept.
    internal static readonly TimeSpan BackupRetention = TimeSpan.FromDays(7);

    // Retry policy for 429/503 responses.
    internal const int MaxAttempts = 6;
    internal static readonly TimeSpan FirstRetryWait = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan MaxRetryWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Only 429 and 503 are retried; every other failure, including other 5xx codes, is final.
    /// </summary>
    internal static bool IsRetryable(HttpStatusCode status) =>
        status is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable;

    // Honours Retry-After (delta or date); otherwise doubles from FirstRetryWait.
    // The result is clamped to [0, MaxRetryWait].
    internal static TimeSpan RetryWait(int attempt, RetryConditionHeaderValue? retryAfter,
        DateTimeOffset now)
    {
        // The delta form wins, then the date form, then backoff. For attempts 1 to 6 backoff gives
        // 1, 2, 4, 8, 16 and 32 seconds, and the last is capped to 30. A date already in the past
        // gives zero.
        var wait = retryAfter?.Delta
            ?? (retryAfter?.Date is { } date
                ? date - now
                : FirstRetryWait * Math.Pow(2, attempt - 1));
        if (wait < TimeSpan.Zero) return TimeSpan.Zero;
        return wait > MaxRetryWait ? MaxRetryWait : wait;
    }

    private readonly HttpClient _http;
    private readonly IVerifyCacheService? _verifyCache;

    public string? BearerToken { get; set; }

    // Raised before each retry wait.
    public event Action<BrabeVio.Models.DownloadRetry>? Retrying;

    // Internal seams for tests.
    internal Func<TimeSpan, CancellationToken, Task> Wait { get; set; } = Task.Delay;
    internal Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;

    public DownloadService(HttpClient http, IVerifyCacheService? verifyCache = null)
    {
        _http = http;
        _verifyCache = verifyCache;
    }

    // Verification is sha256-authoritative: the size+mtime cache is consulted first, and a full
    // hash only runs when the cheap signal disagrees or is absent. The cache persists between
    // launches. Any mode other than VerifyMode.Full checks required files only.
    public async Task<List<ManifestFile>> GetFilesToUpdateAsync(
        ClientManifest manifest,
        string installPath,
        HashSet<string>? enabledGroups = null,
        IProgress<(int completed, int total, string currentFile)>? progress = null,
        bool skipCache = false,
        VerifyMode verifyMode = VerifyMode.Full,
        CancellationToken ct = default)
    {
        var filesToUpdate = new List<ManifestFile>();

        // Pre-pass: validate every manifest entry BEFORE any local filesystem work, so a malicious
        // manifest with a '../' path or oversized file is rejected without
        // touching disk. Also bound the total install footprint so a compromised manifest
        // can't fill the user's disk with a single push.
        var validated = new List<ManifestFile>(manifest.Files.Count);
        foreach (var file in manifest.Files)
        {
            var reason = ValidateManifestEntry(file);
            if (reason is not null)
                throw new InvalidOperationException(
                    $"Manifest is invalid: {reason} on entry '{file.Path}'. Refusing to download.");
            // Hashes are lower-cased once here, so the plain string comparisons below match
            // lower-case output from HashService.
            validated.Add(file with { Sha256 = file.Sha256.ToLowerInvariant() });
        }

        // Sum is checked, so even huge sizes throw OverflowException instead of wrapping past the
        // cap. At most 100 GB per entry keeps the realistic sums small.
        var totalSize = validated.Sum(f => f.Size);
        if (totalSize > MaxTotalSize)
            throw new InvalidOperationException(
                $"Manifest total size {totalSize} exceeds cap {MaxTotalSize}. Refusing to download.");

        // Locked files are dropped first. Optional non-required files stay only when their group
        // is enabled, and a null enabledGroups enables none.
        var relevant = validated
            .Where(f => !IsLocked(f, installPath))
            .Where(f => f.Required || !f.Optional || (f.Group is not null && (enabledGroups?.Contains(f.Group) ?? false)))
            .Where(f => verifyMode == VerifyMode.Full || f.Required)
            .ToList();

        var cacheActive = !skipCache && _verifyCache is not null;
        var cache = cacheActive ? _verifyCache!.Load() : null;
        var nextCache = new Dictionary<string, VerifyCacheEntry>();

        try
        {
            for (var i = 0; i < relevant.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var file = relevant[i];
                var local = Path.Combine(installPath, file.Path.Replace('/', Path.DirectorySeparatorChar));

                // A missing file is a download, not a hashing candidate, and gets no
                // verify-cache entry.
                if (!File.Exists(local))
                {
                    filesToUpdate.Add(file);
                    continue;
                }

                var info = new FileInfo(local);
                var localSize = info.Length;
                var localTicks = info.LastWriteTimeUtc.Ticks;

                if (cacheActive
                    && cache!.Files.TryGetValue(file.Path, out var cached)
                    && cached.Size == localSize
                    && cached.LastWriteTicks == localTicks)
                {
                    // Size + mtime match the cache: trust the cached hash and carry it forward
                    // so the persisted cache stays warm across launches.
                    if (cached.Sha256 != file.Sha256)
                        filesToUpdate.Add(file);
                    nextCache[file.Path] = cached;
                    continue;
                }

                if (localSize != file.Size)
                {
                    // Size mismatch is a definitive drift signal — tampering or partial download —
                    // so there is nothing to hash. Recorded under a sentinel sha256 that can never
                    // match a real one, so a stale cache entry can't mask it next launch.
                    filesToUpdate.Add(file);
                    nextCache[file.Path] = new VerifyCacheEntry(localSize, string.Empty, localTicks);
                    continue;
                }

                // Size matches but the cheap signal couldn't confirm it: hash to be authoritative.
                // Only these files report progress.
                progress?.Report((i, relevant.Count, file.Path));
                var localSha = await HashService.ComputeSha256Async(local, ct);
                nextCache[file.Path] = new VerifyCacheEntry(localSize, localSha, localTicks);
                if (localSha != file.Sha256)
                    filesToUpdate.Add(file);
            }
        }
        finally
        {
            // When the cache is in use it is saved even on cancellation or error, so hashes already
            // computed are not lost; a check that skipped it leaves it as it was. Files that were
            // skipped or not reached this run drop out of it.
            if (cacheActive)
                _verifyCache!.Save(new VerifyCache(DateTime.UtcNow, nextCache));
        }

        return filesToUpdate;
    }

    public async Task DownloadFileAsync(
        string baseUrl,
        ManifestFile file,
        string installPath,
        IProgress<(long bytesRead, long totalBytes)>? progress = null,
        long resumeFrom = 0,
        int bandwidthLimitMbps = 0,
        bool backupExisting = true,
        CancellationToken ct = default)
    {
        // Refuse a manifest entry aimed at a user-owned path before it reaches the disk.
        if (IsLocked(file, installPath))
            throw new InvalidOperationException(
                $"Refusing to download over user-owned path: {file.Path}");

        var url = baseUrl.TrimEnd('/') + "/" + file.Path;
        var localPath = Path.Combine(installPath, file.Path.Replace('/', Path.DirectorySeparatorChar));
        var partialPath = localPath + ".partial";

        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

        const HttpCompletionOption completionOption = HttpCompletionOption.ResponseHeadersRead;

        // Resume is trusted only as far as the .partial really reaches. A longer file is truncated
        // to resumeFrom, and a shorter one lowers resumeFrom to its length.
        if (resumeFrom > 0 && File.Exists(partialPath))
        {
            using var existing = new FileStream(partialPath, FileMode.Open, FileAccess.Write);
            if (existing.Length > resumeFrom)
                existing.SetLength(resumeFrom);
            else if (existing.Length < resumeFrom)
                resumeFrom = existing.Length;
        }
        else
        {
            resumeFrom = 0;
        }

        // 429/503 are retried with a wait; any other failure is final.
        HttpResponseMessage response;
        for (var attempt = 1; ; attempt++)
        {
            // A new request is built on every attempt because an HttpRequestMessage cannot be sent
            // twice.
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(BearerToken))
                request.Headers.Authorization = new("Bearer", BearerToken);
            if (resumeFrom > 0)
                request.Headers.Range = new(resumeFrom, null);

            response = await _http.SendAsync(request, completionOption, ct);
            // The successful response stays undisposed because its stream is read below.
            if (response.IsSuccessStatusCode)
                break;

            using (response)
            {
                var status = response.StatusCode;
                var reason = $"{(int)status} {response.ReasonPhrase}";

                if (!IsRetryable(status))
                    throw new HttpRequestException($"Download failed: {reason} ({file.Path})", null, status);

                if (attempt == MaxAttempts)
                    throw new HttpRequestException(
                        $"Download failed: {reason} after {attempt} attempts ({file.Path})", null, status);

                var wait = RetryWait(attempt, response.Headers.RetryAfter, UtcNow());
                Retrying?.Invoke(new BrabeVio.Models.DownloadRetry(file, attempt, (int)status, wait));
                await Wait(wait, ct);
            }
        }

        // A missing Content-Length gives a total equal to resumeFrom, so progress can report more
        // read than total.
        var totalBytes = (response.Content.Headers.ContentLength ?? 0) + resumeFrom;

        // Appending relies on the server honouring Range. A 200 response carrying the full body
        // would be appended after the existing bytes, and the hash check below would then reject
        // the file.
        var fileMode = resumeFrom > 0 ? FileMode.Append : FileMode.Create;
        // 0 means unlimited.
        var bytesPerSecondLimit = bandwidthLimitMbps > 0 ? bandwidthLimitMbps * 1_000_000L / 8 : long.MaxValue;

        await using (var contentStream = await response.Content.ReadAsStreamAsync(ct))
        await using (var fileStream = new FileStream(partialPath, fileMode, FileAccess.Write, FileShare.None, 81920, true))
        {
            var buffer = new byte[81920];
            var totalRead = resumeFrom;
            var intervalRead = 0L;
            // Throughput is measured per interval; the interval restarts after each throttle delay.
            var intervalStart = Environment.TickCount64;
            int bytesRead;

            while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                totalRead += bytesRead;
                intervalRead += bytesRead;
                progress?.Report((totalRead, totalBytes));

                if (bandwidthLimitMbps > 0)
                {
                    var elapsedMs = Environment.TickCount64 - intervalStart;
                    if (elapsedMs > 0 && intervalRead * 1000 / elapsedMs > bytesPerSecondLimit)
                    {
                        // The delay is how long the interval should have taken at the limit minus
                        // how long it did take. For example, 2,000,000 bytes in 1,000 ms at
                        // 1,000,000 B/s sleeps 1,000 ms.
                        var delay = (int)(intervalRead * 1000 / bytesPerSecondLimit - elapsedMs);
                        if (delay > 0)
                            await Task.Delay(delay, ct);
                        intervalRead = 0;
                        intervalStart = Environment.TickCount64;
                    }
                }
            }
        }

        // Verify the full file hash before promoting the .partial to its final name.
        // This catches both content corruption during download and any tampering
        // on the wire; the manifest hash is the authoritative integrity reference.
        var actualSha = await HashService.ComputeSha256Async(partialPath, ct);
        // A mismatched .partial is deleted, so the next attempt starts from zero instead of
        // resuming onto bad bytes.
        if (actualSha != file.Sha256)
        {
            try { File.Delete(partialPath); } catch { /* best-effort */ }
            // Typed so callers can tell a hash mismatch from a network failure.
            throw new DownloadHashMismatchException(file, actualSha);
        }

        // Backup the OLD file before overwriting. If this very update goes
        // sideways the user at least has a copy of the previous good version
        // in _pre-update-backup/.
        if (backupExisting && File.Exists(localPath))
        {
            try
            {
                var backupPath = Path.Combine(installPath, BackupDirName,
                    file.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                // Copy, then stamp the backup so its retention counts from the time it was taken.
                File.Copy(localPath, backupPath, overwrite: true);
                // The copy keeps the source's write time, so without this stamp an old file would
                // be swept on the next cleanup.
                File.SetLastWriteTimeUtc(backupPath, DateTime.UtcNow);
            }
            catch
            {
                // Best-effort. A failed backup must NOT abort the actual download.
            }
        }

        // The final file is replaced only after the hash check and backup, so an interrupted
        // download never leaves a partial file under the real name.
        File.Move(partialPath, localPath, true);
    }

    // Reads each file in full to recompute its SHA-256 and compares against the manifest.
    // Bails out on the first mismatch because the goal is just to tell the caller
    // "something's off, re-run Update", not to produce a full list.
    public async Task<ManifestFile?> FindMismatchAsync(
        IReadOnlyList<ManifestFile> files,
        string installPath,
        IProgress<long>? progress = null,
        CancellationToken ct = default)
    {
        var checkedBytes = 0L;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var localPath = Path.Combine(installPath, file.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(localPath))
                return file; // missing — caller treats as mismatch to trigger update
            var localSha = await HashService.ComputeSha256Async(localPath, ct);
            // The comparison ignores case, so this also works for callers that pass manifest
            // entries without the lower-casing done in GetFilesToUpdateAsync.
            if (!string.Equals(localSha, file.Sha256, StringComparison.OrdinalIgnoreCase))
                return file;
            // Progress is reported in manifest sizes, which equal the local sizes only for files
            // that matched.
            checkedBytes += file.Size;
            progress?.Report(checkedBytes);
        }
        return null;
    }

    // Removes pre-update backup entries older than BackupRetention and cleans up any
    // subdirectories that are left empty after the sweep. Safe to call repeatedly.
    public void CleanupOldBackups(string installPath)
    {
        if (string.IsNullOrEmpty(installPath)) return;
        var backupRoot = Path.Combine(installPath, BackupDirName);
        if (!Directory.Exists(backupRoot)) return;

        var cutoff = DateTime.UtcNow - BackupRetention;
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(backupRoot, "*", SearchOption.AllDirectories); }
        catch { return; }

        foreach (var f in files)
        {
            try
            {
                // Age is judged by the write time stamped when the backup was taken.
                if (File.GetLastWriteTimeUtc(f) < cutoff)
                    File.Delete(f);
            }
            catch { /* best-effort */ }
        }

        try
        {
            foreach (var d in Directory.EnumerateDirectories(backupRoot, "*", SearchOption.AllDirectories)
                                       .OrderByDescending(d => d.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(d).Any())
                        Directory.Delete(d);
                }
                catch { /* best-effort */ }
            }
        }
        catch { /* best-effort */ }
    }

    // Removes leftover .partial files from interrupted updates: a .partial whose finished
    // file is already on disk is dead, unless that file is still pending download.
    public void CleanupOrphanPartials(string installPath, IReadOnlySet<string> pendingFiles)
    {
        if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath)) return;

        IEnumerable<string> partials;
        try { partials = Directory.EnumerateFiles(installPath, "*.partial", SearchOption.AllDirectories); }
        catch { return; }

        foreach (var partialPath in partials)
        {
            var realPath = partialPath[..^".partial".Length];
            // A .partial without a finished file is kept, because it may still be resumed.
            if (!File.Exists(realPath)) continue;

            var relPath = Path.GetRelativePath(installPath, realPath).Replace(Path.DirectorySeparatorChar, '/');
            // pendingFiles must hold manifest-style paths with forward slashes, relative to
            // installPath, for this lookup to match.
            if (pendingFiles.Contains(relPath)) continue;

            try { File.Delete(partialPath); }
            catch { /* best-effort */ }
        }
    }
}
