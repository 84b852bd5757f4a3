using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Services;
using BrabeVio.Services.Account;
using BrabeVio.Services.Modes;

namespace BrabeVio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [RelayCommand]
    private void RemoveUpscaleConfirm()
    {
        // Pinned up front: the modal serves whichever game opened it.
        var snap = _removeUpscaleGame;
        // Every precondition is rechecked here because the command can fire after the modal has
        // closed or another modal has replaced it. A missing game, upscaler or tools service makes
        // the command do nothing.
        if (ActiveModal != ModalType.RemoveUpscale || snap is not { } game || _upscale is null || _tools is null) return;

        // Loaded once, before removal, so the same settings object is both passed to RemoveOutput
        // and saved with the mode cleared.
        var current = _settings.Load();
        try
        {
            // The install entry goes first: if deleting then fails, the tools are still on disk.
            _tools.Remove(ToolPack.CutsceneUpscaler);
            // The cutscene output is deleted only when the user ticked the option. Otherwise the
            // files stay, and so does the toast text that says so.
            if (RemoveUpscaleCutscenes) _upscale.RemoveOutput(current, game);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _toast.Error("Removing failed", ex.Message);
            // On an IO or access failure the mode flag is left untouched and the modal stays open,
            // so the user can retry.
            return;
        }

        // Cleared in memory AND on disk, so the mode no longer reads as installed.
        current.For(game).Modes["upscaled-cutscenes"] = false;
        // Saved only after both removals succeeded.
        _settings.Save(current);

        CloseModal();
        _toast.Success("Upscaling removed",
                       RemoveUpscaleCutscenes
                           ? "The tools and the upscaled cutscenes are gone."
                           : "The tools are gone; the upscaled cutscenes are kept.");
    }

    public event Action? OnAuthPageRefreshNeeded;

    public void OpenModal(ModalType type) => ActiveModal = type;

    public void CloseModal() => ActiveModal = null;

    private void OnAuthStateChanged(bool isNowLoggedIn)
    {
        // Auth events can arrive on a background thread, so touching observable properties
        // directly (Sidebar.Username, etc.) raises PropertyChanged on that thread -- and WPF turns
        // that into a NotSupportedException crash. Marshal to the UI dispatcher before mutating.
        var dispatcher = Application.Current?.Dispatcher;
        // A null dispatcher, with no Application running, skips marshalling and runs inline.
        // Otherwise the handler re-enters itself once on the UI thread and returns here.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => OnAuthStateChanged(isNowLoggedIn));
            return;
        }

        Sidebar.IsLoggedIn = isNowLoggedIn;
        // The username is cleared on sign-out so the sidebar never shows a stale name.
        Sidebar.Username = isNowLoggedIn ? _account.Username : null;

        if (isNowLoggedIn)
        {
            // A previous download error is dropped on login because it may have been the sign-in
            // requirement itself.
            _downloadErrorMessage = null;
            PostSessions();

            // A fresh login of an uninstalled client is when the install becomes possible; reflect that immediately
            // rather than waiting for the next manifest poll to enable the Install button.
            if (!_game.IsClientInstalled(_appSettings.RuntimeDirectory) && _currentManifest is not null)
            {
                // A null result means no optional groups are selected.
                var enabledGroups = EnabledGroups();
                // Locked files are never queued. Optional files are queued only when they name a
                // group the user enabled. A null enabled set means no optional file qualifies.
                _pendingUpdates = _currentManifest.Files
                    .Where(f => !DownloadService.IsLocked(f, _appSettings.InstallPath))
                    .Where(f => !f.Optional || (f.Group is not null && (enabledGroups?.Contains(f.Group) ?? false)))
                    .ToList();
            }
        }
        else
        {
            _toast.Info("Signed out", null);
        }

        UpdateBottomBar();

        OnAuthPageRefreshNeeded?.Invoke();
    }

    public async Task InitializeAsync(IProgress<StartupStep>? progress = null)
    {
        // Settings are the first thing loaded, because every later step reads _appSettings.
        _appSettings = _settings.Load();
        progress?.Report(StartupStep.Settings);

        // First run: let the player choose before anything else runs.
        if (!_appSettings.HasChosenVerifyMode)
        {
            // Onboarding returns early, so sign-in, status and update checks all wait until the
            // player has chosen a verify mode.
            OpenOnboardingWizard();
            progress?.Report(StartupStep.Ready);
            return;
        }

        // Restore any cooldown left over from a previous session.
        if (_appSettings.LastManualCheckAttemptUtc is DateTime lastAttempt)
        {
            // The re-enable time may already be in the past if the cooldown ran out while the
            // launcher was closed.
            ScheduleManualCheckReenable(lastAttempt + ManualCheckCooldown);
        }

        _presenceFollowsSettings = true;
        ApplyPresenceSetting();

        progress?.Report(StartupStep.SignIn);
        try
        {
            var restored = await _account.RestoreAsync();
            // A retired realm is not an exception. The saved sign-in is dropped and only the log
            // explains it.
            if (restored == RestoreOutcome.RetiredRealm)
            {
                Log.BeginSection("Sign-in");
                Log.Append("The saved Talsabex sign-in belongs to the sign-in service's old address, so it was "
                         + "removed. Sign in again.");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OidcProtocolException)
        {
            // Falling through leaves the user signed out, and the log says why.
            Log.BeginSection("Sign-in");
            Log.Append("The saved Talsabex sign-in could not be checked: " + ex.Message);
        }

        progress?.Report(StartupStep.Server);
        await RefreshStatusAsync();
        UpdateClientState();

        // Auto-update off or the launch-time check disabled: check only when asked.
        if (!_appSettings.AutoUpdateEnabled || !_appSettings.CheckUpdatesOnLaunch)
        {
            // IsChecking is cleared explicitly here because this path never sets it, and the bar
            // may have been showing a checking state.
            IsChecking = false;
            UpdateBottomBar();
            progress?.Report(StartupStep.LauncherUpdate);
            await CheckLauncherSelfUpdate();
            progress?.Report(StartupStep.Ready);
            return;
        }

        progress?.Report(StartupStep.Manifest);
        IsChecking = true;
        UpdateBottomBar();

        try
        {
            var manifestUrl = LauncherEndpoints.Manifest;
            // Startup allows 3 seconds, shorter than the 5 seconds of the manual and pre-launch
            // checks, so a dead server doesn't hold up the splash.
            using var manifestCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var manifest = await _api.GetManifestAsync(manifestUrl, manifestCts.Token);
            if (manifest is not null)
            {
                _currentManifest = manifest;

                var enabledGroups = EnabledGroups();
                if (_game.IsClientInstalled(_appSettings.RuntimeDirectory))
                {
                    // A read-only verify, not a download.
                    var pending = await _download.GetFilesToUpdateAsync(
                        manifest, _appSettings.InstallPath, enabledGroups, BuildVerifyProgress(),
                        verifyMode: GetEffectiveVerifyMode(manifest));
                    // The verify progress is cleared once the verify is done, so the bar stops
                    // showing verify progress.
                    _verifyProgress = null;
                    if (pending.Count > 0)
                    {
                        _pendingUpdates = pending;
                        // A pending update means the install is out of date — don't trust the Play state until it's
                        // updated.
                        _lastCheckedVersion = null;
                        _toast.Info("Update available", $"{pending.Count} files need updating");
                    }
                    else
                    {
                        _pendingUpdates = null;
                        // Everything checked out: remember the version so switching away and back doesn't re-run
                        // a full verify.
                        _lastCheckedVersion = manifest.Version;
                    }
                }
                else if (Sidebar.IsLoggedIn || !InstallNeedsSignIn)
                {
                    // The same filter as after login: a fresh install queues every unlocked file,
                    // plus the optional files of the enabled groups.
                    _pendingUpdates = manifest.Files
                        .Where(f => !DownloadService.IsLocked(f, _appSettings.InstallPath))
                        .Where(f => !f.Optional || (f.Group is not null && (enabledGroups?.Contains(f.Group) ?? false)))
                        .ToList();
                }

                // Stamped only when a manifest actually arrived. Offline runs leave the last-check
                // time alone.
                MarkUpdateChecked();
            }
            else
            {
                SetOfflineStatus(showToast: true);
            }
        }
        catch
        {
            // Any failure, including the 3-second timeout, counts as offline.
            SetOfflineStatus(showToast: true);
        }

        progress?.Report(StartupStep.LauncherUpdate);
        await CheckLauncherSelfUpdate();

        IsChecking = false;
        UpdateBottomBar();
        progress?.Report(StartupStep.Ready);
    }

    private void SetOfflineStatus(bool showToast = true)
    {
        // Read before the assignment, so the toast fires only on the online-to-offline transition.
        var wasOffline = IsOffline;
        IsOffline = true;
        // Going offline invalidates any cached Play predicate.
        _lastCheckedVersion = null;
        // De-dup: only surface the toast on the transition into offline. The bottom-bar
        // indicator still updates every time.
        if (showToast && !wasOffline)
        {
            _toast.Warning("Offline", "Could not reach the update server. You can still play.");
        }
        UpdateBottomBar();
    }

    private void ClearOfflineStatus()
    {
        IsOffline = false;
        UpdateBottomBar();
    }

    internal SessionPresence Presence => _presence;

    public event Action? ManualCheckAttempted;

    private void MarkUpdateChecked()
    {
        // Reloaded rather than reusing _appSettings, so fields saved elsewhere in the meantime are
        // kept. The in-memory copy is then replaced to match disk.
        var settings = _settings.Load();
        settings.LastUpdateCheckUtc = DateTime.UtcNow;
        _settings.Save(settings);
        _appSettings = settings;
    }

    /// <summary>
    /// Retry from the OfflinePanel button. Clears the manual-check cooldown stamp so the retry
    /// runs right away.
    /// </summary>
    [RelayCommand]
    private async Task RetryConnection()
    {
        if (IsChecking) return;
        var settings = _settings.Load();
        // Clearing the stamp makes the cooldown gate in CheckForUpdatesManual pass at once.
        settings.LastManualCheckAttemptUtc = null;
        _settings.Save(settings);
        _appSettings = settings;
        await CheckForUpdatesManual();
    }

    /// <summary>
    /// User-initiated check, gated by the manual-check cooldown so repeated clicks don't
    /// hit the server each time.
    /// </summary>
    public async Task CheckForUpdatesManual()
    {
        if (IsChecking) return;

        var settings = _settings.Load();
        // With a 60-second cooldown, for example, clicks 30 seconds apart return silently here.
        if (settings.LastManualCheckAttemptUtc is DateTime lastAttempt &&
            DateTime.UtcNow - lastAttempt < ManualCheckCooldown)
        {
            return;
        }

        // Stamped before the check runs, so a failing or slow check still starts the cooldown.
        settings.LastManualCheckAttemptUtc = DateTime.UtcNow;
        _settings.Save(settings);
        _appSettings = settings;
        ManualCheckAttempted?.Invoke();
        // Value is non-null because it was assigned just above.
        ScheduleManualCheckReenable(settings.LastManualCheckAttemptUtc.Value + ManualCheckCooldown);

        IsChecking = true;
        UpdateBottomBar();

        try
        {
            await RefreshStatusAsync();

            var manifestUrl = LauncherEndpoints.Manifest;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var manifest = await _api.GetManifestAsync(manifestUrl, cts.Token);
            if (manifest is not null)
            {
                _currentManifest = manifest;

                var enabledGroups = EnabledGroups();
                if (_game.IsClientInstalled(_appSettings.RuntimeDirectory))
                {
                    // Computed once for the toast text. The verify call below evaluates the mode
                    // again, which may show the auto-promote warning.
                    var modeLabel = GetEffectiveVerifyMode(manifest) == VerifyMode.Quick ? "Quick" : "Full";
                    var checkStart = DateTime.UtcNow;
                    var pending = await _download.GetFilesToUpdateAsync(
                        manifest, _appSettings.InstallPath, enabledGroups, BuildVerifyProgress(),
                        verifyMode: GetEffectiveVerifyMode(manifest));
                    var duration = DurationFormat.Format(DateTime.UtcNow - checkStart);
                    _verifyProgress = null;

                    if (pending.Count > 0)
                    {
                        _pendingUpdates = pending;
                        // A pending update means the install is out of date — don't trust Play until it's installed.
                        _lastCheckedVersion = null;
                        _toast.Info("Update available", $"{pending.Count} files need updating. {modeLabel} check took {duration}.");
                    }
                    else
                    {
                        _pendingUpdates = null;
                        // Safe to cache "up to date" now: this was a real verify against the server's hashes.
                        _lastCheckedVersion = manifest.Version;
                        _toast.Success("Up to date", $"{modeLabel} check completed in {duration}");
                    }
                }

                MarkUpdateChecked();
            }
            else
            {
                SetOfflineStatus(showToast: true);
            }
        }
        catch (InvalidOperationException ex)
        {
            _verifyProgress = null;
            _toast.Error("Update server returned invalid data", ex.Message);
        }
        catch
        {
            _verifyProgress = null;
            // Captured before SetOfflineStatus, because that call sets IsOffline to true.
            var wasOffline = IsOffline;
            SetOfflineStatus(showToast: false);
            if (!wasOffline)
            {
                _toast.Warning("Update check failed", "Could not reach the update server.");
            }
        }

        // The self-update check runs whatever happened above, and is marked as user-asked so a
        // refusal is explained.
        await CheckLauncherSelfUpdate(userAsked: true);
        IsChecking = false;
        UpdateBottomBar();
    }

    // The one entry point for the launcher self-update check, shared by the launch pass and every manual check.
    private async Task CheckLauncherSelfUpdate(bool userAsked = false)
    {
        // Without an updater the self-update step is a silent no-op.
        if (_updater is null) return;

        var refusal = _updater.Refusal;
        if (refusal is not null)
        {
            // Stale UI could still offer the button from an earlier good check. The manual path also says why,
            // because a silent no-op reads as a broken button.
            DisarmLauncherUpdate();
            if (userAsked) _toast.Info("Launcher updates are off", refusal);
            return;
        }

        try
        {
            _launcherUpdate = await _updater.CheckAsync();

            // The button follows the result of the check. A null result hides it even if an
            // earlier check showed it.
            BottomBar.LauncherUpdateAvailable = _launcherUpdate is not null;
            if (_launcherUpdate is not null)
            {
                BottomBar.LauncherUpdateVersion = _launcherUpdate.Version;
                _toast.Info("Launcher update available", "v" + _launcherUpdate.Version);
            }
        }
        catch (LauncherFeedException ex)
        {
            DisarmLauncherUpdate();
            _toast.Error("Launcher update refused", ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            DisarmLauncherUpdate();
            // Transient — a network failure stays retryable.
            _toast.Warning("Launcher update check failed", "Could not reach the update server.");
        }
        catch (Exception ex)
        {
            DisarmLauncherUpdate();
            _toast.Error("Launcher update check failed", ex.Message);
        }
    }

    // Hide the button and drop the pending release together.
    private void DisarmLauncherUpdate()
    {
        BottomBar.LauncherUpdateAvailable = false;
        _launcherUpdate = null;
    }

    /// <summary>
    /// Button-driven launcher update: downloads the pending release, then applies it and restarts.
    /// Blocked while a game download is in progress.
    /// </summary>
    [RelayCommand]
    private async Task UpdateLauncher()
    {
        // IsUpdatingLauncher keeps a second click from starting a parallel download.
        if (_updater is null || _launcherUpdate is null || BottomBar.IsUpdatingLauncher) return;

        // The refusal is read again, since it may have changed after the check that armed the
        // button.
        var refusal = _updater.Refusal;
        if (refusal is not null)
        {
            _toast.Error("Launcher update refused", refusal);
            return;
        }

        if (BottomBar.State is BottomBarState.Downloading or BottomBarState.DownloadPaused)
        {
            _toast.Warning("Launcher update blocked",
                           "A download is in progress. Let it finish (or cancel) before updating the launcher.");
            return;
        }

        // One reference for download and apply.
        var update = _launcherUpdate;

        BottomBar.IsUpdatingLauncher = true;
        BottomBar.LauncherUpdateProgress = 0;
        BottomBar.LauncherUpdateStatus = "Downloading update...";

        try
        {
            await _updater.DownloadAsync(update, percent =>
            {
                BottomBar.LauncherUpdateProgress = percent;
                BottomBar.LauncherUpdateStatus = $"Downloading... {percent}%";
            });
        }
        catch (Exception ex)
        {
            // On failure the bar is reset, but _launcherUpdate is kept, so the button can retry
            // the same release.
            _toast.Error("Launcher update failed", ex.Message);
            BottomBar.IsUpdatingLauncher = false;
            BottomBar.LauncherUpdateStatus = "";
            BottomBar.LauncherUpdateProgress = 0;
            return;
        }

        BottomBar.LauncherUpdateProgress = 100;
        BottomBar.LauncherUpdateStatus = "Restarting...";
        // A one-second pause so "Restarting..." is visible before the process is replaced.
        await Task.Delay(1000);

        _updater.ApplyAndRestart(update);
    }

    // Pre-launch check: verifies the install against the current manifest. Returns true when the game may launch,
    // false when an update prompt was opened instead.
    private async Task<bool> CheckForUpdatesOnDemand()
    {
        IsChecking = true;
        UpdateBottomBar();

        try
        {
            var manifestUrl = LauncherEndpoints.Manifest;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var manifest = await _api.GetManifestAsync(manifestUrl, cts.Token);

            // Offline or timed out: play what's there.
            if (manifest is null)
            {
                // A null manifest lets the game launch. Only the toast tells the user the install
                // went unchecked.
                _toast.Warning("Could not check for updates", "Playing with current version");
                IsChecking = false;
                UpdateBottomBar();
                return true;
            }

            _currentManifest = manifest;
            var enabledGroups = EnabledGroups();
            var pending = await _download.GetFilesToUpdateAsync(
                manifest, _appSettings.InstallPath, enabledGroups, BuildVerifyProgress(),
                verifyMode: GetEffectiveVerifyMode(manifest));
            _verifyProgress = null;

            if (pending.Count == 0)
            {
                _pendingUpdates = null;
                // Cache the proven version so later clicks can skip this check and go straight to LaunchGame.
                _lastCheckedVersion = manifest.Version;
                MarkUpdateChecked();
                IsChecking = false;
                UpdateBottomBar();
                return true;
            }

            // Pending updates — clear _lastCheckedVersion so the next Play click re-runs this check after
            // the user finishes the download.
            _pendingUpdates = pending;
            _lastCheckedVersion = null;
            UpdatePromptText = $"{pending.Count} files need updating";
            OpenModal(ModalType.UpdatePrompt);
            // The check time is stamped even when updates are pending, because a real check did
            // happen.
            MarkUpdateChecked();
            IsChecking = false;
            UpdateBottomBar();
            return false;
        }
        catch
        {
            _verifyProgress = null;
            _toast.Warning("Update check failed", "Playing with current version");
            IsChecking = false;
            UpdateBottomBar();
            return true;
        }
    }

    [RelayCommand]
    private async Task UpdatePromptUpdate()
    {
        if (ActiveModal != ModalType.UpdatePrompt) return;
        CloseModal();
        await DownloadPendingFiles();
    }

    [RelayCommand]
    private void UpdatePromptSkip()
    {
        if (ActiveModal != ModalType.UpdatePrompt) return;
        CloseModal();
        // Skip launches directly, bypassing the pre-launch check that opened this prompt.
        LaunchGame();
    }

    [RelayCommand]
    private async Task OverwriteConfirmProceed()
    {
        if (ActiveModal != ModalType.OverwriteConfirm) return;
        CloseModal();
        // The user has now consented, for this run only.
        _overwriteConfirmed = true;
        try
        {
            await DownloadPendingFiles();
        }
        finally
        {
            // The confirmation is per-prompt, not per-install.
            _overwriteConfirmed = false;
        }
    }

    [RelayCommand]
    private void OverwriteConfirmCancel()
    {
        if (ActiveModal != ModalType.OverwriteConfirm) return;
        CloseModal();
    }

    /// <summary>
    /// Stamps the last-played time for one game.
    /// </summary>
    private void StampLastPlayed(GameId game)
    {
        var settings = _settings.Load();
        settings.For(game).LastPlayedUtc = UtcNow();
        _settings.Save(settings);
    }

    private void LaunchGame()
    {
        _appSettings = _settings.Load();
        var active = _appSettings.ActiveGame;

        var request = GameLaunchRequest.From(_appSettings, active);

        // Resolved up front and held for the session: a later game switch repoints, but post-exit
        // handling must still reach the log of the game that was actually started.
        _runningGameLog = _logs.For(active);

        // The section header is written only when no console window shows the game's own output.
        if (!request.ShowConsole)
        {
            _runningGameLog.BeginSection(GameCatalog.Get(active).ShortTitle + " started");
        }
        _game.LaunchGame(request);

        _toast.Success($"{GameCatalog.Get(active).ShortTitle} launched", null);
        StampLastPlayed(active);
        _sessionGame = active;

        // Close-on-start fires after a successful start, and never while a download or launcher update runs.
        if (_appSettings.CloseLauncherOnGameStart && !IsDownloading && !BottomBar.IsUpdatingLauncher)
        {
            // The 2.5-second wait runs off the UI thread, and shutdown is marshalled back to the
            // dispatcher.
            Task.Run(async () =>
            {
                await Task.Delay(2500);
                Application.Current?.Dispatcher?.Invoke(() => Application.Current?.Shutdown());
            });
        }
    }

    // Quick mode requires some manifest files to be flagged Required; if none are, fall back to Full
    // rather than checking an empty list.
    private VerifyMode GetEffectiveVerifyMode(ClientManifest manifest)
    {
        if (_appSettings.VerifyMode == VerifyMode.Full) return VerifyMode.Full;
        // The warned flag resets once the server flags files, so a later regression warns again.
        if (manifest.Files.Any(f => f.Required))
        {
            _quickModeEmptyWarned = false;
            return VerifyMode.Quick;
        }
        // The toast shows once per stretch of unflagged manifests, not on every check.
        if (!_quickModeEmptyWarned)
        {
            _toast.Warning("Quick mode auto-promoted",
                "Server hasn't flagged any managed files yet. Running a full check this time.");
            _quickModeEmptyWarned = true;
        }
        return VerifyMode.Full;
    }

    private HashSet<string>? EnabledGroups()
    {
        // Returns null, not an empty set, when nothing is selected. Callers treat null as "no
        // optional groups".
        if (_appSettings.OptionalGroups.Count <= 0)
            return null;
        return new HashSet<string>(_appSettings.OptionalGroups);
    }

    private async Task RefreshStatusAsync()
    {
        var manifestUrl = LauncherEndpoints.Manifest;
        // No timeout token is passed here. A null manifest marks the launcher offline, with the
        // toast on the change into offline, which the checks that follow no longer see.
        var online = await _api.GetManifestAsync(manifestUrl) is not null;

        if (online)
        {
            ClearOfflineStatus();
        }
        else
        {
            SetOfflineStatus(showToast: true);
        }

        Sidebar.IsServerOnline = online;
    }

    private void UpdateClientState() => UpdateBottomBar();

    private void OpenInstallDialog()
    {
        // Sign-in is required before install; the user is routed to the Account page and the
        // dialog stays closed.
        if (InstallNeedsSignIn && !Sidebar.IsLoggedIn)
        {
            Sidebar.SelectedTarget = NavigationTarget.Account;
            return;
        }

        _appSettings = _settings.Load();
        InstallDialogPath = _appSettings.InstallPath;
        UpdateInstallSizeEstimate();
        OpenModal(ModalType.InstallDialog);
    }

    [RelayCommand]
    private async Task PlayOrInstallOrUpdate()
    {
        if (BottomBar.State == BottomBarState.HomeSignIn)
        {
            Sidebar.SelectedTarget = NavigationTarget.Account;
            return;
        }

        if (BottomBar.State == BottomBarState.HomeInstall)
        {
            OpenInstallDialog();
            return;
        }

        if (BottomBar.State == BottomBarState.HomeUpdate)
        {
            if (InstallNeedsSignIn && !Sidebar.IsLoggedIn)
            {
                Sidebar.SelectedTarget = NavigationTarget.Account;
                return;
            }
            await DownloadPendingFiles();
            return;
        }

        if (BottomBar.State is BottomBarState.HomePlay or BottomBarState.HomeRebuild)
        {
            // The last check expires after the on-demand cooldown; past it, check again before launching.
            if (_appSettings.AutoUpdateEnabled
                && !_appSettings.CheckUpdatesOnLaunch
                && _game.IsClientInstalled(_appSettings.RuntimeDirectory))
            {
                var lastCheckedUtc = _appSettings.LastUpdateCheckUtc;
                // A null stamp means no check was ever recorded, so the cooldown counts as
                // elapsed.
                var cooldownElapsed = lastCheckedUtc is null
                    || DateTime.UtcNow - lastCheckedUtc.Value > OnDemandCheckCooldown;

                // A false result means an update prompt was opened instead, so the launch stops
                // here.
                if (cooldownElapsed && !await CheckForUpdatesOnDemand())
                    return;
            }

            // Re-read AFTER the await: settings may have been saved in the meantime.
            _appSettings = _settings.Load();

            var game = _appSettings.ActiveGame;
            // The pattern binds the scope only when a rebuild is needed and an import runner
            // exists. Otherwise the game launches directly.
            if (RebuildFor(game) is not RebuildScope.None and var scope && _importRunner is not null)
            {
                RebuildThenPlay(game, scope);
                return;
            }

            LaunchGame();
        }
    }

    /// <summary>How many bytes a manifest entry already has in its <c>.partial</c> file. 0 when there is none
    /// or it can't be read.</summary>
    private static long TryGetPartialSize(string installPath, string manifestPath)
    {
        try
        {
            // Example: manifest path "data/a.bin" becomes InstallPath/data/a.bin.partial, using
            // the platform separator.
            var partialPath = Path.Combine(
                installPath,
                manifestPath.Replace('/', Path.DirectorySeparatorChar)
            ) + ".partial";
            return File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// What a saved download state is worth to a new run: kept as is, or replaced by an empty state with a note
    /// saying why.
    /// </summary>
    internal static DownloadCarryOver CarryOver(DownloadState saved, string manifestVersion)
    {
        // A legacy file list carries no hashes, so the run starts over.
        if (saved.LegacyCompletedFiles is { } legacyFiles)
        {
            // A legacy state with no completed files and nothing in progress carries no note. For
            // example, 1 file gives "its 1 completed file".
            var notes = legacyFiles.Count <= 0 && saved.InProgressFile is null
                ? Array.Empty<string>()
                : new[]
                {
                    $"The saved download state is from an older launcher and names no hash for its {legacyFiles.Count} " +
                    $"completed {(legacyFiles.Count == 1 ? "file" : "files")}, so none counts as completed and the run " +
                    "starts over."
                };
            return new DownloadCarryOver(new DownloadState(), null, notes);
        }

        // A version mismatch matters only when progress exists. An empty state is kept even if its
        // version differs.
        if ((saved.Completed.Count > 0 || saved.InProgressFile is not null) && saved.CurrentVersion != manifestVersion)
        {
            var from = saved.CurrentVersion is { } v ? $"v{v}" : "an unnamed version";
            return new DownloadCarryOver(new DownloadState(), from, [
                $"The store published v{manifestVersion} while {from} was downloading: its {saved.Completed.Count} " +
                $"completed {(saved.Completed.Count == 1 ? "file no longer counts" : "files no longer count")}, and " +
                $"the run starts over with v{manifestVersion}."]);
        }

        // The saved state is kept unchanged, with no version note.
        return new DownloadCarryOver(saved, null, Array.Empty<string>());
    }

    /// <summary>
    /// Does a completion record's hash match this manifest entry's hash (case-insensitive)?
    /// </summary>
    private static bool IsCompletedAgainst(string? completedSha256, ManifestFile file)
        => string.Equals(completedSha256, file.Sha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Downloads the pending files of the current manifest into the install folder: the install,
    /// an update, a resume after a pause, and the bar's repair all end here. The saved download
    /// state carries what finished and what was in flight, so an interrupted run picks up where it
    /// stopped; a finished run records the runtime's version and build keys.
    /// </summary>
    private async Task DownloadPendingFiles()
    {
        // A paused run resumes through here; a running one is not started twice.
        if ((IsDownloading && !IsPaused) || _pendingUpdates is not { Count: > 0 } pending || _currentManifest is not { } manifest)
            return;

        _appSettings = _settings.Load();
        var installPath = _appSettings.InstallPath;
        // A resumed run keeps the register it started in.
        var isInstall = _runIsInstall ?? !_game.IsClientInstalled(_appSettings.RuntimeDirectory);

        var carry = CarryOver(_settings.LoadDownloadState(), manifest.Version);
        var state = carry.State;
        state.CurrentVersion = manifest.Version;
        var todo = pending
            .Where(f => !IsCompletedAgainst(state.Completed.GetValueOrDefault(f.Path), f))
            .ToList();

        // An install into a folder that already holds some of its files asks once before
        // replacing them; an update replaces files by design.
        if (isInstall && !_overwriteConfirmed)
        {
            var existing = todo.Count(f => File.Exists(
                Path.Combine(installPath, f.Path.Replace('/', Path.DirectorySeparatorChar))));
            if (existing > 0)
            {
                OverwriteFileCount = existing;
                OpenModal(ModalType.OverwriteConfirm);
                return;
            }
        }

        _runIsInstall = isInstall;
        var log = Log;
        log.BeginSection(isInstall ? "Install" : "Update");
        foreach (var note in carry.Notes)
            log.Append(note);

        var totalBytes = pending.Sum(f => f.Size);
        var bytesDone = totalBytes - todo.Sum(f => f.Size);
        var filesDone = pending.Count - todo.Count;

        _downloadCts?.Dispose();
        _downloadCts = new CancellationTokenSource();
        var ct = _downloadCts.Token;
        _downloadErrorMessage = null;
        IsPaused = false;
        IsDownloading = true;
        UpdateBottomBar();

        using var retries = new RunRetries(_download);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var bytesAtStart = bytesDone;
        try
        {
            foreach (var batch in todo.Chunk(RuntimeDownloadConcurrency))
            {
                await Task.WhenAll(batch.Select(async file =>
                {
                    // A pause or cancel between two files stops before the state is written again.
                    ct.ThrowIfCancellationRequested();
                    retries.InFlight = file;
                    // Only the file the saved state names as in flight has resumable bytes.
                    var resumeFrom = state.InProgressFile == file.Path ? TryGetPartialSize(installPath, file.Path) : 0;
                    state.InProgressFile = file.Path;
                    _settings.SaveDownloadState(state);

                    var progress = new Progress<(long bytesRead, long totalBytes)>(p =>
                    {
                        var percent = DownloadProgress.Percent(bytesDone, p.bytesRead, totalBytes);
                        var seconds = clock.Elapsed.TotalSeconds;
                        BottomBar.DownloadProgress = percent;
                        BottomBar.DownloadText = DownloadProgress.Describe(percent, totalBytes);
                        BottomBar.DownloadDetail = $"{filesDone + 1:N0} / {pending.Count:N0} files, {retries.Describe()}";
                        BottomBar.DownloadSpeed = seconds > 0
                            ? ByteFormat.Format((long)((bytesDone - bytesAtStart + p.bytesRead - resumeFrom) / seconds)) + "/s"
                            : "";
                        _discord.SetUpdating((int)percent);
                    });

                    try
                    {
                        await _download.DownloadFileAsync(manifest.BaseUrl, file, installPath, progress, resumeFrom,
                            _appSettings.BandwidthLimitMbps, _appSettings.KeepPreUpdateBackups, ct);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        throw new DownloadRunException(DescribeManifestFileFailure(file, ex, manifest.Version), ex);
                    }

                    bytesDone += file.Size;
                    filesDone++;
                    state.Completed[file.Path] = file.Sha256;
                    state.InProgressFile = null;
                    _settings.SaveDownloadState(state);
                }));
            }
        }
        catch (OperationCanceledException)
        {
            // A pause keeps the run and its saved state for the resume; a cancel has already
            // reset the bar and the state.
            UpdateBottomBar();
            return;
        }
        catch (DownloadRunException ex)
        {
            // The wording of a failure other than a 404 or a hash mismatch already ends with its cause.
            log.Append(ex.InnerException is { } why && !ex.Message.EndsWith(why.Message) ? ex.Message + ": " + why.Message : ex.Message);
            _downloadErrorMessage = ex.Message;
            IsDownloading = false;
            _discord.SetBrowsing();
            _toast.Error(isInstall ? "Install failed" : "Update failed", ex.Message);
            UpdateBottomBar();
            return;
        }

        // The runtime now matches the manifest: its version and build keys are what the rebuild
        // check and the import read later.
        var settings = _settings.Load();
        settings.RuntimeVersion = manifest.Version;
        settings.RuntimeBuildKeys = manifest.Games;
        _settings.Save(settings);
        _appSettings = settings;
        _settings.SaveDownloadState(new DownloadState { CurrentVersion = manifest.Version });

        log.Append($"Downloaded {todo.Count} files in {DurationFormat.Format(clock.Elapsed)}");
        _pendingUpdates = null;
        _lastCheckedVersion = manifest.Version;
        _runIsInstall = null;
        IsDownloading = false;
        ClearDownloadBar();
        _discord.SetBrowsing();
        _toast.Success(isInstall ? "Runtime installed" : "Update complete", $"v{manifest.Version} is ready to play.");
        UpdateBottomBar();
    }

    /// <summary>Empties the bar's download fields once a run is over.</summary>
    private void ClearDownloadBar()
    {
        BottomBar.DownloadText = "";
        BottomBar.DownloadSpeed = "";
        BottomBar.DownloadDetail = "";
        BottomBar.DownloadProgress = 0;
    }

    /// <summary>A file of the run that did not download, worded for the bar.</summary>
    private sealed class DownloadRunException(string message, Exception inner) : Exception(message, inner);

    [RelayCommand]
    private async Task Retry()
    {
        _downloadErrorMessage = null;
        UpdateBottomBar();
        await RefreshStatusAsync();
        // The full startup pass runs again, including the onboarding gate and the launch-time
        // check settings.
        await InitializeAsync();
    }

    [RelayCommand]
    private void PromptCancelDownload()
    {
        OpenModal(ModalType.CancelConfirm);
    }

    [RelayCommand]
    private void CancelDownload()
    {
        if (ActiveModal != ModalType.CancelConfirm) return;
        CloseModal();

        // The token is cancelled before the state is reset, so the running download stops writing
        // before the state is cleared.
        _downloadCts?.Cancel();
        IsDownloading = false;
        IsPaused = false;

        // Reset bottom bar immediately — InitializeAsync may detect pending updates and set
        // DownloadAvailable instead of leaving the download state cleared.
        ClearDownloadBar();
        _pendingUpdates = null;
        _runIsInstall = null;
        UpdateBottomBar();

        // Wipe the active file's partial bytes so a cancel doesn't leave a half-downloaded file in the
        // client. Completed files are kept.
        var saved = _settings.LoadDownloadState();
        // Skipped when nothing was in progress or no install path is set, so Path.Combine never
        // gets an empty root.
        if (saved.InProgressFile is not null && !string.IsNullOrEmpty(_appSettings.InstallPath))
        {
            try
            {
                var partialPath = Path.Combine(
                    _appSettings.InstallPath,
                    saved.InProgressFile.Replace('/', Path.DirectorySeparatorChar)
                ) + ".partial";
                if (File.Exists(partialPath))
                    File.Delete(partialPath);
            }
            catch { /* best-effort cleanup */ }
        }

        // An empty state is saved, so the next run resumes nothing.
        _settings.SaveDownloadState(new DownloadState());
        _toast.Warning("Download cancelled", null);
        // The re-check is fire-and-forget. Its result rebuilds the pending list that was cleared
        // above.
        _ = InitializeAsync();
    }

    [RelayCommand]
    private void CancelDownloadAndRemove()
    {
        if (ActiveModal != ModalType.CancelConfirm) return;
        CloseModal();

        _downloadCts?.Cancel();
        IsDownloading = false;
        IsPaused = false;

        ClearDownloadBar();
        // Snapshot before the reset: the remove step needs the pending list, but the
        // bar shouldn't keep carrying it after the cancel.
        var confirmedRemove = _pendingUpdates;
        _pendingUpdates = null;
        _runIsInstall = null;
        UpdateBottomBar();

        var installPath = _appSettings.InstallPath;
        // Only files this launcher recorded as completed are candidates for deletion. Matching is
        // ordinal, so case must match exactly.
        var ourInstalled = _settings.LoadDownloadState().Completed.Keys.ToHashSet(StringComparer.Ordinal);

        foreach (var path in ComputeCancelRemovePaths(confirmedRemove, ourInstalled, installPath))
        {
            try
            {
                // The delete is per file and best-effort, so one locked file doesn't stop the
                // rest.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { /* file might be locked or already gone */ }
        }

        _settings.SaveDownloadState(new DownloadState());
        _toast.Warning("Download cancelled", "Downloaded files removed");
        _ = InitializeAsync();
    }
}
