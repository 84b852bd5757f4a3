/*
 * Handles the commands behind the launcher's modal dialogs: the onboarding wizard, the
 * large-redownload confirmation, the changelog viewer, install verification and the app reset.
 * Most commands first check ActiveModal and return when a different modal is open. Onboarding
 * choices are held in the Pending* properties until a finishing command saves them to settings,
 * closes the modal and then runs InitializeAsync. The changelog methods share _changelogOpening,
 * _changelogTabs and _changelogLoad, so tab switches and reopenings reuse fetches that are still
 * in flight or discard ones that are stale. Reset keeps the machine-local settings, removes the
 * download state and restarts the launcher.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Services.Account;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Application = System.Windows.Application;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace BrabeVio.ViewModels;

public partial class MainViewModel
{
    // ---- Onboarding wizard commands ----

    [RelayCommand]
    private void OnboardingBack()
    {
        // This guard means a command fired after the wizard has closed does nothing.
        if (ActiveModal != ModalType.Onboarding)
        {
            return;
        }
        // Each step goes back one. Welcome has no earlier step, so it falls to the default arm and
        // stays where it is.
        OnboardingStep = OnboardingStep switch
        {
            OnboardingStep.InstallLocation => OnboardingStep.Welcome,
            OnboardingStep.Preferences => OnboardingStep.InstallLocation,
            OnboardingStep.Account => OnboardingStep.Preferences,
            OnboardingStep.Done => OnboardingStep.Account,
            _ => OnboardingStep,
        };
    }

    [RelayCommand]
    private void OnboardingBrowseInstallPath()
    {
        if (ActiveModal != ModalType.Onboarding)
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "Select install location",
        };

        // Browsing starts in the current pending path when there is one. Otherwise the dialog
        // chooses its own starting folder.
        if (!string.IsNullOrEmpty(PendingInstallPath))
        {
            dialog.InitialDirectory = PendingInstallPath;
        }

        // ShowDialog returns a bool?, so only an explicit true changes the path. Cancelling the
        // dialog leaves the path as it was.
        if (dialog.ShowDialog() == true)
        {
            PendingInstallPath = dialog.FolderName;
        }
    }

    [RelayCommand]
    private void OnboardingSkipAll()
    {
        if (ActiveModal != ModalType.Onboarding)
        {
            return;
        }

        // Skipping saves only the verify-mode flag straight away. The other settings keep whatever
        // values were already stored.
        AppSettings settings = _settings.Load();
        settings.HasChosenVerifyMode = true;
        _settings.Save(settings);
        _appSettings = settings;

        SeedPendingChoices(settings);
        OnboardingStep = OnboardingStep.Done;
    }

    [RelayCommand]
    private async Task OnboardingInstallNow()
    {
        if (ActiveModal != ModalType.Onboarding)
        {
            return;
        }

        // Choices are saved before CloseModal and InitializeAsync, so initialization works from
        // the install path and flags just picked.
        await PersistOnboardingChoicesAsync();
        CloseModal();
        await InitializeAsync();
        OpenInstallDialog();
    }

    [RelayCommand]
    private async Task OnboardingExploreFirst()
    {
        if (ActiveModal != ModalType.Onboarding)
        {
            return;
        }

        await PersistOnboardingChoicesAsync();
        CloseModal();
        // This differs from OnboardingFinish only in the toast text.
        _toast.Success("Setup complete", "Hit Install Runtime when you're ready to download it.");
        await InitializeAsync();
    }

    [RelayCommand]
    private async Task OnboardingFinish()
    {
        if (ActiveModal != ModalType.Onboarding)
        {
            return;
        }

        await PersistOnboardingChoicesAsync();
        CloseModal();
        _toast.Success("Setup complete");
        await InitializeAsync();
    }

    /// <summary>
    /// Each Pending* value is copied onto freshly loaded settings, so fields the wizard does not
    /// touch survive. _appSettings is replaced by the same saved object. The work is synchronous
    /// and returns a completed task.
    /// </summary>
    private Task PersistOnboardingChoicesAsync()
    {
        AppSettings settings = _settings.Load();
        settings.InstallPath = PendingInstallPath;
        settings.AutoLogin = PendingAutoLogin;
        settings.DiscordPresenceEnabled = PendingDiscordPresence;
        settings.AutoUpdateEnabled = PendingAutoUpdate;
        settings.HasChosenVerifyMode = true;
        _settings.Save(settings);
        _appSettings = settings;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void LargeRedownloadCancel()
    {
        if (ActiveModal != ModalType.LargeRedownloadConfirm)
        {
            return;
        }
        CloseModal();
    }

    /// <summary>
    /// The confirmed InstallDialogPath is saved as the install path before deciding whether
    /// anything needs downloading.
    /// </summary>
    private async Task ProceedWithFoundInstall()
    {
        CloseModal();
        ShowVerifyResult = false;

        AppSettings settings = _settings.Load();
        settings.InstallPath = InstallDialogPath;
        _settings.Save(settings);
        _appSettings = settings;

        // A null or empty pending list counts as a fully verified install. The manifest version is
        // recorded as current, and no download happens.
        if (_pendingUpdates == null || _pendingUpdates.Count == 0)
        {
            _settings.SaveDownloadState(new DownloadState
            {
                CurrentVersion = _currentManifest.Version,
            });
            _lastCheckedVersion = _currentManifest.Version;
            UpdateBottomBar();
            _toast.Success("Install verified", "All files match. Ready to play.");
        }
        else
        {
            // When the update list has entries, only those pending files are downloaded.
            await DownloadPendingFiles();
        }
    }

    // ---- Changelog commands ----

    [RelayCommand]
    private Task OpenChangelog() => OpenChangelogOn(ChangelogKind.Launcher);

    [RelayCommand]
    private Task OpenRuntimeChangelog() => OpenChangelogOn(ChangelogKind.Runtime);

    /// <summary>
    /// Opens the changelog modal on the given repo's tab. A notes fetch is already in
    /// flight whenever the modal is opened normally — except when re-selecting the same
    /// tab, which re-assigns an identical index and so fires no tab-change handler.
    /// </summary>
    private Task OpenChangelogOn(ChangelogKind kind)
    {
        // Bumping the counter marks a new opening. Any fetch started for an earlier opening sees a
        // different number and drops its result. Clearing the cache makes every opening fetch
        // again.
        _changelogOpening++;
        _changelogTabs.Clear();
        OpenModal(ModalType.Changelog);

        if (ChangelogTabIndex == (int)kind)
        {
            _changelogLoad = ShowChangelogTabAsync(kind);
        }
        else
        {
            ChangelogTabIndex = (int)kind;
        }

        // In the tab-change branch, the task returned is whatever _changelogLoad already holds.
        return _changelogLoad;
    }

    /// <summary>
    /// Shows one repo's changelog tab, fetching it first unless it is already cached.
    /// The spinner appears only when content has to be fetched.
    /// </summary>
    private async Task ShowChangelogTabAsync(ChangelogKind kind)
    {
        // The opening number is captured before awaiting, for the staleness check below.
        int opening = _changelogOpening;

        // Tasks are cached rather than results. A second request for a tab that is still loading
        // therefore awaits the same fetch instead of starting another.
        if (!_changelogTabs.TryGetValue(kind, out Task<(ChangelogDocument? Changelog, string? Message)>? load))
        {
            _changelogTabs[kind] = load = FetchChangelogAsync(kind);
        }

        // A finished cached load skips this, so switching back to a loaded tab shows no spinner.
        if (!load.IsCompleted)
        {
            Changelog = null;
            ChangelogMessage = null;
            IsLoadingChangelog = true;
        }

        (ChangelogDocument? changelog, string? message) = await load;

        // The launcher was reopened, or the user moved to another tab while this
        // repo's notes were coming back — a stale result must not blank that tab.
        if (opening != _changelogOpening || ChangelogTabIndex != (int)kind)
        {
            // A stale result leaves the loading flag alone. The current tab's own load clears it.
            return;
        }

        Changelog = changelog;
        ChangelogMessage = message;
        IsLoadingChangelog = false;
    }

    private async Task<(ChangelogDocument? Changelog, string? Message)> FetchChangelogAsync(ChangelogKind kind)
    {
        var url = kind == ChangelogKind.Runtime ? LauncherEndpoints.RuntimeChangelog : LauncherEndpoints.LauncherChangelog;
        try
        {
            var document = ChangelogDocument.Parse(await _api.GetTextAsync(url));
            // A document without a single entry shows the message instead of an empty list.
            return document.Entries.Count == 0 ? (null, NoChangelogPublished) : (document, null);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // A 404 means nothing has been published. It shows the NoChangelogPublished message
            // rather than an error.
            return (null, NoChangelogPublished);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Other HTTP failures and timeouts are logged and reported as unreachable. Any other
            // exception, including one from Parse, reaches the caller.
            Log.BeginSection("Changelog");
            Log.Append($"{url} could not be fetched: {ex.Message}");
            return (null, ChangelogUnreachable);
        }
    }

    [RelayCommand]
    private void CloseChangelog() => CloseModal();

    [RelayCommand]
    private void TogglePreviousChangelogs() => ShowPreviousChangelogs = !ShowPreviousChangelogs;

    // ---- Install verification commands ----

    [RelayCommand]
    private void CancelInstall()
    {
        // Cancelling also hides any verification result left over from an earlier check.
        CloseModal();
        ShowVerifyResult = false;
    }

    private void UpdateInstallSizeEstimate()
    {
        if (_currentManifest == null)
        {
            InstallSizeEstimate = "";
            return;
        }

        // Required files always count. Optional files count only when they name a group the user
        // has enabled. The ?. also covers EnabledGroups returning null.
        HashSet<string> enabledGroups = EnabledGroups();
        long bytes = _currentManifest.Files
            .Where(f => !f.Optional || (f.Group != null && enabledGroups?.Contains(f.Group) == true))
            .Sum(f => f.Size);

        // For example, 1,610,612,736 bytes is 1.5 GB and shows "Estimated download: 1.5 GB".
        // 524,288,000 bytes is below 1 GB and shows "Estimated download: 500 MB".
        double gb = bytes / 1024.0 / 1024.0 / 1024.0;
        InstallSizeEstimate = gb >= 1.0
            ? $"Estimated download: {gb:F1} GB"
            : $"Estimated download: {bytes / 1024.0 / 1024.0:F0} MB";
    }

    // ---- Reset App commands ----

    public void ShowResetAppModal()
    {
        ResetStatusTitle = "Reset App?";
        ResetStatusMessage = "This will sign you out and clear your launcher preferences " +
            "(update mode, Discord, auto-login, etc.). Your install location and optional packs " +
            "are kept, so you won't re-download the client. Game files on disk are untouched.";
        // Clearing the busy flag makes a reopened modal start in its confirm state.
        IsResetting = false;
        OpenModal(ModalType.ResetApp);
    }

    [RelayCommand]
    private void ResetAppCancel()
    {
        CloseModal();
    }

    [RelayCommand]
    private async Task ResetAppConfirm()
    {
        if (ActiveModal != ModalType.ResetApp)
        {
            return;
        }

        IsResetting = true;
        ResetStatusTitle = "Resetting...";
        ResetStatusMessage = "Clearing settings and credentials";
        // The short pause keeps the "Resetting..." status on screen before the work starts.
        await Task.Delay(500);

        try
        {
            await _account.SignOutAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or OidcProtocolException)
        {
            // Clearing credentials is what sign-out does locally — a network failure
            // is no reason to keep them, so sign-out still counts as succeeded.
        }

        string appDir = AppDataDirectory;

        try
        {
            AppSettings current = _settings.Load();
            // A new AppSettings starts from its defaults. Only the listed machine-local fields
            // carry over, so the other preferences return to those defaults.
            AppSettings cleared = new()
            {
                InstallPath = current.InstallPath,
                OptionalGroups = current.OptionalGroups,
                ActiveGame = current.ActiveGame,
                RuntimeSource = current.RuntimeSource,
                LocalRuntimePath = current.LocalRuntimePath,
                LocalProjectPath = current.LocalProjectPath,
            };

            // The validated host disc path survives a reset, like the other machine-local picks.
            foreach (GameInfo game in GameCatalog.All)
            {
                // Each game's per-game settings copy across only the disc image path.
                cleared.For(game.Id).DiscImagePath = current.For(game.Id).DiscImagePath;
            }

            _settings.Save(cleared);
        }
        catch
        {
            // If loading or saving fails, the settings file is deleted so the restart begins from
            // defaults. A failed delete is ignored.
            try { File.Delete(Path.Combine(appDir, "settings.json")); } catch { }
        }

        // Download state is always removed, so the restarted launcher has no recorded current
        // version. Errors are swallowed, as in each file step here.
        try { File.Delete(Path.Combine(appDir, "download-state.json")); } catch { }

        // Leave a reset marker so the fresh launcher opens straight on the
        // onboarding wizard - a reset's whole point is asking the setup
        // questions again, which auto-update would otherwise skip past
        // before the user sees the page.
        try { File.WriteAllText(Path.Combine(appDir, "reset"), ""); } catch { }

        // After a one-second pause showing "Restarting...", RestartLauncher is called.
        ResetStatusMessage = "Restarting...";
        await Task.Delay(1000);
        RestartLauncher();
    }
}
