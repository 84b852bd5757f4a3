/*
 * Runs an install against a LoopbackFeed from start to end. The manifest is fetched through
 * ApiService, and GetFilesToUpdateAsync compares it with the install folder and caches what it
 * verified. DownloadFileAsync then resumes an interrupted file through a 503 and rejects a file
 * whose bytes are the right length but the wrong hash. A final check shows the rejected file stays
 * pending.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using BrabeVio.Models;
using BrabeVio.Services;

namespace BrabeVio.Tests.Download;

public sealed class InstallJobTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brabevio-install-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Builds a manifest entry from the bytes themselves: their length and lowercase hex SHA-256.
    /// DownloadRulesTests reuses it in the same form.
    /// </summary>
    internal static ManifestFile Entry(string path, byte[] body, bool required = false) =>
        new(path, body.Length, Convert.ToHexStringLower(SHA256.HashData(body)), Required: required);

    [Fact]
    public async Task Install_fetches_the_manifest_verifies_resumes_after_a_503_and_rejects_a_bad_hash()
    {
        using var feed = new LoopbackFeed();
        var runtime = RandomNumberGenerator.GetBytes(200_000);
        var data = RandomNumberGenerator.GetBytes(1_000);
        var texture = RandomNumberGenerator.GetBytes(5_000);
        var manifest = new ClientManifest("1.0", feed.Url("files/"),
            [Entry("gk.exe", runtime, required: true), Entry("data/a.bin", data), Entry("data/tex.bin", texture)]);
        // Serialising the same ClientManifest lets the fetched copy carry the entries built here.
        feed.Serve("client/manifest.json", JsonSerializer.SerializeToUtf8Bytes(manifest));
        feed.Serve("files/gk.exe", runtime);
        feed.Serve("files/data/a.bin", data);
        // Same length, other bytes: only the hash can tell.
        feed.Serve("files/data/tex.bin", texture.Select(b => (byte)~b).ToArray());
        // One 503 on gk.exe, then the next request is served.
        feed.Refuse("files/gk.exe", HttpStatusCode.ServiceUnavailable);

        using var http = new HttpClient();
        var fetched = await new ApiService(http).GetManifestAsync(feed.Url("client/manifest.json"));
        Assert.NotNull(fetched);

        var install = Path.Combine(_root, "install");
        Directory.CreateDirectory(Path.Combine(install, "data"));
        // a.bin already matches, so it drops out of the pending list and its verification lands in
        // the cache.
        File.WriteAllBytes(Path.Combine(install, "data", "a.bin"), data);
        // An interrupted earlier download of the runtime.
        File.WriteAllBytes(Path.Combine(install, "gk.exe.partial"), runtime[..80_000]);

        var cache = new VerifyCacheService(Path.Combine(_root, "appdata"));
        var waits = new List<TimeSpan>();
        var download = new DownloadService(http, cache)
        {
            Wait = (wait, _) => { waits.Add(wait); return Task.CompletedTask; },
        };
        var retries = new List<DownloadRetry>();
        download.Retrying += retries.Add;

        // Pending entries keep manifest order. gk.exe is listed because only a partial exists, and
        // tex.bin because it is absent.
        var pending = await download.GetFilesToUpdateAsync(fetched, install);
        Assert.Equal(["gk.exe", "data/tex.bin"], pending.Select(f => f.Path));
        Assert.Equal(data.Length, cache.Load().Files["data/a.bin"].Size);

        // resumeFrom equals the 80 000 bytes of the partial, so each request asks only for the
        // rest and the partial becomes the finished file.
        await download.DownloadFileAsync(fetched.BaseUrl, pending[0], install, resumeFrom: 80_000);
        Assert.Equal(runtime, File.ReadAllBytes(Path.Combine(install, "gk.exe")));
        Assert.False(File.Exists(Path.Combine(install, "gk.exe.partial")));
        // The 503 was waited out as its Retry-After said, and both tries asked for the rest only.
        Assert.Equal([("files/gk.exe", "bytes=80000-"), ("files/gk.exe", "bytes=80000-")],
            feed.Requests.Where(r => r.Path == "files/gk.exe"));
        Assert.Equal(503, Assert.Single(retries).StatusCode);
        // The single Retrying event carries the status, and the wait hook saw exactly one wait.
        Assert.Equal([TimeSpan.FromSeconds(2)], waits);

        // The exception names the failing entry, and neither the partial nor a finished file
        // survives.
        var mismatch = await Assert.ThrowsAsync<DownloadHashMismatchException>(
            () => download.DownloadFileAsync(fetched.BaseUrl, pending[1], install));
        Assert.Equal("data/tex.bin", mismatch.File.Path);
        Assert.False(File.Exists(Path.Combine(install, "data", "tex.bin.partial")));
        Assert.False(File.Exists(Path.Combine(install, "data", "tex.bin")));

        // gk.exe now verifies, while tex.bin is still absent, so it alone is pending.
        Assert.Equal(["data/tex.bin"], (await download.GetFilesToUpdateAsync(fetched, install)).Select(f => f.Path));
    }
}
