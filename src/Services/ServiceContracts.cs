/*
 * Contracts for the launcher's services: server reads, stored secrets, Discord presence,
 * downloading and verifying files, starting and watching the game, per-game logs, launcher
 * self-update, mods, settings, toasts and the verification cache. They are interfaces only, so
 * these comments describe the shapes an implementation must meet: parameter defaults, return types
 * and which events report changes. Most asynchronous members take an optional cancellation token
 * that defaults to none.
 */
namespace BrabeVio.Services;

using System.Collections.ObjectModel;
using System.ComponentModel;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;

/// <summary>Reads the launcher's manifests and text files from the server.</summary>
public interface IApiService
{
    Task<ClientManifest> GetManifestAsync(string manifestUrl, CancellationToken ct = default);
    Task<ModManifest> GetModManifestAsync(string modUrl, CancellationToken ct = default);
    Task<string> GetTextAsync(string url, CancellationToken ct = default);
}

/// <summary>Stored secrets, by target name.</summary>
public interface ICredentialService
{
    string Read(string target);
    void Write(string target, string secret);
    void Delete(string target);
}

/// <summary>The launcher's Discord presence.</summary>
public interface IDiscordService
{
    void Initialize();
    void SetBrowsing();
    void SetUpdating(int percent);
    void SetSession(GamePresence presence);
    void Shutdown();
}

/// <summary>Compares the install with the manifest and downloads what differs.</summary>
public interface IDownloadService
{
    /// <summary>
    /// Has a setter as well as a getter, so the token can be replaced between calls.
    /// </summary>
    string BearerToken { get; set; }

    /// <summary>
    /// Returns a list of manifest files for the install path. enabledGroups and progress may be
    /// null, and the progress tuple reports files completed, the total and the current file's name.
    /// skipCache defaults to false and verifyMode to Full.
    /// </summary>
    Task<List<ManifestFile>> GetFilesToUpdateAsync(ClientManifest manifest, string installPath, HashSet<string>? enabledGroups = null,
        IProgress<(int completed, int total, string currentFile)>? progress = null, bool skipCache = false, VerifyMode verifyMode = VerifyMode.Full, CancellationToken ct = default);

    /// <summary>
    /// Defaults are resumeFrom 0, bandwidthLimitMbps 0 and backupExisting true. Progress reports
    /// bytes read against total bytes, both as longs.
    /// </summary>
    Task DownloadFileAsync(string baseUrl, ManifestFile file, string installPath, IProgress<(long bytesRead, long totalBytes)>? progress = null,
        long resumeFrom = 0, int bandwidthLimitMbps = 0, bool backupExisting = true, CancellationToken ct = default);

    /// <summary>
    /// Progress here is a single long per report, not a tuple like the other two calls.
    /// </summary>
    Task<ManifestFile> FindMismatchAsync(IReadOnlyList<ManifestFile> files, string installPath, IProgress<long>? progress = null, CancellationToken ct = default);

    event Action<DownloadRetry> Retrying;

    /// <summary>
    /// Takes the pending files as a read-only set, next to the install path.
    /// </summary>
    void CleanupOrphanPartials(string installPath, IReadOnlySet<string> pendingFiles);
    void CleanupOldBackups(string installPath);
}

/// <summary>Starts the game client and watches whether it runs.</summary>
public interface IGameService
{
    bool IsClientInstalled(string runtimeDirectory);
    void LaunchGame(GameLaunchRequest request);
    event Action<string> GameOutput;
    bool IsGameRunning();
    /// <summary>
    /// RunningGame and RunningSinceUtc are nullable, so callers must handle there being no value.
    /// </summary>
    GameId? RunningGame { get; }
    DateTime? RunningSinceUtc { get; }
    RunningGameRecord RunningRecord { get; }
    event Action<bool> GameRunningChanged;
    /// <summary>
    /// Watching is started and stopped by explicit calls, separate from LaunchGame.
    /// </summary>
    void StartGameWatcher();
    void StopGameWatcher();
}

/// <summary>One game's launcher log.</summary>
public interface ILauncherLog : INotifyPropertyChanged
{
    /// <summary>
    /// Lines is an observable collection for binding, while Snapshot returns a read-only list
    /// instead.
    /// </summary>
    ObservableCollection<string> Lines { get; }
    IReadOnlyList<string> Snapshot();
    bool HasContent { get; }
    string Text { get; }
    void BeginSection(string title);
    void Append(string line);
    void Clear();
}

/// <summary>The launcher logs, one per game.</summary>
public interface ILauncherLogs
{
    ILauncherLog For(GameId game);
    /// <summary>
    /// The event carries the id of the game whose log changed.
    /// </summary>
    event Action<GameId> ContentChanged;
}

/// <summary>Checks for, downloads and applies launcher updates.</summary>
public interface ILauncherUpdater
{
    string Refusal { get; }
    Task<LauncherUpdate> CheckAsync();
    /// <summary>
    /// Download progress arrives as an int through a plain callback rather than through IProgress.
    /// </summary>
    Task DownloadAsync(LauncherUpdate update, Action<int> progress, CancellationToken ct = default);
    void ApplyAndRestart(LauncherUpdate update);
}

/// <summary>Installed mods.</summary>
public interface IModService
{
    Dictionary<string, string> GetInstalledMods();
    void InstallMod(string zipPath, string installPath, string modId, string version);
    void RemoveMod(string installPath, string folderName, string modId);
    bool IsUpdateAvailable(string modId, string latestVersion);
}

/// <summary>The launcher's settings and download state on disk.</summary>
public interface ISettingsService
{
    /// <summary>
    /// Settings and download state load and save as separate objects. SettingsChanged carries no
    /// arguments.
    /// </summary>
    AppSettings Load();
    void Save(AppSettings settings);
    DownloadState LoadDownloadState();
    void SaveDownloadState(DownloadState state);
    event Action SettingsChanged;
}

/// <summary>The toasts on screen.</summary>
public interface IToastService
{
    ObservableCollection<Toast> Toasts { get; }
    /// <summary>
    /// The four flavor helpers take a title and an optional detail, while Show takes a whole Toast.
    /// Dismiss and RemoveImmediate both act on the toast's Guid, which DismissAnimating also
    /// reports.
    /// </summary>
    void Success(string title, string? detail = null);
    void Error(string title, string? detail = null);
    void Warning(string title, string? detail = null);
    void Info(string title, string? detail = null);
    void Show(Toast toast);
    void Dismiss(Guid id);
    void RemoveImmediate(Guid id);
    event Action<Guid> DismissAnimating;
}

/// <summary>The record of the last verification.</summary>
public interface IVerifyCacheService
{
    /// <summary>
    /// The cache loads, saves and clears as one object.
    /// </summary>
    VerifyCache Load();
    void Save(VerifyCache cache);
    void Clear();
}
