using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Services;
using BrabeVio.Services.Account;
using BrabeVio.Services.Import;

namespace BrabeVio.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
        private readonly ISettingsService _settings;
    private readonly IGameService _game;
    private readonly IDownloadService _download;
    private readonly IApiService _api;
    private readonly IToastService _toast;
    private readonly IGameDataService _gameData;
    private readonly IDiscImportRunner _importRunner;
    [ObservableProperty] private string _installPath = "";
    [ObservableProperty] private int _bandwidthLimitMbps;
    [ObservableProperty] private bool _discordPresenceEnabled;
    [ObservableProperty] private bool _autoLogin;
    [ObservableProperty] private bool _autoUpdateEnabled;
    [ObservableProperty] private bool _keepPreUpdateBackups;
    [ObservableProperty] private bool _checkUpdatesOnLaunch;
    [ObservableProperty] private bool _closeLauncherOnGameStart;
    [ObservableProperty] private bool _quickUpdateChecks;
    [ObservableProperty] private bool _useLocalBuild;
    [ObservableProperty] private string _localRuntimePath = "";
    [ObservableProperty] private string _localProjectPath = "";
    [ObservableProperty] private bool _debugEnabled;
    [ObservableProperty] private bool _showGameConsole;
    [ObservableProperty] private bool _debugTabVisible;

    // The last values written to disk. Every field's change handler calls NotifyDirty;
    // HasUnsavedChanges becomes true only when they differ, so an edit that returns to the
    // saved value clears the banner again.
    private AppSettings _lastSaved = new();

    /// <summary>
    /// True while any field no longer matches what is saved on disk.
    /// </summary>
    public bool HasUnsavedChanges => DirtyFieldNames().Any();

    /// <summary>
    /// Which fields currently differ from the last saved snapshot.
    /// </summary>
    public IEnumerable<string> DirtyFieldNames()
    {
        if (InstallPath != _lastSaved.InstallPath) yield return nameof(InstallPath);
        if (BandwidthLimitMbps != _lastSaved.BandwidthLimitMbps) yield return nameof(BandwidthLimitMbps);
        if (DiscordPresenceEnabled != _lastSaved.DiscordPresenceEnabled) yield return nameof(DiscordPresenceEnabled);
        if (AutoLogin != _lastSaved.AutoLogin) yield return nameof(AutoLogin);
        if (AutoUpdateEnabled != _lastSaved.AutoUpdateEnabled) yield return nameof(AutoUpdateEnabled);
        if (KeepPreUpdateBackups != _lastSaved.KeepPreUpdateBackups) yield return nameof(KeepPreUpdateBackups);
        if (CheckUpdatesOnLaunch != _lastSaved.CheckUpdatesOnLaunch) yield return nameof(CheckUpdatesOnLaunch);
        if (CloseLauncherOnGameStart != _lastSaved.CloseLauncherOnGameStart) yield return nameof(CloseLauncherOnGameStart);
        // The checkbox maps to an enum, so it is compared in the stored form and reported under
        // the enum's name.
        if ((QuickUpdateChecks ? VerifyMode.Quick : VerifyMode.Full) != _lastSaved.VerifyMode) yield return nameof(VerifyMode);
        if ((UseLocalBuild ? RuntimeSource.LocalBuild : RuntimeSource.Server) != _lastSaved.RuntimeSource) yield return nameof(RuntimeSource);
        // Saved "" normalises to null (see Save()), so null means no local runtime configured.
        if (LocalRuntimePath != (_lastSaved.LocalRuntimePath ?? "")) yield return nameof(LocalRuntimePath);
        if (LocalProjectPath != (_lastSaved.LocalProjectPath ?? "")) yield return nameof(LocalProjectPath);
        if (DebugEnabled != _lastSaved.Debug.Enabled) yield return nameof(DebugEnabled);
        if (ShowGameConsole != _lastSaved.Debug.ShowGameConsole) yield return nameof(ShowGameConsole);
    }

    /// <summary>
    /// Removes the stored login and reports a refused removal.
    /// </summary>
    private void ForgetStoredSignIn()
    {
        // _account may be absent when no session was passed in. In that case nothing is removed.
        try { _account?.ForgetStoredSignIn(); }
        catch (System.ComponentModel.Win32Exception)
        {
            _toast.Error("The saved sign-in was not removed",
                "Windows Credential Manager refused. Sign out to remove it.");
        }
    }

    private void NotifyDirty() => OnPropertyChanged(nameof(HasUnsavedChanges));

    partial void OnInstallPathChanged(string value) => NotifyDirty();
    partial void OnBandwidthLimitMbpsChanged(int value) => NotifyDirty();
    partial void OnDiscordPresenceEnabledChanged(bool value) => NotifyDirty();

    partial void OnAutoLoginChanged(bool value)
    {
        NotifyDirty();
        // The stored sign-in is forgotten as soon as the box is cleared, before any save.
        // Re-checking the box does not restore it.
        if (!value) ForgetStoredSignIn();
    }

    partial void OnAutoUpdateEnabledChanged(bool value) => NotifyDirty();
    partial void OnKeepPreUpdateBackupsChanged(bool value) => NotifyDirty();
    partial void OnCheckUpdatesOnLaunchChanged(bool value) => NotifyDirty();
    partial void OnCloseLauncherOnGameStartChanged(bool value) => NotifyDirty();
    partial void OnQuickUpdateChecksChanged(bool value) => NotifyDirty();
    partial void OnUseLocalBuildChanged(bool value) => NotifyDirty();
    partial void OnLocalRuntimePathChanged(string value) => NotifyDirty();
    partial void OnLocalProjectPathChanged(string value) => NotifyDirty();
    partial void OnDebugEnabledChanged(bool value) => NotifyDirty();
    partial void OnShowGameConsoleChanged(bool value) => NotifyDirty();

    /// <summary>
    /// Raised after the runtime is uninstalled, so the Play page can return to its install state.
    /// </summary>
    public event Action? OnRuntimeUninstalled;

    public SettingsViewModel(
        ISettingsService settings,
        IGameService game,
        IDownloadService download,
        IApiService api,
        IToastService toast,
        IGameDataService? gameData = null,
        IDiscImportRunner? importRunner = null,
        IAccountSession? account = null)
    {
        _account = account!;
        _settings = settings;
        _game = game;
        _download = download;
        _api = api;
        _toast = toast;
        _gameData = gameData ?? new GameDataService();
        _importRunner = importRunner!;
        // Picks up settings saved elsewhere without relaunching the launcher.
        _settings.SettingsChanged += OnSettingsChangedOnDisk;
    }

    private void OnSettingsChangedOnDisk() => RefreshSnapshot();

    /// <summary>
    /// Re-reads the saved settings into the snapshot and banner without touching any editable
    /// control, so an unsaved edit survives it.
    /// </summary>
    public void RefreshSnapshot()
    {
        // SettingsChanged may fire on a background thread; the properties changed here are bound,
        // so the work is moved onto the UI thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Invoke blocks the calling thread until the UI thread has run the refresh. With no
        // application or dispatcher, the refresh runs on the current thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(RefreshSnapshot);
            return;
        }
        // Only the snapshot and its derived flags change. The bound edit fields keep their values,
        // so HasUnsavedChanges is recomputed against the new disk state.
        _lastSaved = _settings.Load();
        DebugTabVisible = _lastSaved.Debug.Enabled;
        RefreshDecompilerOutput();
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>
    /// Raised to ask the main window to run the explicit manual check.
    /// </summary>
    public event Action? OnManualUpdateCheckRequested;

    /// <summary>
    /// Raised by the explicit safety reset so the main window can clear its launch-scoped
    /// already-checked guard without leaking main-shell knowledge into this view model.
    /// </summary>
    public event Action? OnManualCheckCooldownReset;

    [ObservableProperty] private bool _isDownloading;

    /// <summary>
    /// False while the manual check is cooling down after a recent attempt.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesNowCommand))]
    private bool _canCheckForUpdates = true;

    [ObservableProperty] private string? _checkForUpdatesTooltip;

    [ObservableProperty] private bool _isRepairing;
    [ObservableProperty] private bool _confirmingUninstall;
    [ObservableProperty] private bool _isUninstalling;
    [ObservableProperty] private bool _isInstalled;
    private readonly IAccountSession _account;

    /// <summary>
    /// True when a decompiler output directory is on disk to clear. Recomputed on
    /// <see cref="Load"/> and after every clear so it cannot stay true once the folders are gone.
    /// </summary>
    [ObservableProperty] private bool _hasDecompilerOutput;

    private const int SM_CMONITORS = 80; // Win32 SystemMetrics constant

    private CancellationTokenSource? _cooldownCts;
    [ObservableProperty] private bool _isMovingInstall;

    private static readonly TimeSpan ManualCheckButtonCooldown = TimeSpan.FromMinutes(10);

    public void Load()
    {
        var settings = _settings.Load();
        // The snapshot is set before the fields are assigned. Each assignment raises NotifyDirty,
        // and each comparison then sees matching values instead of flashing the banner.
        _lastSaved = settings;
        DebugTabVisible = settings.Debug.Enabled;
        RefreshDecompilerOutput();
        InstallPath = settings.InstallPath;
        BandwidthLimitMbps = settings.BandwidthLimitMbps;
        DiscordPresenceEnabled = settings.DiscordPresenceEnabled;
        AutoLogin = settings.AutoLogin;
        AutoUpdateEnabled = settings.AutoUpdateEnabled;
        KeepPreUpdateBackups = settings.KeepPreUpdateBackups;
        CheckUpdatesOnLaunch = settings.CheckUpdatesOnLaunch;
        CloseLauncherOnGameStart = settings.CloseLauncherOnGameStart;
        QuickUpdateChecks = settings.VerifyMode == VerifyMode.Quick;
        UseLocalBuild = settings.RuntimeSource == RuntimeSource.LocalBuild;
        LocalRuntimePath = settings.LocalRuntimePath ?? "";
        LocalProjectPath = settings.LocalProjectPath ?? "";
        DebugEnabled = settings.Debug.Enabled;
        ShowGameConsole = settings.Debug.ShowGameConsole;
        IsInstalled = _game.IsClientInstalled(settings.RuntimeDirectory);
        OnPropertyChanged(nameof(HasUnsavedChanges));
        // Resume a cooldown left over from a prior launch without blocking the page load.
        if (settings.LastManualCheckAttemptUtc is { } lastAttempt)
            _ = StartOrResumeCooldown(lastAttempt);
    }


    [RelayCommand]
    private void Save()
    {
        // The settings are loaded fresh so that fields this form does not edit keep their stored
        // values, e.g. OptionalGroups, the runtime version, and the manual-check stamp.
        var current = _settings.Load();
        current.InstallPath = InstallPath;
        current.BandwidthLimitMbps = BandwidthLimitMbps;
        current.DiscordPresenceEnabled = DiscordPresenceEnabled;
        current.AutoLogin = AutoLogin;
        current.AutoUpdateEnabled = AutoUpdateEnabled;
        current.KeepPreUpdateBackups = KeepPreUpdateBackups;
        current.CheckUpdatesOnLaunch = CheckUpdatesOnLaunch;
        current.CloseLauncherOnGameStart = CloseLauncherOnGameStart;
        current.VerifyMode = QuickUpdateChecks ? VerifyMode.Quick : VerifyMode.Full;
        current.RuntimeSource = UseLocalBuild ? RuntimeSource.LocalBuild : RuntimeSource.Server;
        // Blank detaches. Stored as null rather than "" so "none configured" is one value, not two.
        current.LocalRuntimePath = string.IsNullOrWhiteSpace(LocalRuntimePath) ? null : LocalRuntimePath.Trim();
        current.LocalProjectPath = string.IsNullOrWhiteSpace(LocalProjectPath) ? null : LocalProjectPath.Trim();
        current.Debug.Enabled = DebugEnabled;
        current.Debug.ShowGameConsole = ShowGameConsole;
        _settings.Save(current);
        // Turning off auto-login only takes effect on disk when saved, so the stored sign-in is
        // removed here too, not just on the toggle.
        if (!AutoLogin) ForgetStoredSignIn();
        _toast.Success("Settings saved");
    }

    [RelayCommand]
    private void CheckForUpdatesNow()
    {
        // The command is gated by CanCheckForUpdates.
        OnManualUpdateCheckRequested?.Invoke();
    }

    /// <summary>
    /// Reconciles the Check-for-Updates button's cooldown state from the persisted
    /// <c>AppSettings.LastManualCheckAttemptUtc</c> stamp.
    /// </summary>
    public void RefreshManualCheckCooldown()
    {
        var settings = _settings.Load();
        // Called when the main window stamps a new attempt. The cooldown is always rebuilt from
        // the persisted time, not from a local timer.
        if (settings.LastManualCheckAttemptUtc is { } lastAttempt)
            _ = StartOrResumeCooldown(lastAttempt);
        else
        {
            // No stamp yet — clear disabled state that could linger from a prior session.
            _cooldownCts?.Cancel();
            CanCheckForUpdates = true;
            CheckForUpdatesTooltip = null;
        }
    }

    /// <summary>
    /// Explicit operator reset for the safety cooldown. It clears the manual Check-for-Updates
    /// button, persisted timestamp, countdown, and main-window guard.
    /// </summary>
    [RelayCommand]
    private void ResetUpdateCheckCooldown()
    {
        var settings = _settings.Load();
        // When no stamp is stored there is nothing to clear on disk or in the main window, so only
        // the button is re-enabled and no toast is shown.
        if (settings.LastManualCheckAttemptUtc is null)
        {
            CanCheckForUpdates = true;
            return;
        }

        settings.LastManualCheckAttemptUtc = null;
        // The stamp is persisted as null before the countdown is cancelled, so a reload cannot
        // bring the cooldown back.
        _settings.Save(settings);

        _cooldownCts?.Cancel();
        CanCheckForUpdates = true;
        CheckForUpdatesTooltip = null;
        OnManualCheckCooldownReset?.Invoke();
        _toast.Success("Update-check cooldown cleared");
    }



    private async Task StartOrResumeCooldown(DateTime lastAttemptUtc)
    {
        // A stamp 3 minutes old gives 7 minutes left on the 10-minute cooldown. A stamp 10 or more
        // minutes old, or any stamp after a clock change that makes elapsed that large, enables
        // the button at once.
        var elapsed = DateTime.UtcNow - lastAttemptUtc;
        if (elapsed >= ManualCheckButtonCooldown)
        {
            CanCheckForUpdates = true;
            CheckForUpdatesTooltip = null;
            return;
        }
        CanCheckForUpdates = false;
        CheckForUpdatesTooltip = "Updates were just checked";
        // Any earlier countdown is cancelled, so only the newest one can re-enable the button.
        _cooldownCts?.Cancel();
        _cooldownCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(ManualCheckButtonCooldown - elapsed, _cooldownCts.Token);
            CanCheckForUpdates = true;
            CheckForUpdatesTooltip = null;
        }
        catch (TaskCanceledException) { /* replaced by a fresh check */ }
    }

    [RelayCommand]
    private async Task Repair()
    {
        if (_game.IsGameRunning())
        {
            _toast.Warning("The game is running", "Close the game before repairing");
            return;
        }
        IsRepairing = true;
        var verifyingToast = new Toast
        {
            Type = ToastType.Info,
            Title = "Verifying files",
            Detail = "Hashing every file against the server. This can take a few minutes.",
            AutoDismiss = false
        };
        _toast.Show(verifyingToast);
        try
        {
            var manifest = await _api.GetManifestAsync(LauncherEndpoints.Manifest);
            if (manifest == null)
            {
                _toast.Error("Repair failed", "Could not fetch manifest");
                return;
            }

            // An empty group list is passed as null rather than as an empty set.
            var optionalGroups = _lastSaved.OptionalGroups.Count > 0
                ? new HashSet<string>(_lastSaved.OptionalGroups) : null;
            // A full verify is always used here, whatever the Quick setting is, because repair
            // must hash every file. The saved install is repaired, never an unsaved edit.
            var toDownload = await _download.GetFilesToUpdateAsync(manifest, _lastSaved.InstallPath, optionalGroups, null, true, VerifyMode.Full);

            if (toDownload.Count == 0)
            {
                _toast.Success("All files verified");
                return;
            }

            // Files are downloaded one after another under the saved bandwidth limit. A failure
            // stops the loop, and the catch reports it; files already fixed stay.
            foreach (var f in toDownload)
            {
                await _download.DownloadFileAsync(manifest.BaseUrl, f, _lastSaved.InstallPath, null, 0L, BandwidthLimitMbps, true);
            }

            _toast.Success("Repair complete", $"{toDownload.Count} files fixed");
        }
        catch (Exception ex)
        {
            _toast.Error("Repair failed", ErrorMessages.Friendly(ex));
        }
        finally
        {
            // The verifying toast does not dismiss itself, so it is removed on every path,
            // including early returns.
            _toast.Dismiss(verifyingToast.Id);
            IsRepairing = false;
        }
    }

    [RelayCommand]
    private async Task Uninstall()
    {
        if (IsUninstalling)
            return;
        if (_game.IsGameRunning())
        {
            _toast.Warning("The game is running", "Close the game before uninstalling");
            ConfirmingUninstall = false;
            return;
        }
        if (_importRunner?.IsRunning == true)
        {
            _toast.Warning("An import is running", "Wait for it to finish before uninstalling the runtime");
            ConfirmingUninstall = false;
            return;
        }
        // The saved install path is used, not the text box. An unsaved edit must never choose
        // which folder gets deleted.
        var target = _lastSaved.InstallPath;
        if (!_game.IsClientInstalled(target))
        {
            _toast.Info("Nothing to uninstall",
                $"No gk.exe at {target}. Only a folder the launcher installed into can be removed here.");
            ConfirmingUninstall = false;
            return;
        }
        // This is a two-click confirmation. The first call only arms it. Any of the refusals above
        // disarms it, so a stale confirmation cannot carry over.
        if (!ConfirmingUninstall)
        {
            ConfirmingUninstall = true;
            // The saved install path is the one removed, even when the text box holds an unsaved edit.
            var differs = InstallPaths.AreSame(target, InstallPath) ? "" :
                " (the saved install path, not the unsaved text above)";
            _toast.Warning("Click again to confirm",
                $"This removes the runtime from {target}{differs}. Imported games stay.");
            return;
        }
        ConfirmingUninstall = false;
        IsUninstalling = true;
        try
        {
            // Runtime entries only; the imported games outlive the runtime.
            var project = _lastSaved.ProjectDirectory ?? target;
            await _gameData.RemoveAsync(_gameData.RuntimeEntries(target, project));
            // The project folder is tried before the runtime folder, so a project nested inside
            // the install is emptied out first and the install folder can then be removed.
            DeleteIfEmpty(project);
            DeleteIfEmpty(target);
            _toast.Success("Runtime uninstalled", "Imported games were kept");
            IsInstalled = false;
            // The runtime version and build keys are cleared, so the next launch treats the
            // runtime as absent.
            var settings = _settings.Load();
            settings.RuntimeVersion = null;
            settings.RuntimeBuildKeys = null;
            _settings.Save(settings);
            OnRuntimeUninstalled?.Invoke();
        }
        catch (Exception ex)
        {
            _toast.Error("Uninstall failed", ex.Message);
        }
        // The busy flag is reset after both success and failure. The guard at the top blocks a
        // second run while this one awaits.
        IsUninstalling = false;
    }

    /// <summary>
    /// Removes a directory only when it is empty, so a file the launcher does not own
    /// survives an uninstall.
    /// </summary>
    private static void DeleteIfEmpty(string directory)
    {
        try
        {
            // Only an empty directory is removed. Any file left behind keeps the folder, and IO or
            // access errors leave it in place without a message.
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletes the decompiler output. Refused while the game is running or an import is in flight.
    /// </summary>
    [RelayCommand]
    private async Task ClearDecompilerOutput()
    {
        if (_game.IsGameRunning())
        {
            _toast.Warning("The game is running", "Close the game before clearing");
            return;
        }
        if (_importRunner?.IsRunning == true)
        {
            _toast.Warning("An import is running", "Wait for it to finish before clearing");
            return;
        }
        // Folders are found from the saved settings, not from unsaved edits on the form.
        var folders = _gameData.DecompilerOutputFolders(_lastSaved);
        if (folders.Count == 0)
        {
            _toast.Info("Nothing to clear", "No decompiler output on disk");
            RefreshDecompilerOutput();
            return;
        }
        // The size is measured before removal, because it cannot be measured afterwards.
        var size = _gameData.SizeOf(folders);
        try { await _gameData.RemoveAsync(folders); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _toast.Error("Could not clear the decompiler output", ex.Message);
            RefreshDecompilerOutput();
            return;
        }
        _toast.Success("Decompiler output cleared", $"{ByteFormat.Format(size)} freed");
        // The flag is recomputed on every outcome, including failure, because a partial removal
        // may have deleted some folders.
        RefreshDecompilerOutput();
    }

    /// <summary>
    /// Recomputes whether a decompiler output directory is on disk; <see cref="HasDecompilerOutput"/>
    /// drives the Settings row's enabled state.</summary>
    private void RefreshDecompilerOutput()
    {
        HasDecompilerOutput = _gameData.DecompilerOutputFolders(_lastSaved).Count > 0;
    }

    /// <summary>
    /// Moves the install: every file is copied to the new folder first, then the old folder is
    /// deleted, or left behind when part of it cannot be removed. A mid-copy failure rolls back
    /// the partial copy and keeps the old install intact.
    /// </summary>
    [RelayCommand]
    private async Task MoveInstall(string? newPath)
    {
        if (!IsInstalled || string.IsNullOrWhiteSpace(newPath)) return;
        if (_game.IsGameRunning())
        {
            _toast.Warning("The game is running", "Close the game before moving");
            return;
        }
        string? refusal;
        // MoveRefusal can throw on a malformed path, so the message of that exception is shown
        // instead of a crash.
        // The saved install is the one moved; an unsaved edit in the text box is not.
        try { refusal = InstallPaths.MoveRefusal(_lastSaved.InstallPath, newPath); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            _toast.Error("Can't use this location", $"Invalid path: {ex.Message}");
            return;
        }
        if (refusal is not null)
        {
            _toast.Info("Move refused", refusal);
            return;
        }
        // A warning does not stop the move. Only an error does.
        var validation = InstallPathValidator.Validate(newPath);
        if (validation.Severity == InstallPathSeverity.Error)
        {
            _toast.Error("Can't use this location", validation.Message!);
            return;
        }
        if (validation.Severity == InstallPathSeverity.Warning)
            _toast.Warning("Heads up", validation.Message!);

        IsMovingInstall = true;
        try
        {
            // The whole source tree is summed up front. For example, 40 GB of files against 35 GB
            // free refuses the move before anything is copied.
            var totalBytes = await Task.Run(() =>
                new DirectoryInfo(_lastSaved.InstallPath).EnumerateFiles("*", SearchOption.AllDirectories)
                    .Sum(f => f.Length));
            // GetPathRoot on a relative or unusual path can return empty. In that case no space
            // check is made.
            var root = Path.GetPathRoot(Path.GetFullPath(newPath));
            if (!string.IsNullOrEmpty(root))
            {
                var drive = new DriveInfo(root);
                // A drive that is not ready skips this check, and the copy itself then reports the
                // failure.
                if (drive.IsReady && drive.AvailableFreeSpace < totalBytes)
                {
                    _toast.Error("Not enough space",
                        $"Need {FormatBytes(totalBytes)}, {FormatBytes(drive.AvailableFreeSpace)} free on {drive.Name}");
                    // The busy flag is cleared by hand on each early return, because these returns
                    // come before the later try blocks.
                    IsMovingInstall = false;
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            _toast.Error("Move failed", FriendlyMoveError(ex));
            IsMovingInstall = false;
            return;
        }

        // The source is captured once, because CommitMovedInstallPath saves the new path.
        var sourcePath = _lastSaved.InstallPath;
        var copiedFiles = new List<string>();
        // tracked per directory actually created: only these are candidates for rollback cleanup,
        // so a pre-existing tree in the chosen folder is never deleted by a failed move
        var createdDirectories = new List<string>();
        var copyComplete = false;
        // where the old tree sits now: the source until the staging rename puts it elsewhere
        var leftover = sourcePath;
        try
        {
            await Task.Run(() =>
            {
                CreateDirectoryTracked(newPath, createdDirectories);
                // GetFiles takes a full listing before the loop starts, so the set being copied
                // does not change while files are written to the new folder.
                foreach (var file in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(sourcePath, file);
                    var dest = Path.Combine(newPath, relative);
                    // A nested source directory yields a destination parent such as new\data\sub.
                    // Each missing level is tracked on its own, which lets rollback remove them
                    // deepest first.
                    CreateDirectoryTracked(Path.GetDirectoryName(dest)!, createdDirectories);
                    // Overwrite lets a file of the same name already in the chosen folder be
                    // replaced. It is still recorded, so a rollback deletes it even though it
                    // existed before.
                    File.Copy(file, dest, overwrite: true);
                    copiedFiles.Add(dest);
                }

                // Set only after the last File.Copy returns. The first catch filters on this flag,
                // so any failure after this line is treated as a finished move with a stuck old
                // folder, never rolled back.
                copyComplete = true; // every source file is now in the new folder
                // The old tree is renamed aside first, then deleted.
                var staging = InstallPaths.Normalize(sourcePath)
                              + ".removing-" + Guid.NewGuid().ToString("N")[..6];
                Directory.Move(sourcePath, staging);
                // From here on, a failure leaves the remains at the staging name, so the warning
                // must report that path and not the source.
                leftover = staging;
                Directory.Delete(staging, recursive: true);
            });

            CommitMovedInstallPath(newPath);
            _toast.Success("Install moved", newPath);
        }
        catch (Exception ex) when (copyComplete)
        {
            // Every file is already at the new path; only the old tree is stuck.
            // The displayed path must still track the real location.
            CommitMovedInstallPath(newPath);
            _toast.Warning("Moved, but the old folder stayed",
                $"Every file is now at {newPath}. The old install at {leftover} could not be removed " +
                $"({FriendlyMoveError(ex)}); delete it by hand when nothing holds it open.");
        }
        catch (Exception ex)
        {
            // Runs off the UI thread because it deletes one file at a time. The lists are only
            // read now, after the copy task has finished writing them.
            await Task.Run(() => RollBackCopy(copiedFiles, createdDirectories));
            _toast.Error("Move failed", FriendlyMoveError(ex));
        }

        IsMovingInstall = false;
    }

    /// <summary>Creates <paramref name="path"/>, remembering it only when it did not exist, so
    /// rollback can remove exactly what this move added and nothing from before it.</summary>
    private static void CreateDirectoryTracked(string path, List<string> created)
    {
        // An existing directory is not recorded, so rollback never removes a folder that was there
        // before the move.
        if (Directory.Exists(path)) return;
        Directory.CreateDirectory(path);
        created.Add(path);
    }

    /// <summary>Undoes a partial move: every copied file first, then the directories the move
    /// created (deepest first, empty ones only), so a folder that already existed is left alone.</summary>
    internal static void RollBackCopy(IReadOnlyList<string> copiedFiles, IReadOnlyList<string> createdDirectories)
    {
        // Files are deleted first, newest first, so that the directories the loop below checks can
        // actually be empty.
        foreach (var dest in copiedFiles.Reverse())
        {
            try { File.Delete(dest); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // createdDirectories is in creation order, parents before children. Reversing it deletes
        // children first, e.g. new\a\b before new\a before new. A directory that still holds
        // anything is kept.
        foreach (var dir in createdDirectories.AsEnumerable().Reverse())
        {
            try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Shows and persists the moved install path together with the form's launcher
    /// fields.</summary>
    private void CommitMovedInstallPath(string newPath)
    {
        // Only the launcher fields shown here are written. The rest come from the settings loaded
        // from disk, so the move does not also commit every other unsaved edit.
        InstallPath = newPath;
        var settings = _settings.Load();
        settings.InstallPath = InstallPath;
        settings.BandwidthLimitMbps = BandwidthLimitMbps;
        settings.DiscordPresenceEnabled = DiscordPresenceEnabled;
        settings.AutoLogin = AutoLogin;
        settings.CheckUpdatesOnLaunch = CheckUpdatesOnLaunch;
        settings.VerifyMode = QuickUpdateChecks ? VerifyMode.Quick : VerifyMode.Full;
        _settings.Save(settings);
    }

    /// <summary>Turns a move/copy/delete exception into a short, actionable sentence: access denied,
    /// a missing or unready drive, a full drive, a file in use, or the exception's own message.</summary>
    private static string FriendlyMoveError(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "Access denied. Check folder permissions on the target drive.",
        DirectoryNotFoundException => "Target folder does not exist or is unavailable.",
        IOException io when io.Message.Contains("space", StringComparison.OrdinalIgnoreCase)
                            || io.Message.Contains("full", StringComparison.OrdinalIgnoreCase)
                            => "Not enough space on the target drive.",
        IOException io when io.Message.Contains("not ready", StringComparison.OrdinalIgnoreCase)
                            => "Target drive is not available. Check that it's connected.",
        IOException io when io.Message.Contains("in use", StringComparison.OrdinalIgnoreCase)
                            || io.Message.Contains("being used", StringComparison.OrdinalIgnoreCase)
                            => "A file is in use. Close anything using the game folder and try again.",
        IOException io => io.Message,
        _ => ex.Message,
    };

    private static string FormatBytes(long bytes) => ByteFormat.Format(bytes);
}
