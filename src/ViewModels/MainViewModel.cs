using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Services;
using BrabeVio.Services.Account;
using BrabeVio.Services.Import;
using BrabeVio.Services.Modes;
using BrabeVio.Services.Session;

namespace BrabeVio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private readonly IApiService _api;
    private readonly IGameService _game;
    private readonly ISettingsService _settings;
    private readonly IDownloadService _download;
    private readonly IDiscordService _discord;
    private readonly IAccountSession _account;
    private readonly IToastService _toast;

    // ── Install/download state ──

    [ObservableProperty] private bool _isDownloading;

    [ObservableProperty] private bool _isPaused;

    // Per-install cancellation.
    private CancellationTokenSource? _downloadCts;

    [ObservableProperty] private bool _isChecking;

    // --- Modal System ---

    [ObservableProperty] private ModalType? _activeModal;

    // --- Changelog ---

    [ObservableProperty]
    private bool _isLoadingChangelog;

    [ObservableProperty]
    private ChangelogDocument? _changelog;

    [ObservableProperty]
    private bool _showPreviousChangelogs;

    [ObservableProperty]
    private int _changelogTabIndex;

    [ObservableProperty]
    private string? _changelogMessage;

    public const string NoChangelogPublished = "No changelog published for this version yet";
    public const string ChangelogUnreachable = "The changelog could not be fetched. The launcher log has the reason.";

    private int _changelogOpening;

    [ObservableProperty]
    private ChangelogEntry? _whatsNewEntry;

    // --- Verify / reset ---

    [ObservableProperty]
    private bool _isVerifyingInstall;

    [ObservableProperty]
    private bool _showVerifyResult;

    [ObservableProperty]
    private int _verifyFilesToDownload;

    [ObservableProperty]
    private bool _isResetting;

    private List<ManifestFile>? _pendingUpdates;
    private ClientManifest? _currentManifest;

    private SettingsViewModel? _settingsVm;

    // Whether the game session is live.
    [ObservableProperty]
    private bool _isGameRunning;
    /// <summary>When the tracked game session started.</summary>
    private DateTime? _gameSessionStartUtc;

    /// <summary>Which game the launcher started.</summary>
    private GameId? _sessionGame;

    /// <summary>The disc import, owned by the launcher rather than the page.</summary>
    private readonly IDiscImportRunner _importRunner;

    /// <summary>The cutscene-upscale helper the upscale modal runs through.</summary>
    private readonly ICutsceneUpscaleRunner _upscaler;

    /// <summary>The per-purpose logs: the bar's log is the active register's only.</summary>
    private readonly ILauncherLogs _logs;
    /// <summary>The running game's log, pinned at track time.</summary>
    private ILauncherLog _runningGameLog = null!;

    /// <summary>The game data store the uninstall removes through.</summary>
    private readonly IGameDataService _gameData;

    /// <summary>The build stamp store.</summary>
    private readonly IBuildStampStore _stamps;

    /// <summary>True while the uninstall runs; disables the modal's buttons.</summary>
    [ObservableProperty]
    private bool _isUninstallingGame;

    // Which game the open uninstall modal is asking to remove.
    private GameId? _uninstallGame;

    /// <summary>The session-upload persistence.</summary>
    private readonly ISessionUploader _sessionUploads;

    /// <summary>Which presence switch owns Discord.</summary>
    private bool _presenceFollowsSettings = true;
    /// <summary>The launcher's last presence intent.</summary>
    private bool _presenceOn;

    /// <summary>The upscale replacement: upscaled copies behind the intact originals.</summary>
    private readonly ICutsceneUpscaleService? _upscale;
    /// <summary>The optional tool pack directories the upscale uses.</summary>
    private readonly IToolPackService _tools;
    private GameId? _upscaleGame;

    /// <summary>True while the sync is applying the persisted upscale setting.</summary>
    private bool _syncingUpscale;

    // The game the open modal is removing the upscale for.
    private GameId? _removeUpscaleGame;

    [ObservableProperty] private bool _removeUpscaleCutscenes;

    /// <summary>True only after a part replacement's upscaled copies exist (drives the restore modal's offer).</summary>
    [ObservableProperty] private bool _hasUpscaledCutscenes;

    private readonly ILauncherUpdater _updater;

    /// <summary>The crash/freeze monitor.</summary>
    private readonly ISessionMonitor _session;

    private readonly SessionPresence _presence;

    private LauncherUpdate? _launcherUpdate;

    // Number of files an install would download/overwrite, surfaced in the overwrite confirm modal.
    [ObservableProperty]
    private int _overwriteFileCount;

    private bool _overwriteConfirmed;

    // Which register the current/last bar action runs in (null before any).
    private bool? _runIsInstall;

    [ObservableProperty]
    private bool _isOffline;

    // Set from the verify callback's (done, total).
    private (int done, int total)? _verifyProgress;

    // The error text of the last failed install/update.
    private string? _downloadErrorMessage;

    private string? _lastCheckedVersion;

    private bool _quickModeEmptyWarned;

    internal const int RuntimeDownloadConcurrency = 1;

    private bool _signInOverSetup;

    private string? _barRunningFor;

    private CancellationTokenSource? _manualCheckReenableCts;

    /// <summary>
    /// Thresholds for a large redownload: three quarters of the files, or 5 GiB (5 × 1024³ bytes).
    /// </summary>
    private const double LargeRedownloadFractionThreshold = 0.75;
    private const long LargeRedownloadByteThreshold = 5368709120L;

    // --- First-run onboarding flow ---

    [ObservableProperty]
    private OnboardingStep _onboardingStep;

    [ObservableProperty]
    private bool _onboardingIsFreshInstall;

    [ObservableProperty]
    private bool _pendingInstallPathError;

    [ObservableProperty]
    private bool _pendingInstallPathWarning;

    [ObservableProperty]
    private bool _pendingAutoLogin;

    [ObservableProperty]
    private bool _pendingDiscordPresence;

    [ObservableProperty]
    private bool _pendingAutoUpdate;

    public SidebarViewModel Sidebar { get; }
    public SignInViewModel SignIn { get; }
    public OnboardingAccountViewModel OnboardingAccount { get; }

    public string LauncherVersion => "v" + BuildVersion.Current;

    // Author from the assembly's [AssemblyCompany] attribute; empty when absent.
    public string LauncherAuthor
    {
        get
        {
            var attr = typeof(MainViewModel).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
            // Only a non-empty Company value counts; a missing attribute or an empty one both give
            // "".
            return attr.Length > 0 && attr[0] is System.Reflection.AssemblyCompanyAttribute company && !string.IsNullOrEmpty(company.Company)
            ? company.Company
            : "";
        }
    }

    /// <summary>
    /// Directional verify label: records the verify callback's (done, total) and refreshes the
    /// bottom bar. Empty and final reports are ignored.
    /// </summary>
    private IProgress<(int done, int total, string currentFile)> BuildVerifyProgress()
    {
        return new Progress<(int done, int total, string currentFile)>(p =>
        {
            // Reports with no total, or with done at or past total, are dropped so the bar keeps
            // its last mid-run fraction instead of showing 0/0 or a finished count while the
            // verify is still wrapping up.
            if (p.total <= 0 || p.done >= p.total)
            {
                return;
            }

            // Stored before the refresh because UpdateBottomBar reads _verifyProgress to build the
            // label; Progress<T> posts this callback to the capturing context, so it runs on the
            // UI thread when the method is called from there.
            _verifyProgress = (p.done, p.total);
            UpdateBottomBar();
        });
    }

    internal Task ChangelogLoad => _changelogLoad;

    public ChangelogEntryViewModel? CurrentChangelogEntry { get; private set; }

    /// <summary>Whether the "What's new" card shows.</summary>
    public bool WhatsNewVisible => WhatsNewEntry is not null;

    /// <summary>The card heading: "What's new in v7.0.0".</summary>
    public string WhatsNewTitle => WhatsNewEntry is null
        ? ""
        : $"What's new in v{WhatsNew.Normalize(WhatsNewEntry.Version)}";

    /// <summary>
    /// The card body's prose lines: the entry's changes, each with its scope, capped at four.
    /// Empty when there is no entry.
    /// </summary>
    public IReadOnlyList<string> WhatsNewLines
    {
        get
        {
            var entry = WhatsNewEntry;
            // At most four lines, each the change's scope (when it has one) and its text; a null
            // entry yields an empty list rather than null so bindings never see null.
            return entry?.Changes
                    .Take(4)
                    .Select(c => c.Lead is null ? c.Text : $"{c.Lead} {c.Text}")
                    .ToList()
                ?? [];
        }
    }

    /// <summary>
    /// Loads the "What's new" card when its version has not been dismissed: the launcher's
    /// changelog, read from the server.
    /// </summary>
    public async Task LoadWhatsNewAsync()
    {
        string seen = _settings.Load().LastSeenChangelogVersion;
        // Both sides are normalized so a stored "7.0.0" and the "v7.0.0" display string compare
        // equal; when they match, the card stays hidden and no request is made.
        if (WhatsNew.Normalize(seen) == WhatsNew.Normalize(LauncherVersion))
        {
            return;
        }

        try
        {
            string document = await _api.GetTextAsync(LauncherEndpoints.LauncherChangelog);
            // WhatsNew.For gets the last seen version as well as the current one, so the entry
            // chosen depends on what was already dismissed; a null result hides the card.
            WhatsNewEntry = WhatsNew.For(LauncherVersion, seen, ChangelogDocument.Parse(document));
        }
        catch (Exception ex) when (
            ex is
            HttpRequestException
            or TaskCanceledException)
        {
            WhatsNewEntry = null;
        }
    }

    /// <summary>The card's close (×): the card goes away and the remembered version moves.</summary>
    [RelayCommand]
    private void DismissWhatsNew()
    {
        AppSettings settings = _settings.Load();
        // The normalized current version is stored, the same form LoadWhatsNewAsync compares
        // against, so the card stays closed on later starts until the launcher version changes.
        settings.LastSeenChangelogVersion = WhatsNew.Normalize(LauncherVersion);
        _settings.Save(settings);
        // The cached settings are replaced with the saved copy so the members that read
        // _appSettings, such as Log and LogTitle, see the same state that was written.
        _appSettings = settings;
        WhatsNewEntry = null;
    }

    /// <summary>The previous builds' changelog cards above the active one.</summary>
    public List<ChangelogEntryViewModel>? PreviousChangelogEntries { get; private set; }

    /// <summary>Whether an install must be preceded by sign-in; currently never.</summary>
    internal static bool InstallNeedsSignIn => false;

    /// <summary>The active game's per-purpose log.</summary>
    public ILauncherLog Log => _logs.For(_appSettings.ActiveGame);

    /// <summary>Header of the overlay, per the active game's tab: "Valrelio & Daxter log", "Valrelio X log".</summary>
    public string LogTitle => GameCatalog.Get(_appSettings.ActiveGame).ShortTitle + " log";

    /// <summary>
    /// Opens the destructive-uninstall dialog for one game: resolves the data folders and
    /// measures them first, so the dialog confirms a number. Refused while a game is running
    /// or an import runs.
    /// </summary>
    public void ShowUninstallGameModal(GameId game)
    {
        GameInfo info = GameCatalog.Get(game);
        // Both the tracked session flag and the game service's own check are consulted, so a game
        // started outside the launcher also blocks the uninstall.
        if (IsGameRunning || _game.IsGameRunning())
        {
            _toast.Warning("Close the game first", info.ShortTitle + " cannot be uninstalled while a game is running.");
            return;
        }
        // The null-conditional makes a null runner count as not running.
        if (_importRunner?.IsRunning is true)
        {
            _toast.Warning("Wait for the import", "An import is running.");
            return;
        }

        // Settings are reloaded rather than taken from the cache so the folders are resolved
        // against the persisted install paths.
        AppSettings settings = _settings.Load();
        _uninstallGame = game;
        _uninstallFolders = _gameData.FoldersFor(settings, game);
        // Measured before the modal opens so the confirm text states a concrete size; the same
        // folder list is what UninstallGameConfirm later removes.
        long size = _gameData.SizeOf(_uninstallFolders);

        UninstallTitle = $"Uninstall {info.ShortTitle}?";
        // The disc image, the saves and the runtime stay as they are.
        string area = _uninstallFolders.Count == 0
            ? "No data folders were found; only the launcher's import record is cleared."
            : $"This removes {ByteFormat.Format(size)} in:{Environment.NewLine}{string.Join(Environment.NewLine, _uninstallFolders)}";
        UninstallMessage = area + Environment.NewLine + Environment.NewLine +
            "The disc image and your saves stay, and the runtime is untouched. Import the disc again to play.";
        // Reset in case a previous uninstall left the modal's buttons disabled.
        IsUninstallingGame = false;
        OpenModal(ModalType.UninstallGame);
    }

    /// <summary>The uninstall modal's cancel button.</summary>
    [RelayCommand]
    private void UninstallGameCancel()
    {
        CloseModal();
    }

    /// <summary>The uninstall modal's confirm button: removes the data and clears the import record.</summary>
    [RelayCommand]
    private async Task UninstallGameConfirm()
    {
        // Guards against a stale invocation: the confirm only acts while this modal is open and a
        // game was chosen by ShowUninstallGameModal.
        if (ActiveModal != ModalType.UninstallGame || _uninstallGame is not { } game)
        {
            return;
        }

        string title = GameCatalog.Get(game).ShortTitle;
        // Set before the removal so the modal's buttons are disabled for the whole delete.
        IsUninstallingGame = true;
        try
        {
            await _gameData.RemoveAsync(_uninstallFolders);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CloseModal();
            _toast.Error($"Could not uninstall {title}", ex.Message);
            return;
        }

        // The import record goes with the data, so the tab reads as never imported again.
        AppSettings settings = _settings.Load();
        GameSettings saved = settings.For(game);
        saved.ImportedAtUtc = null;
        saved.ImportedDiscPath = null;
        _settings.Save(settings);
        _appSettings = settings;

        CloseModal();
        _toast.Success($"{title} uninstalled", "Import the disc again to play.");
        // Refreshed last, after the import record is cleared and the cache replaced, so the bar
        // reflects the game as not imported.
        UpdateBottomBar();
    }
}
