using System.IO;
using BrabeVio.Helpers;
using BrabeVio.Models;

namespace BrabeVio.Services.Modes;

/// <summary>
/// Installs, checks and removes the tool packs a mode needs, each under
/// <c>&lt;install path&gt;/tools/&lt;pack&gt;</c>.
/// </summary>
public sealed class ToolPackService(ISettingsService settings, IApiService api, IDownloadService download)
    : IToolPackService
{
    // A pack counts as installed once every one of its required files is present.

    public string DirectoryFor(ToolPack pack) => Path.Combine(settings.Load().InstallPath, "tools", pack.Name);

    /// <summary>
    /// Missing files are checked first, so a pack that is already complete never contacts the
    /// server; the manifest is fetched only when something is absent.
    /// </summary>
    public async Task<ToolPackStatus> CheckAsync(ToolPack pack, CancellationToken ct = default)
    {
        var directory = DirectoryFor(pack);
        // Required files are listed with forward slashes and mapped to the platform separator
        // before probing, so one list serves every OS.
        var missing = pack.RequiredFiles
            .Where(file => !File.Exists(Path.Combine(directory, file.Replace('/', Path.DirectorySeparatorChar))))
            .ToList();

        if (missing.Count == 0)
            return new ToolPackStatus(ToolPackState.Ready, directory, "Tools ready.", missing);

        // Without a published manifest the pack cannot be downloaded.
        var manifest = await FetchManifestAsync(pack, ct);
        if (manifest is null)
        {
            return new ToolPackStatus(
                ToolPackState.Unavailable,
                directory,
                $"The tool pack is not on the server yet. To use it now, put {string.Join(", ", missing)} " +
                $"under {directory}.",
                missing);
        }

        // The size quoted is the whole manifest, not just the missing files, so it can overstate
        // what a partial pack still needs.
        var size = manifest.Files.Sum(f => f.Size);
        return new ToolPackStatus(
            ToolPackState.Downloadable,
            directory,
            $"Prepare downloads {ByteFormat.Format(size)} of tools.",
            missing);
    }

    public async Task<string> EnsureAsync(
        ToolPack pack,
        IProgress<(long Done, long Total)>? progress,
        CancellationToken ct = default)
    {
        // Status is checked again rather than trusted from an earlier call, since files may have
        // appeared or vanished since.
        var status = await CheckAsync(pack, ct);
        switch (status.State)
        {
            case ToolPackState.Ready:
                return status.Directory;
            case ToolPackState.Unavailable:
                throw new ToolPackUnavailableException(status.Message);
        }

        // The manifest is fetched a second time; if the server stopped publishing it after the
        // check, this still fails with the check's message.
        var manifest = await FetchManifestAsync(pack, ct) ?? throw new ToolPackUnavailableException(status.Message);
        Directory.CreateDirectory(status.Directory);

        // Only files that full verification finds absent or different are downloaded, so a partial
        // pack resumes instead of starting over. The verify cache is skipped: it holds the game's files.
        var files = await download.GetFilesToUpdateAsync(
            manifest, status.Directory, enabledGroups: null, progress: null, skipCache: true,
            verifyMode: VerifyMode.Full, ct);
        var total = files.Sum(f => f.Size);
        long done = 0;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // Captured per file so the per-file callback adds to the bytes finished before it,
            // giving one running total across files.
            var previouslyDone = done;
            await download.DownloadFileAsync(
                manifest.BaseUrl, file, status.Directory,
                new Progress<(long, long)>(p => progress?.Report((previouslyDone + p.Item1, total))),
                0, 0, false, ct);
            // The manifest size is added, not the reported bytes, so the bar lands exactly on
            // total when the last file ends.
            done += file.Size;
            progress?.Report((done, total));
        }

        // Confirm rather than assume: a manifest that no longer lists these files must not
        // leave CheckAsync saying ready.
        var after = await CheckAsync(pack, ct);
        if (after.State != ToolPackState.Ready)
        {
            throw new ToolPackUnavailableException(
                $"The pack downloaded but is still missing {string.Join(", ", after.Missing)}; " +
                $"the server's manifest does not list them.");
        }
        return status.Directory;
    }

    public void Remove(ToolPack pack)
    {
        var directory = DirectoryFor(pack);
        // A missing directory is a no-op, so removing a pack twice does not throw.
        if (Directory.Exists(directory))
            Directory.Delete(directory, recursive: true);
    }

    private async Task<ClientManifest?> FetchManifestAsync(ToolPack pack, CancellationToken ct)
    {
        try
        {
            // Only HTTP failures become null; cancellation and other errors still propagate to the
            // caller.
            return await api.GetManifestAsync(LauncherEndpoints.ToolPack(pack.Name), ct);
        }
        catch (HttpRequestException)
        {
            // A server that does not publish the pack is treated as having no manifest.
            return null;
        }
    }
}
