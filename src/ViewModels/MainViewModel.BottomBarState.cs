/*
 * Drives the launcher's bottom bar and the modal flows behind its buttons: sign-out, exit,
 * install, verifying an existing install, large re-download confirmation and onboarding steps.
 * UpdateBottomBar is the single refresh point. It picks a BottomBarState from busy flags, download
 * errors and the selected page, enables the two buttons for that state, and sets the status text
 * from a pure ComputeClientStatus that takes a ClientStatusInputs snapshot. BarPrimaryAction and
 * BarSecondaryAction switch on the state last written to the bar, so they act on what the user
 * saw. Session-monitor, settings and cooldown-timer events feed back into UpdateBottomBar.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;
using BrabeVio.Services;
using BrabeVio.Services.Account;
using BrabeVio.Services.Session;

namespace BrabeVio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Lists the files to delete when a download is cancelled: a ".partial" path for every pending
    /// file, plus the final path for files already completed. For example, installPath "C:\G" and
    /// manifest path "data/a.bin" yield "C:\G\data\a.bin.partial", and also "C:\G\data\a.bin" if
    /// completedFiles holds "data/a.bin". Because this is an iterator, nothing runs until it is
    /// enumerated. A null list or an empty install path yields nothing.
    /// </summary>
    internal static IEnumerable<string> ComputeCancelRemovePaths(
        IEnumerable<ManifestFile>? pendingUpdates,
        ISet<string> completedFiles,
        string installPath)
    {
        if (pendingUpdates == null)
        {
            yield break;
        }

        if (string.IsNullOrEmpty(installPath))
        {
            yield break;
        }

        foreach (var file in pendingUpdates)
        {
            // Manifest paths use '/', so they are converted to the platform separator before
            // joining. completedFiles is still matched against the raw manifest path.
            var localPath = Path.Combine(installPath, file.Path.Replace('/', Path.DirectorySeparatorChar));

            yield return localPath + ".partial";

            if (completedFiles.Contains(file.Path))
            {
                yield return localPath;
            }
        }
    }

    [RelayCommand]
    private void CancelDownloadDismiss()
    {
        CloseModal();
    }

    /// <summary>
    /// Toggles the download. Resuming restarts DownloadPendingFiles without awaiting it. Pausing
    /// sets IsPaused before cancelling the token so the bar shows DownloadPaused rather than an
    /// error state.
    /// </summary>
    [RelayCommand]
    private void PauseOrResume()
    {
        if (IsPaused)
        {
            _ = DownloadPendingFiles();
        }
        else
        {
            IsPaused = true;
            _downloadCts?.Cancel();
            UpdateBottomBar();
        }
    }

    [RelayCommand]
    private async Task LogoutConfirm()
    {
        // The command only acts while the logout confirmation is the open modal, so a stray or
        // repeated invocation does nothing.
        if (ActiveModal != ModalType.LogoutConfirm)
        {
            return;
        }

        CloseModal();

        try
        {
            // Uses CancellationToken.None so closing the modal cannot cut the remote sign-out
            // short. Only HTTP and OIDC protocol failures are caught here; any other exception
            // propagates.
            var outcome = await _account.SignOutAsync(CancellationToken.None);

            if (!outcome.Ended)
            {
                SessionNotEnded("The realm refused the logout: " + outcome.Error);
            }
        }
        catch (Exception e) when (e is HttpRequestException or OidcProtocolException)
        {
            SessionNotEnded($"The logout failed: {e.GetType().Name}: {e.Message}");
        }

        UpdateBottomBar();
    }

    /// <summary>
    /// Records why the remote session survived in a "Sign-out" log section and warns the user that
    /// only the local sign-out took effect.
    /// </summary>
    private void SessionNotEnded(string detail)
    {
        var log = Log;

        log.BeginSection("Sign-out");
        log.Append(detail);

        _toast.Warning(
            "The session was not ended at Talsabex",
            "You are signed out on this PC. An unused session lapses on its own after 30 days.");
    }

    [RelayCommand]
    private void OpenSignIn() => BeginSignIn(createAccount: false);

    [RelayCommand]
    private void OpenCreateAccount() => BeginSignIn(createAccount: true);

    /// <summary>
    /// Records whether this sign-in was opened on top of the onboarding wizard before the sign-in
    /// modal replaces it. Then it starts the sign-in flow in create-account or sign-in mode.
    /// </summary>
    private void BeginSignIn(bool createAccount, bool overSetup = false)
    {
        _signInOverSetup = overSetup;

        OpenModal(ModalType.SignIn);
        SignIn.Start(createAccount);
    }

    /// <summary>
    /// Returns false and does nothing unless the onboarding modal is the active one. Otherwise it
    /// opens sign-in flagged as over setup.
    /// </summary>
    private bool OpenSignInOverSetup(bool createAccount)
    {
        if (ActiveModal != ModalType.Onboarding)
        {
            return false;
        }

        BeginSignIn(createAccount, overSetup: true);

        return true;
    }

    [RelayCommand]
    private void LogoutCancel()
    {
        CloseModal();
    }

    public event Action? OnExitConfirmed;

    [RelayCommand]
    private void ExitConfirm()
    {
        // Ignored unless the exit confirmation is showing, so the event cannot be raised twice
        // from one dialog.
        if (ActiveModal != ModalType.ExitConfirm)
        {
            return;
        }

        CloseModal();

        // The handler is copied to a local before the null check, so an unsubscribe between the
        // check and the call cannot cause a null invocation.
        var confirmed = OnExitConfirmed;

        if (confirmed != null)
        {
            confirmed();
        }
    }

    [RelayCommand]
    private void ExitCancel()
    {
        if (ActiveModal != ModalType.ExitConfirm)
        {
            return;
        }

        CloseModal();
    }

    /// <summary>
    /// Swaps in the settings page's view model. The old one is unsubscribed first so handlers don't
    /// pile up across replacements. The new one gets the current IsDownloading value immediately.
    /// </summary>
    public void SetSettingsViewModel(SettingsViewModel vm)
    {
        if (_settingsVm != null)
        {
            _settingsVm.PropertyChanged -= OnSettingsVmPropertyChanged;
        }

        _settingsVm = vm;
        vm.PropertyChanged += OnSettingsVmPropertyChanged;
        vm.IsDownloading = IsDownloading;
        UpdateBottomBar();
    }

    private void OnSettingsVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the dirty flag matters here, because it decides whether Save is enabled.
        if (e.PropertyName == nameof(SettingsViewModel.HasUnsavedChanges))
        {
            UpdateBottomBar();
        }
    }

    /// <summary>
    /// Cancels any pending re-enable timer and reloads settings so the cleared
    /// LastManualCheckAttemptUtc is seen. The refresh then re-enables the check button at once.
    /// </summary>
    public void OnManualCheckCooldownCleared()
    {
        _manualCheckReenableCts?.Cancel();
        _appSettings = _settings.Load();
        UpdateBottomBar();
    }

    private void UpdateBottomBar()
    {
        // State must be written before ApplyButtonEnablement, which reads BottomBar.State to
        // decide what to enable.
        BottomBar.DebugEnabled = _appSettings.Debug.Enabled;
        BottomBar.HasLog = Log.HasContent;
        BottomBar.State = ComputeBottomBarState();
        ApplyButtonEnablement();

        var clientStatus = ComputeClientStatus();

        BottomBar.ClientStatus = clientStatus.Text;
        BottomBar.HasError = clientStatus.IsError;
        BottomBar.OfflineWarning = clientStatus.OfflineWarning;
    }

    /// <summary>
    /// Priority runs top to bottom: checking, downloading (paused or not), importing or upscaling,
    /// a download error, then the selected page. A busy state therefore hides page-specific
    /// buttons.
    /// </summary>
    private BottomBarState ComputeBottomBarState()
    {
        if (IsChecking)
        {
            return BottomBarState.Checking;
        }

        if (IsDownloading)
        {
            return IsPaused ? BottomBarState.DownloadPaused : BottomBarState.Downloading;
        }

        if (_importRunner?.IsRunning == true || _upscaler?.IsRunning == true)
        {
            return BottomBarState.Importing;
        }

        if (_downloadErrorMessage != null)
        {
            // A download error whose text mentions "Authentication" in any casing is shown as a
            // sign-in prompt rather than a generic error.
            return _downloadErrorMessage.Contains("Authentication", StringComparison.OrdinalIgnoreCase)
                ? BottomBarState.HomeSignIn
                : BottomBarState.Error;
        }

        return Sidebar.SelectedTarget switch
        {
            NavigationTarget.Home => GetHomeState(),
            NavigationTarget.Game => GetHomeState(),
            NavigationTarget.Settings => BottomBarState.SettingsSave,
            NavigationTarget.Account => BottomBarState.Hidden,
            _ => BottomBarState.Hidden
        };
    }

    /// <summary>
    /// Both buttons are reset to enabled with no tooltip first, so nothing from the previous state
    /// lingers. States outside Settings and the launchable Home states keep these defaults.
    /// </summary>
    private void ApplyButtonEnablement()
    {
        BottomBar.SecondaryEnabled = true;
        BottomBar.SecondaryTooltip = null;
        BottomBar.PrimaryEnabled = true;
        BottomBar.PrimaryTooltip = null;

        if (BottomBar.State == BottomBarState.SettingsSave)
        {
            // Save is enabled only when the settings page reports unsaved changes; a missing
            // settings view model counts as clean.
            var anyDirty = _settingsVm?.HasUnsavedChanges ?? false;

            BottomBar.PrimaryEnabled = anyDirty;

            if (anyDirty)
            {
                var dirtyLabels =
                    _settingsVm?.DirtyFieldNames().ToList() ?? new List<string>();

                BottomBar.PrimaryTooltip = dirtyLabels.Count > 0
                    ? "Pending: " + string.Join(", ", dirtyLabels)
                    : null;
            }
            else
            {
                BottomBar.PrimaryTooltip = "No changes to save";
            }

            return;
        }

        var isPlayLaunchable = BottomBar.State is
            BottomBarState.HomePlay or
            BottomBarState.HomeUpdate or
            BottomBarState.HomeInGame or
            BottomBarState.HomeImport or
            BottomBarState.HomeRebuild;

        // Only the Home states below get play and update restrictions.
        if (!isPlayLaunchable)
        {
            return;
        }

        if (BottomBar.State == BottomBarState.HomeInGame)
        {
            BottomBar.PrimaryEnabled = false;
            BottomBar.PrimaryTooltip = RunningTitle() + " is running. Close it to launch again.";
        }

        var launchesGame = BottomBar.State is BottomBarState.HomePlay or BottomBarState.HomeUpdate;

        // Play and Update need the extractor. "!= true" also treats a missing import runner as
        // unavailable. HomeInGame is excluded here, so its "is running" tooltip is not
        // overwritten.
        if (launchesGame && _importRunner?.IsExtractorAvailable(_appSettings.RuntimeDirectory) != true)
        {
            BottomBar.PrimaryEnabled = false;
            BottomBar.PrimaryTooltip = "No extractor.exe next to the runtime. Install or build the tools first.";
        }

        // When installing requires an account and the user is signed out, the update check is
        // disabled. The cooldown check is then skipped.
        if (InstallNeedsSignIn && !Sidebar.IsLoggedIn)
        {
            BottomBar.SecondaryEnabled = false;
            BottomBar.SecondaryTooltip = "Sign in to check for updates";
            return;
        }

        var cooling = IsManualCheckCoolingDown();

        BottomBar.SecondaryEnabled = !cooling;
        BottomBar.SecondaryTooltip = cooling ? "Updates were just checked" : null;
    }

    /// <summary>
    /// Pure status-text function, evaluated in priority order so the first matching condition wins.
    /// An active download yields empty text. Disc-import and rebuild notices are shown only when no
    /// updates are pending. The third field carries an offline warning only for an installed
    /// client. For example, PendingUpdateCount 12 on an installed, online client with no running
    /// game gives "Update available (12 files)".
    /// </summary>
    internal static ClientStatusResult ComputeClientStatus(ClientStatusInputs inputs)
    {
        if (inputs.IsDownloading)
        {
            return new ClientStatusResult("", false, null);
        }

        var downloadError = inputs.DownloadErrorMessage;

        if (downloadError != null)
        {
            return new ClientStatusResult(downloadError, true, null);
        }

        // Matches only when a verify progress tuple is present, e.g. (40, 120) gives "Verifying
        // files (40 / 120)".
        if (inputs.VerifyProgress is (var verified, var total))
        {
            return new ClientStatusResult($"Verifying files ({verified} / {total})", false, null);
        }

        if (inputs.IsChecking)
        {
            return new ClientStatusResult("Checking for updates...", false, null);
        }

        var runningGame = inputs.RunningGame;

        if (runningGame != null)
        {
            // With a known duration and an activity the text reads "<title> running, <duration> ·
            // <activity>". An empty activity string is treated as none.
            var statusText = inputs.RunningFor is { } runningFor
                ? $"{runningGame} running, {SessionText.Duration(runningFor)}"
                : $"{runningGame} is running";

            var runningActivity = inputs.RunningActivity;

            var running = runningActivity is { Length: > 0 }
                ? statusText + " · " + runningActivity
                : statusText;

            return new ClientStatusResult(running, false, null);
        }

        var missingData = inputs.DataMissingFor;

        if (missingData != null && inputs.PendingUpdateCount == 0)
        {
            return new ClientStatusResult(missingData + ": disc not imported", false, null);
        }

        var rebuildTitle = inputs.RebuildNeededFor;

        if (rebuildTitle != null && inputs.PendingUpdateCount == 0)
        {
            return new ClientStatusResult(rebuildTitle, false, null);
        }

        // Offline with an installed client still reads as playable, with the warning separate.
        // Offline without a client is flagged as an error because nothing can be done.
        if (inputs.IsOffline)
        {
            return inputs.IsInstalled
                ? new ClientStatusResult("Ready to play", false, "Update server unreachable")
                : new ClientStatusResult("Not installed. Update server unavailable.", true, null);
        }

        if (!inputs.IsInstalled)
        {
            return inputs.IsLoggedIn
                ? new ClientStatusResult("Ready to install", false, null)
                : new ClientStatusResult("Sign in to download the client", false, null);
        }

        if (inputs.PendingUpdateCount > 0)
        {
            return new ClientStatusResult($"Update available ({inputs.PendingUpdateCount} files)", false, null);
        }

        var lastChecked = inputs.LastCheckedVersion;

        if (lastChecked != null)
        {
            return new ClientStatusResult("Up to date (v" + lastChecked + ")", false, null);
        }

        var autoUpdateSuffix = inputs.AutoUpdateEnabled ? "" : " (auto-update off)";

        return new ClientStatusResult("Ready to play" + autoUpdateSuffix, false, null);
    }

    /// <summary>
    /// Gathers live state into ClientStatusInputs. It also caches the formatted running duration in
    /// _barRunningFor, which OnSessionChangedForBar compares against to skip redundant refreshes.
    /// </summary>
    private ClientStatusResult ComputeClientStatus()
    {
        var runningFor = RunningFor();

        _barRunningFor = runningFor is { } d ? SessionText.Duration(d) : null;

        // The logged-in input is also true when installing needs no sign-in, so that case never
        // prompts for one.
        return ComputeClientStatus(new ClientStatusInputs(
            IsDownloading,
            _downloadErrorMessage,
            _verifyProgress,
            IsChecking,
            IsOffline,
            _game.IsClientInstalled(_appSettings.RuntimeDirectory),
            Sidebar.IsLoggedIn || !InstallNeedsSignIn,
            _pendingUpdates?.Count ?? 0,
            _lastCheckedVersion,
            _appSettings.AutoUpdateEnabled,
            DataMissingFor(),
            IsGameRunning ? RunningTitle() : null,
            RebuildNeededFor(),
            runningFor,
            RunningActivity()));
    }

    /// <summary>
    /// Prefers the session monitor's elapsed time while it follows the game and falls back to a
    /// locally recorded start time. It returns null when the game isn't running or neither source
    /// exists.
    /// </summary>
    private TimeSpan? RunningFor()
    {
        if (!IsGameRunning)
        {
            return null;
        }

        var session = _session;

        if (session != null && session.IsFollowing)
        {
            return session.Elapsed;
        }

        if (_gameSessionStartUtc is not { } localStart)
        {
            return null;
        }

        return UtcNow() - localStart;
    }

    private string? RunningActivity()
    {
        if (!IsGameRunning || _session is not { IsFollowing: true } session)
        {
            return null;
        }

        // Running and Ended carry no useful activity, so nothing is appended for them.
        var shown = session.Status.Activity != SessionActivity.Running
            && session.Status.Activity != SessionActivity.Ended;

        return !shown ? null : SessionText.Describe(session.Status);
    }

    /// <summary>
    /// Refreshes the bar when the session monitor's following flag, status or elapsed time changes.
    /// Monitor events may arrive off the UI thread, so the method re-enters itself synchronously
    /// through the dispatcher before touching bound properties.
    /// </summary>
    private void OnSessionChangedForBar(object? sender, PropertyChangedEventArgs e)
    {
        var relevant = e.PropertyName is
            nameof(ISessionMonitor.IsFollowing) or
            nameof(ISessionMonitor.Status) or
            nameof(ISessionMonitor.Elapsed);

        if (!relevant)
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;

        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => OnSessionChangedForBar(sender, e));
            return;
        }

        if (!IsGameRunning)
        {
            return;
        }

        // Elapsed fires often. When the formatted duration still equals the text last drawn, the
        // rebuild is skipped.
        if (e is PropertyChangedEventArgs { PropertyName: nameof(ISessionMonitor.Elapsed) }
            && RunningFor() is { } drawn
            && SessionText.Duration(drawn) == _barRunningFor)
        {
            return;
        }

        UpdateBottomBar();
    }

    /// <summary>
    /// With no recorded manual check there is no cooldown. Otherwise the button stays disabled
    /// until ManualCheckCooldown has passed since the last attempt.
    /// </summary>
    private bool IsManualCheckCoolingDown()
    {
        if (_appSettings.LastManualCheckAttemptUtc is { } last)
        {
            return DateTime.UtcNow - last < ManualCheckCooldown;
        }

        return false;
    }

    /// <summary>
    /// Re-enables the check button when the cooldown ends. Any earlier timer is cancelled so only
    /// the latest schedule fires. A time already in the past returns without refreshing.
    /// </summary>
    private async Task ScheduleManualCheckReenable(DateTime reenableAtUtc)
    {
        _manualCheckReenableCts?.Cancel();
        _manualCheckReenableCts = new CancellationTokenSource();
        var ct = _manualCheckReenableCts.Token;
        var delay = reenableAtUtc - DateTime.UtcNow;

        if (delay <= TimeSpan.Zero)
        {
            return;
        }

        try
        {
            await Task.Delay(delay, ct);

            // The bar refresh happens before ManualCheckAttempted is raised, so listeners see the
            // button already re-enabled.
            UpdateBottomBar();

            var attempted = ManualCheckAttempted;

            if (attempted != null)
            {
                attempted();
            }
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// Order matters. Sign-in is demanded only when no client is installed; an installed client can
    /// still be played signed out. A running game outranks pending updates, which outrank a missing
    /// disc import and then a needed rebuild.
    /// </summary>
    private BottomBarState GetHomeState()
    {
        if (InstallNeedsSignIn && !Sidebar.IsLoggedIn && !_game.IsClientInstalled(_appSettings.RuntimeDirectory))
        {
            return BottomBarState.HomeSignIn;
        }

        if (!_game.IsClientInstalled(_appSettings.RuntimeDirectory))
        {
            return BottomBarState.HomeInstall;
        }

        if (IsGameRunning)
        {
            return BottomBarState.HomeInGame;
        }

        // A null pending list compares as not greater than zero, so it falls through.
        if (_pendingUpdates?.Count > 0)
        {
            return BottomBarState.HomeUpdate;
        }

        if (DataMissingFor() != null)
        {
            return BottomBarState.HomeImport;
        }

        return RebuildFor(_appSettings.ActiveGame) == RebuildScope.None
            ? BottomBarState.HomePlay
            : BottomBarState.HomeRebuild;
    }

    [RelayCommand]
    private async Task BarPrimaryAction()
    {
        switch (BottomBar.State)
        {
            case BottomBarState.SettingsSave:

                if (_settingsVm is { HasUnsavedChanges: true })
                {
                    _settingsVm.SaveCommand.Execute(null);
                }

                break;

            case BottomBarState.HomePlay:
            case BottomBarState.HomeUpdate:
                LaunchGame();
                break;

            // Fresh install. Stale pending updates and verify results are cleared, and the
            // manifest is fetched with a five-second limit if none is cached yet.
            case BottomBarState.HomeInstall:
                _pendingUpdates = null;
                ShowVerifyResult = false;

                if (_currentManifest == null)
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

                    _currentManifest = await _api.GetManifestAsync(LauncherEndpoints.Manifest, cts.Token);

                    if (_currentManifest == null)
                    {
                        _toast.Error(
                            "Could not reach the server",
                            "Nothing answered at " + LauncherEndpoints.Manifest +
                            ". Check the Server under Settings, Runtime.");
                        UpdateBottomBar();
                        return;
                    }
                }

                var enabledGroups = EnabledGroups();
                var lockedCount = 0;
                List<ManifestFile> freshInstallUpdates;

                try
                {
                    // lockedCount is incremented inside the filter, so it is only meaningful after
                    // ToList has enumerated every file. An ArgumentException from the lock check
                    // on a bad install path is reported instead.
                    freshInstallUpdates = _currentManifest.Files
                        .Where(f =>
                        {
                            var locked = DownloadService.IsLocked(f, _appSettings.InstallPath);

                            if (locked)
                            {
                                lockedCount++;
                            }

                            return !locked;
                        })
                        .Where(f => !f.Optional || (f.Group != null && (enabledGroups?.Contains(f.Group) ?? false)))
                        .ToList();
                }
                catch (ArgumentException e)
                {
                    _toast.Error("Install folder path is invalid", e.Message);
                    _pendingUpdates = null;
                    return;
                }

                // If any file is locked, nothing is downloaded and _pendingUpdates stays null; the
                // unsupported-disc modal opens instead.
                if (lockedCount > 0)
                {
                    OpenModal(ModalType.UnsupportedDisc);
                    return;
                }

                _pendingUpdates = freshInstallUpdates;
                await DownloadPendingFiles();
                break;

            case BottomBarState.HomeImport:
                ImportFromBar();
                break;

            case BottomBarState.HomeRebuild:
                RebuildActiveGame();
                break;

            case BottomBarState.DownloadPaused:
                PromptCancelDownload();
                break;
        }
    }

    [RelayCommand]
    private void OpenLog() => OpenModal(ModalType.Log);

    [RelayCommand]
    private void CloseLog() => CloseModal();

    /// <summary>
    /// Clipboard access can fail with an ExternalException when another process holds the
    /// clipboard; that is reported rather than thrown.
    /// </summary>
    [RelayCommand]
    private void CopyLog()
    {
        try
        {
            Clipboard.SetText(Log.Text);
            _toast.Success("Log copied", null);
        }
        catch (ExternalException e)
        {
            _toast.Error("Could not copy the log", e.Message);
        }
    }

    /// <summary>
    /// States not listed, such as Settings or Downloading, make the secondary button do nothing.
    /// </summary>
    [RelayCommand]
    private async Task BarSecondaryAction()
    {
        switch (BottomBar.State)
        {
            case BottomBarState.Importing:
                OpenModal(ModalType.Log);
                break;

            case BottomBarState.HomePlay:
            case BottomBarState.HomeUpdate:
            case BottomBarState.HomeInGame:
            case BottomBarState.HomeImport:
            case BottomBarState.HomeRebuild:
                await CheckForUpdatesManual();
                break;

            case BottomBarState.DownloadPaused:
                PromptCancelDownload();
                break;
        }
    }

    [RelayCommand]
    private async Task ConfirmInstall()
    {
        if (ActiveModal != ModalType.InstallDialog)
        {
            return;
        }

        // Errors block the install. Warnings are shown but the install continues.
        var validation = PathValidator(InstallDialogPath);

        if (validation.Severity == InstallPathSeverity.Error)
        {
            _toast.Error("Can't use this location", validation.Message!);
            return;
        }

        if (validation.Severity == InstallPathSeverity.Warning)
        {
            _toast.Warning("Heads up", validation.Message!);
        }

        CloseModal();

        // Settings are reloaded from disk and only InstallPath is changed, so other stored values
        // aren't overwritten by the in-memory copy. _appSettings is then replaced so the download
        // below uses the new path.
        var fresh = _settings.Load();

        fresh.InstallPath = InstallDialogPath;
        _settings.Save(fresh);

        _appSettings = fresh;

        if (_currentManifest == null)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            _currentManifest = await _api.GetManifestAsync(LauncherEndpoints.Manifest, cts.Token);

            if (_currentManifest == null)
            {
                _toast.Error(
                    "Could not reach the server",
                    "Nothing answered at " + LauncherEndpoints.Manifest +
                    ". Check the Server under Settings, Runtime.");
                UpdateBottomBar();
                return;
            }
        }

        var enabledGroups = EnabledGroups();

        // Unlike the bar's install action, locked files are silently left out here and no
        // unsupported-disc modal is shown.
        _pendingUpdates = _currentManifest.Files
            .Where(f => !DownloadService.IsLocked(f, _appSettings.InstallPath))
            .Where(f => !f.Optional || (f.Group != null && (enabledGroups?.Contains(f.Group) ?? false)))
            .ToList();

        await DownloadPendingFiles();
    }

    /// <summary>
    /// Checks a folder the user points at as an existing install and works out what is missing. A
    /// trimmed picked path replaces the dialog path; a blank pick falls back to it. Results go to
    /// the verify properties and _pendingUpdates, and the install dialog is reopened to show them.
    /// </summary>
    [RelayCommand]
    private async Task FindExistingInstall(string? pickedPath = null)
    {
        var path = string.IsNullOrWhiteSpace(pickedPath) ? InstallDialogPath : pickedPath.Trim();

        if (!string.Equals(path, InstallDialogPath, StringComparison.Ordinal))
        {
            InstallDialogPath = path;
        }

        ShowVerifyResult = false;
        VerifyFilesToDownload = 0;
        VerifyResultText = "";

        _pendingUpdates = null;

        // The install check fails before any modal or animation starts, so there is nothing to
        // clean up.
        if (!_game.IsClientInstalled(path))
        {
            _toast.Error("Not a valid install", "gk.exe not found in " + path);
            return;
        }

        IsVerifyingInstall = true;
        OpenModal(ModalType.VerifyingInstall);

        var dotCts = new CancellationTokenSource();

        _ = AnimateVerifyDotsAsync("Verifying files", dotCts.Token);

        try
        {
            // The dots animation switches label by cancelling its token and starting a new one.
            // Each swap replaces dotCts so the finally block stops the one still running.
            if (_currentManifest == null)
            {
                dotCts.Cancel();
                dotCts = new CancellationTokenSource();
                _ = AnimateVerifyDotsAsync("Fetching manifest", dotCts.Token);

                try
                {
                    using var manifestCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

                    _currentManifest = await _api.GetManifestAsync(LauncherEndpoints.Manifest, manifestCts.Token);
                }
                catch
                {
                }

                if (_currentManifest == null)
                {
                    _toast.Error(
                        "Can't verify install",
                        "Couldn't reach the update server. Try again once you're online.");

                    // Returning here still runs the finally block, which stops the animation and
                    // clears IsVerifyingInstall.
                    OpenModal(ModalType.InstallDialog);
                    return;
                }

                dotCts.Cancel();
                dotCts = new CancellationTokenSource();
                _ = AnimateVerifyDotsAsync("Verifying files", dotCts.Token);
            }

            var enabledGroups = EnabledGroups();

            var missing = await _download.GetFilesToUpdateAsync(
                _currentManifest,
                path,
                enabledGroups: enabledGroups,
                verifyMode: GetEffectiveVerifyMode(_currentManifest));

            VerifyFilesToDownload = missing.Count;

            // The total uses the same optional-group rule as the download filter, so found plus
            // missing equals it. For example, 120 files with 5 missing gives "Found 115 of 120
            // files, 5 need downloading".
            var totalFiles = _currentManifest.Files
                .Count(f => !f.Optional || (f.Group != null && (enabledGroups?.Contains(f.Group) ?? false)));
            var foundFiles = totalFiles - missing.Count;

            if (missing.Count == 0)
            {
                VerifyResultText = $"All {totalFiles} files verified. Ready to play!";
            }
            else
            {
                var missingSize = missing.Sum(f => f.Size);

                var missingSizeGb = missingSize / (1024.0 * 1024 * 1024);

                // Sizes of 1 GiB and up show in GB with one decimal, smaller ones in whole MB. For
                // example, 3,221,225,472 bytes gives "3.0 GB" and 524,288,000 bytes gives "500
                // MB".
                var missingSizeStr = missingSizeGb >= 1.0
                    ? $"{missingSizeGb:F1} GB"
                    : $"{missingSize / (1024.0 * 1024):F0} MB";

                VerifyResultText = $"Found {foundFiles} of {totalFiles} files, {missing.Count} need downloading ({missingSizeStr})";
            }

            _pendingUpdates = missing;
            ShowVerifyResult = true;
            OpenModal(ModalType.InstallDialog);
        }
        catch (Exception e)
        {
            _toast.Error("Verification failed", e.Message);
            OpenModal(ModalType.InstallDialog);
        }
        finally
        {
            dotCts.Cancel();
            IsVerifyingInstall = false;
        }
    }

    /// <summary>
    /// Cycles the suffix through "", ".", "..", "..." every 400 ms, wrapping after four frames. The
    /// label is written through the dispatcher because the loop may resume off the UI thread.
    /// Cancellation during the delay ends the loop.
    /// </summary>
    private async Task AnimateVerifyDotsAsync(string baseLabel, CancellationToken ct)
    {
        string[] dots = ["", ".", "..", "..."];
        var i = 0;

        while (!ct.IsCancellationRequested)
        {
            var suffix = dots[i % dots.Length];

            Application.Current?.Dispatcher?.Invoke(() => VerifyingInstallStatus = baseLabel + suffix);

            i++;

            try
            {
                await Task.Delay(400, ct);
            }
            catch
            {
                break;
            }
        }
    }

    /// <summary>
    /// Asks for confirmation before a large re-download. Both thresholds must be exceeded strictly.
    /// For example, 90 pending of 100 counted files is a fraction of 0.9, which triggers the prompt
    /// only if the pending bytes also exceed the byte threshold. Otherwise it proceeds straight
    /// away.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmFoundInstall()
    {
        if (_currentManifest == null)
        {
            return;
        }

        if (_pendingUpdates != null && _pendingUpdates.Count > 0)
        {
            var confirmEnabledGroups = EnabledGroups();

            var confirmTotalFiles = _currentManifest.Files.Count(f =>
                !f.Optional || (f.Group != null && (confirmEnabledGroups?.Contains(f.Group) ?? false)));

            var confirmTotalBytes = _pendingUpdates.Sum(f => f.Size);

            // Guards against division by zero when no files count toward the total.
            var confirmFraction = confirmTotalFiles > 0
                ? (double)_pendingUpdates.Count / confirmTotalFiles
                : 0.0;

            if (confirmFraction > LargeRedownloadFractionThreshold && confirmTotalBytes > LargeRedownloadByteThreshold)
            {
                LargeRedownloadSummary =
                    $"This will re-download {_pendingUpdates.Count} of {confirmTotalFiles} files " +
                    $"({ByteFormat.Format(confirmTotalBytes)}, {confirmFraction:P0} of the runtime).";

                OpenModal(ModalType.LargeRedownloadConfirm);
                return;
            }
        }

        await ProceedWithFoundInstall();
    }

    [RelayCommand]
    private async Task LargeRedownloadProceed()
    {
        // Proceeds only from the open confirmation modal, so a stale command cannot start a
        // download.
        if (ActiveModal != ModalType.LargeRedownloadConfirm)
        {
            return;
        }

        CloseModal();
        await ProceedWithFoundInstall();
    }

    /// <summary>
    /// Maps the validator's severity onto the two flags the wizard binds to; a null message becomes
    /// an empty string. The error flag is what blocks OnboardingNext.
    /// </summary>
    private void ValidatePendingInstallPath()
    {
        var validation = PathValidator(PendingInstallPath);

        PendingInstallPathMessage = validation.Message ?? "";
        PendingInstallPathError = validation.Severity == InstallPathSeverity.Error;
        PendingInstallPathWarning = validation.Severity == InstallPathSeverity.Warning;
    }

    /// <summary>
    /// Starts the wizard at Welcome with working copies of the saved choices. Whether this is a
    /// fresh install is fixed when the wizard opens.
    /// </summary>
    private void OpenOnboardingWizard()
    {
        SeedPendingChoices(_appSettings);

        OnboardingIsFreshInstall = !_game.IsClientInstalled(_appSettings.RuntimeDirectory);
        OnboardingStep = OnboardingStep.Welcome;

        OpenModal(ModalType.Onboarding);
    }

    private void SeedPendingChoices(AppSettings saved)
    {
        PendingInstallPath = saved.InstallPath;
        PendingAutoLogin = saved.AutoLogin;
        PendingDiscordPresence = saved.DiscordPresenceEnabled;
        PendingAutoUpdate = saved.AutoUpdateEnabled;
    }

    [RelayCommand]
    private void OnboardingNext()
    {
        if (ActiveModal != ModalType.Onboarding)
        {
            return;
        }

        // An invalid install path keeps the wizard on the location step; a warning does not block
        // it.
        if (OnboardingStep == OnboardingStep.InstallLocation && PendingInstallPathError)
        {
            return;
        }

        // Steps advance in a fixed line. Done and any other value stay where they are.
        OnboardingStep = OnboardingStep switch
        {
            OnboardingStep.Welcome => OnboardingStep.InstallLocation,
            OnboardingStep.InstallLocation => OnboardingStep.Preferences,
            OnboardingStep.Preferences => OnboardingStep.Account,
            OnboardingStep.Account => OnboardingStep.Done,
            _ => OnboardingStep
        };
    }
}
