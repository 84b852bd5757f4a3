using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Modes;
using BrabeVio.Services;
using Account = BrabeVio.Services.Account;
using Import = BrabeVio.Services.Import;
using Modes = BrabeVio.Services.Modes;
using Session = BrabeVio.Services.Session;

namespace BrabeVio.ViewModels;

/// <summary>
/// The model behind the main window: the games, the settings behind its pages,
/// and the commands those pages are bound to.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
	/// <summary>The footer: progress text, the primary action and the log button.</summary>
	public BottomBarViewModel BottomBar { get; } = new();

	[ObservableProperty]
	private string _updatePromptText = "";

	private readonly Dictionary<ChangelogKind, Task<(ChangelogDocument? Changelog, string? Message)>>
		_changelogTabs = [];

	private Task _changelogLoad = Task.CompletedTask;

	/// <summary>The game-library folder the install dialog would use.</summary>
	[ObservableProperty]
	private string _installDialogPath = new AppSettings().InstallPath;

	[ObservableProperty]
	private string _installSizeEstimate = "";

	/// <summary>Result banner for the verify-files modal.</summary>
	[ObservableProperty]
	private string _verifyStatus = "";

	[ObservableProperty]
	private string _verifyResultText = "";

	[ObservableProperty]
	private string _verifyingInstallStatus = "";

	// ---- reset the launcher, behind a confirmation ----
	[ObservableProperty]
	private string _resetStatusTitle = "Reset App?";

	[ObservableProperty]
	private string _resetStatusMessage = "";

	private AppSettings _appSettings = new();

	// ---- injectable seams ----

	/// <summary>Wall clock (UTC); the session's timing math asks this, never DateTime.UtcNow.</summary>
	internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

	/// <summary>The install-location rules.</summary>
	internal Func<string, InstallPathValidation> PathValidator { get; set; } =
		InstallPathValidator.Validate;

	/// <summary>Where the app's own data lives (logs); overridden by tests.</summary>
	internal string AppDataDirectory { get; set; } = LauncherDataFolder.Root;

	/// <summary>Starts a fresh launcher process and closes this one.</summary>
	internal Action RestartLauncher { get; set; } = () => {
		// A missing process path still shuts down, without starting a new instance.
		if (Environment.ProcessPath is { } path) Process.Start(path);
		System.Windows.Application.Current?.Shutdown();
	};

	// ---- uninstall the launcher from AddOrRemovePrograms (ARP) ----

	[ObservableProperty]
	private string _uninstallTitle = "";

	[ObservableProperty]
	private string _uninstallMessage = "";

	private IReadOnlyList<string> _uninstallFolders = Array.Empty<string>();

	/// <summary>Asks for the game's disc image, starting in the folder of the current one.</summary>
	internal Func<GameInfo, string, string?> PickDiscImage { get; set; } = (info, current) => {
		var dialog = new Microsoft.Win32.OpenFileDialog {
			Title = $"Choose the {info.ShortTitle} disc image",
			Filter = "Disc images (*.iso)|*.iso|All files (*.*)|*.*",
			CheckFileExists = true,
		};

		string? currentDir = string.IsNullOrWhiteSpace(current)
			? null
			: Path.GetDirectoryName(current);

		if (currentDir is not null && Directory.Exists(currentDir)) {
			dialog.InitialDirectory = currentDir;
		}

		return dialog.ShowDialog() == true ? dialog.FileName : null;
	};

	/// <summary>The last session POST started. Completed by default.</summary>
	internal Task SessionPosting { get; private set; } = Task.CompletedTask;

	[ObservableProperty]
	private string _upscaleTitle = "";

	[ObservableProperty]
	private string _upscaleSummary = "";

	[ObservableProperty]
	private bool _upscaleAll = true;

	/// <summary>The clips listed in the upscale modal.</summary>
	public ObservableCollection<UpscaleClipItem> UpscaleClips { get; } = [];

	[ObservableProperty]
	private string _removeUpscaleTitle = "";

	[ObservableProperty]
	private string _removeUpscaleMessage = "";

	[ObservableProperty]
	private string _removeUpscaleCutscenesLabel = "";

	// ---- exit confirmation ----

	[ObservableProperty]
	private string _exitConfirmTitle = "";

	[ObservableProperty]
	private string _exitConfirmMessage = "";

	/// <summary>The body of the redownload notice.</summary>
	[ObservableProperty]
	private string _largeRedownloadSummary = "";

	[ObservableProperty]
	private string _pendingInstallPath = "";

	[ObservableProperty]
	private string _pendingInstallPathMessage = "";

	public MainViewModel(
		IApiService api,
		IGameService game,
		ISettingsService settings,
		IDownloadService download,
		IDiscordService discord,
		Account.IAccountSession account,
		IToastService toast,
		SidebarViewModel sidebar,
		Import.IDiscImportRunner? importRunner = null,
		ILauncherLogs? logs = null,
		Import.IGameDataService? gameData = null,
		Modes.ICutsceneUpscaleRunner? upscaler = null,
		Modes.ICutsceneUpscaleService? upscale = null,
		Modes.IToolPackService? tools = null,
		ILauncherUpdater? updater = null,
		Session.ISessionMonitor? session = null,
		Import.IBuildStampStore? stamps = null,
		Session.ISessionUploader? sessionUploads = null)
	{
		_sessionUploads = sessionUploads;
		_updater = updater;
		_stamps = stamps ?? new Import.BuildStampStore();
		_session = session;
		_upscale = upscale;
		_tools = tools;
		_api = api;
		_game = game;
		_settings = settings;
		_download = download;
		_discord = discord;
		_account = account;
		_toast = toast;
		_presence = new SessionPresence(session, discord, () => _appSettings.DiscordPresenceEnabled);
		Sidebar = sidebar;
		_gameData = gameData ?? new Import.GameDataService();
		_importRunner = importRunner;
		if (_importRunner is not null)
			_importRunner.PropertyChanged += OnImportRunnerChanged;
		_upscaler = upscaler;
		if (_upscaler is not null)
			_upscaler.PropertyChanged += OnUpscalerChanged;

		_logs = logs ?? new LauncherLogs();
		_logs.ContentChanged += changedGame => {
			// Only the active game's log affects the bar's log button.
			if (changedGame == _appSettings.ActiveGame) BottomBar.HasLog = Log.HasContent;
		};

		// The running game's own output goes to its log.
		_game.GameOutput += line => (_runningGameLog ?? Log).Append(line);

		// footer commands
		BottomBar.PrimaryActionCommand = BottomBarActionCommand;
		BottomBar.SecondaryActionCommand = BarSecondaryActionCommand;
		BottomBar.UpdateLauncherCommand = UpdateLauncherCommand;
		BottomBar.RetryConnectionCommand = RetryConnectionCommand;
		BottomBar.OpenLogCommand =  OpenLogCommand;

		// ---- account / session ----
		_account.AuthStateChanged += OnAuthStateChanged;
		Sidebar.PropertyChanged += OnSidebarPropertyChanged;
		Sidebar.LogOutRequested += () => OpenModal(ModalType.LogoutConfirm);
		Sidebar.SignInRequested += () => BeginSignIn(createAccount: false);

		SignIn = new SignInViewModel(account, toast, () => Log);

		// The setup page's compact account card. It shares `account`'s observable
		// state, so the card and the sidebar card can never disagree; it routes its
		// sign-in command here rather than owning a second sign-in flow.
		OnboardingAccount = new OnboardingAccountViewModel(
			account, OpenSignInOverSetup);

		SignIn.CloseRequested += () => {
			if (ActiveModal != ModalType.SignIn) return;

			// Sign-in opened from the setup page closes back onto that page instead of to no
			// modal.
			if (!_signInOverSetup) {
				CloseModal();
				return;
			}

			// Opened over the setup page: go back to it.
			_signInOverSetup = false;
			OpenModal(ModalType.Onboarding);
			OnboardingAccount.SignInClosed();
		};

		_settings.SettingsChanged += OnSettingsChangedOnDisk;

		// The authoritative running check.
		_game.GameRunningChanged += OnGameRunningChanged;
		_game.StartGameWatcher();
		IsGameRunning = _game.IsGameRunning();

		// The game predates this launcher instance: open a session now, stamped
		// with the real client start.
		if (IsGameRunning) {
			// A game that was already running is timed from the client's real start when the
			// watcher knows it, and from now otherwise.
			_gameSessionStartUtc = _game.RunningSinceUtc ?? UtcNow();
			_sessionGame = _game.RunningGame ?? _settings.Load().ActiveGame;
			if (_game.RunningRecord is { } backdated)
				_session?.Begin(backdated);
		}

		if (_session is not null)
			_session.PropertyChanged += OnSessionChangedForBar;
	}

	private string RunningTitle()
	{
		GameId game = _game.RunningGame ?? _sessionGame ?? _appSettings.ActiveGame;
		return GameCatalog.Get(game).ShortTitle;
	}

	/// <summary>
	/// A game process appeared or disappeared: open a session stamped with the
	/// client's real start (and POST the start), or end the session. Marshalled to
	/// the UI thread because the session's writes belong there.
	/// </summary>
	private void OnGameRunningChanged(bool isRunning)
	{
		// Game-watcher events can arrive on a background thread. Re-entering through the
		// dispatcher keeps every session field and the bar on the UI thread, so the body below
		// always runs there.
		if (System.Windows.Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess()) {
			dispatcher.Invoke(() => OnGameRunningChanged(isRunning));
			return;
		}

		// The previous value is read before it is overwritten so that only real edges act: a
		// repeated "running" never restarts the clock, and a repeated "stopped" never closes a
		// session twice.
		bool wasRunning = IsGameRunning;
		IsGameRunning = isRunning;

		if (!wasRunning && isRunning) {
			_gameSessionStartUtc = _game.RunningSinceUtc ?? UtcNow();
			// The ??= keeps a game already recorded by the constructor's backdated session, so a
			// late edge cannot relabel it with whatever game is active now.
			_sessionGame ??= _game.RunningGame ?? _settings.Load().ActiveGame;
			if (_game.RunningRecord is { } record)
				_session?.Begin(record, postStart: true);
		}
		else if (wasRunning && !isRunning) {
			// The start, game and exit time are captured and the fields cleared before the end
			// probe is awaited. A new launch during the wait then starts clean, and the finished
			// session keeps its own ends.
			DateTime? start = _gameSessionStartUtc;
			GameId game = _sessionGame ?? _appSettings.ActiveGame;
			DateTime exitUtc = UtcNow();
			_gameSessionStartUtc = null;
			_sessionGame = null;

			Task<Session.SessionEnd>? ending = _session?.EndAsync();
			// A probe that has already finished, or no session service at all, is closed
			// synchronously. GetResult cannot block here because the task is complete.
			if (ending is null || ending.IsCompleted)
				FinishSession(start, game, exitUtc, ending?.GetAwaiter().GetResult());
			else
				FinishSessionWhenRead(ending, start, game, exitUtc);
		}

		UpdateBottomBar();
	}

	/// <summary>
	/// Finishes the session once the end probe settles. The ends are decided before
	/// this runs, so the await gap cannot drift them.
	/// </summary>
	private async void FinishSessionWhenRead(
		Task<Session.SessionEnd> ending, DateTime? start, GameId game, DateTime exitUtc)
	{
		var settled = await ending;
		FinishSession(start, game, exitUtc, settled);
	}

	/// <summary>Posts every qualifying session in the store.</summary>
	private async void PostSessions()
	{
		var uploads = _sessionUploads;
		if (uploads is null) return;

		// SessionPosting is set before the await so callers such as tests can await the upload
		// already in flight.
		var task = uploads.UploadAsync();
		SessionPosting = task;
		await task;
	}

	/// <summary>Queues the finished session, then posts the store.</summary>
	private async void ReportSession(
		Session.ISessionUploader uploads,
		GameId game,
		DateTime started,
		DateTime exitUtc,
		long seconds,
		string? sid)
	{
		// Queueing and posting run as one task, so the stored session is in the queue before any
		// upload reads it.
		var task = QueueThenPostAsync(uploads, game, started, exitUtc, seconds, sid);
		SessionPosting = task;
		await task;
	}

	private static async Task QueueThenPostAsync(
		Session.ISessionUploader uploads,
		GameId game,
		DateTime started,
		DateTime exitUtc,
		long seconds,
		string? sid)
	{
		await uploads.QueueAsync(game, started, exitUtc, seconds, sid);
		await uploads.UploadAsync();
	}

	/// <summary>
	/// Closes a session on the UI thread: credit the store, POST the end, show the
	/// welcome-back toast. A launch the watcher never saw (<paramref name="start"/>
	/// null) is nothing, and nothing is posted when the session is not credited.
	/// </summary>
	private void FinishSession(DateTime? start, GameId game, DateTime exitUtc, Session.SessionEnd? end)
	{
		// A null start means the watcher never saw this launch begin, so there is nothing to time
		// or credit.
		if (start is not { } began)
			return;

		var length = Session.PlayTime.SessionLength(
			began,
			exitUtc,
			end?.MonotonicLife,
			end?.Journal);

		var settings = _settings.Load();
		var entry = settings.For(game);

		// A session that Credit refuses is dropped whole: no upload, no toast and no save of the
		// settings.
		if (!Session.PlayTime.Credit(entry, began, length, end?.Journal))
			return;

		// The upload is sent the seconds Credit stored in LastSession, not the raw length, so the
		// server and the local total agree.
		if (_sessionUploads is { } reporting)
			ReportSession(reporting, game, began, exitUtc, entry.LastSession.Seconds, end?.Journal.Sid);

		if (SessionText.ExitToast(entry.LastSession) is { } summary)
			_toast.Success("Welcome back", summary);

		// The save comes after the upload and toast have been started. Both read the entry in
		// memory, so the save does not have to finish first.
		_settings.Save(settings);
	}

	private void OnSettingsChangedOnDisk()
	{
		if (System.Windows.Application.Current?.Dispatcher is { } dispatcher &&
		    !dispatcher.CheckAccess()) {
			dispatcher.Invoke(OnSettingsChangedOnDisk);
			return;
		}

		// The settings file was changed outside this model. It is reloaded first so every refresh
		// below reads the new values.
		_appSettings = _settings.Load();
		OnPropertyChanged(nameof(Log));
		OnPropertyChanged(nameof(LogTitle));
		_settingsVm?.RefreshSnapshot();
		// The presence toggle is re-applied only once presence follows settings. Before that, a
		// settings change must not connect or shut down the Discord client.
		if (_presenceFollowsSettings)
			ApplyPresenceSetting();
		UpdateBottomBar();
		UpdateClientState();
	}

	/// <summary>
	/// Brings the Discord presence client's connection in line with the toggle: on
	/// connects and re-sends the status; off shuts it down.
	/// </summary>
	private void ApplyPresenceSetting()
	{
		bool enabled = _appSettings.DiscordPresenceEnabled;
		// Nothing happens when the toggle already matches the connection. This avoids
		// re-initialising the client, or re-sending presence, on every settings change.
		if (enabled == _presenceOn) return;

		_presenceOn = enabled;
		if (!enabled) {
			_discord.Shutdown();
			return;
		}

		_discord.Initialize();
		// A fresh connection carries no status, so the current one is sent again.
		_presence.Resend();
	}

	// ---- import bar mirroring ----

	private void OnImportRunnerChanged(object? sender, PropertyChangedEventArgs e)
	{
		var runner = _importRunner;
		if (runner is null) return;

		// Progress is mirrored on every property change while the runner is busy. The fields are
		// cleared only on the IsRunning edge below.
		if (runner.IsRunning) {
			var target = runner.Game;
			if (target is not null) {
				BottomBar.DownloadText = (runner.Kind == Import.ImportRunKind.Rebuild
						? "Rebuilding "
						: "Importing ") +
					target.ShortTitle;
				BottomBar.DownloadDetail = runner.StageText;
				BottomBar.DownloadProgress = runner.Percent;
				BottomBar.DownloadSpeed = "";
			}
		}

		if (e.PropertyName != nameof(Import.IDiscImportRunner.IsRunning)) return;

		if (!runner.IsRunning) {
			BottomBar.DownloadText = "";
			BottomBar.DownloadDetail = "";
		}
		UpdateBottomBar();
	}

	private void OnUpscalerChanged(object? sender, PropertyChangedEventArgs e)
	{
		var runner = _upscaler;
		if (runner is null) return;

		if (runner.IsRunning) {
			var target = runner.Game;
			if (target is not null) {
				BottomBar.DownloadText = (runner.Kind == Modes.CutsceneRunKind.Prepare
						? "Fetching "
						: "Upscaling ") +
					target.ShortTitle + (runner.Kind == Modes.CutsceneRunKind.Prepare ? " cutscene tools" : " cutscenes");
				BottomBar.DownloadDetail = runner.StageText;
				BottomBar.DownloadProgress = runner.Percent;
				BottomBar.DownloadSpeed = "";
			}
		}


		// The upscaler is compared against the import runner's IsRunning name. The check works
		// only because both properties have the same name.
		if (e.PropertyName != nameof(Import.IDiscImportRunner.IsRunning)) return;

		if (!runner.IsRunning) {
			BottomBar.DownloadText = "";
			BottomBar.DownloadDetail = "";
		}
		UpdateBottomBar();
	}

	// ---- import flow ----

	/// <summary>The same pick-then-import the bar's Install runs.</summary>
	public void ImportActiveGame()
	{
		ImportFromBar();
	}

	/// <summary>
	/// The bar's Install command: pick the disc image (starting where the current one
	/// already is), remember the pick, and run.
	/// </summary>
	private void ImportFromBar()
	{
		if (_importRunner is null) return;

		// Settings are reloaded before picking, so the dialog starts at the disc image saved on
		// disk.
		_appSettings = _settings.Load();
		GameId game = _appSettings.ActiveGame;

		string? iso = PickDiscImage(
			GameCatalog.Get(game), _appSettings.For(game).DiscImagePath);
		if (string.IsNullOrWhiteSpace(iso)) return;

		// A second load is made right before the save, so the saved path is written over the
		// freshest copy of the settings and not the one read before the dialog.
		var saved = _settings.Load();
		saved.For(game).DiscImagePath = iso.Trim();
		_settings.Save(saved);
		_appSettings = saved;

		_importRunner.StartAsync(game);
	}

	/// <summary>
	/// The active game's name when its data is missing, null with the data present
	/// or when no runtime is installed.
	/// </summary>
	private string? DataMissingFor()
	{
		// The "data missing" prompt is only relevant once a runtime exists. Before that,
		// installing the runtime is the step to take.
		if (!_game.IsClientInstalled(_appSettings.RuntimeDirectory)) return null;

		GameInfo game = GameCatalog.Get(_appSettings.ActiveGame);
		return GameLibraryProbe.HasData(_appSettings, game) ? null : game.ShortTitle;
	}

	/// <summary>
	/// The rebuild rule as a pure query. <see cref="RebuildScope.None"/> when there is
	/// nothing to rebuild, or no runtime or library yet for it to rebuild into.
	/// </summary>
	private RebuildScope RebuildFor(GameId game)
	{
		// No runtime or no data means there is nothing to rebuild into, so the answer is None
		// before any build stamp is read.
		if (!_game.IsClientInstalled(_appSettings.RuntimeDirectory)) return RebuildScope.None;

		var info = GameCatalog.Get(game);
		if (!GameLibraryProbe.HasData(_appSettings, info)) return RebuildScope.None;

		return GameLibraryProbe.RebuildFor(_appSettings, info, _stamps);
	}

	private string? RebuildNeededFor()
	{
		var game = _appSettings.ActiveGame;
		var scope = RebuildFor(game);
		return scope == RebuildScope.None
			? null
			: RebuildDecision.Summarize([(GameCatalog.Get(game), scope)]);
	}

	// ---- rebuilding an imported library against the runtime ----

	/// <summary>Rebuilds the active game against the current runtime, when it needs it.</summary>
	public void RebuildActiveGame()
	{
		if (_importRunner is null) return;

		_appSettings = _settings.Load();
		var game = _appSettings.ActiveGame;
		var scope = RebuildFor(game);
		if (scope == RebuildScope.None) return;

		_importRunner.RebuildForRuntimeAsync(game, scope);
	}

	/// <summary>
	/// Do the rebuild and, only if it ran to completion, launch the game. A rebuild
	/// that failed or was cancelled stops there.
	/// </summary>
	private async void RebuildThenPlay(GameId game, RebuildScope scope)
	{
		// A rebuild that returns false, because it failed or was cancelled, never launches the
		// game.
		if (_importRunner is null || !await _importRunner.RebuildForRuntimeAsync(game, scope)) return;

		_appSettings = _settings.Load();

		// Each condition is checked again after the await: the player may have switched games, the
		// data may still need work, or the game may already be running.
		if (_appSettings.ActiveGame != game
			|| RebuildFor(game) != RebuildScope.None
			// The player may have started the game by hand during the rebuild.
			|| IsGameRunning
			|| _game.IsGameRunning())
			return;

		LaunchGame();
	}

	// ---- sidebar wiring and footer state ----

	private void OnSidebarPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(SidebarViewModel.SelectedTarget)) {
			UpdateBottomBar();
		}
	}

	// ---- cutscene upscaling modal ----

	/// <summary>Clips the player wants done, not counting ones already done.</summary>
	public int UpscaleSelectedCount => UpscaleClips.Count(c => c.IsSelected && !c.IsDone);

	public bool CanConfirmUpscale => UpscaleSelectedCount > 0;

	public string UpscaleConfirmLabel =>
		UpscaleSelectedCount == UpscaleClips.Count(c => !c.IsDone)
			? "Upscale all"
			: $"Upscale {UpscaleSelectedCount}";

	/// <summary>
	/// The Setup menu's entry: plans the game's cutscenes and opens the picker. Toasts
	/// instead when the clips were never prepared or every one is already upscaled.
	/// </summary>
	public void ShowUpscaleClipsModal(GameId game)
    {
		if (_upscale is null || _upscaler is null) return;

		var info = GameCatalog.Get(game);
		CutscenePlan plan;
		try {
			plan = _upscale.Plan(_settings.Load(), game);
		}
		catch (InvalidOperationException e) {
			_toast.Error("Cutscenes not prepared", e.Message);
			return;
		}

		if (plan.Pending.Count == 0) {
			_toast.Info("Cutscenes already upscaled", $"All {plan.Clips.Count} clips are done.");
			return;
		}

		// Remembered rather than read from the sidebar when the command fires.
		_upscaleGame = game;

		UpscaleTitle = $"Upscale {info.ShortTitle} cutscenes";
		UpscaleSummary = plan.Done == 0
			? $"All {plan.Clips.Count} clips, or pick the ones you want."
			+ " Around half a minute each on a fast GPU, far longer on an integrated one."
			: $"{plan.Pending.Count} of {plan.Clips.Count} clips still to do; the done ones are skipped.";

		// The flag stops item change events from recomputing UpscaleAll while the list is being
		// rebuilt.
		_syncingUpscale = true;
		UpscaleClips.Clear();
		foreach (var clip in plan.Clips) {
			var item = new UpscaleClipItem(
				clip.Name, ByteFormat.Format(clip.SourceBytes),
				!plan.Pending.Contains(clip));
			item.PropertyChanged += (_, _) => OnUpscaleClipChanged();
			UpscaleClips.Add(item);
		}
		UpscaleAll = true;
		_syncingUpscale = false;

		RefreshUpscaleCounts();
		OpenModal(ModalType.UpscaleClips);
	}

	/// <summary>Keeps the select-all box a faithful summary of the clip boxes.</summary>
	private void OnUpscaleClipChanged()
	{
		if (_syncingUpscale) return;

		// The flag is set around this write so the UpscaleAll change does not push back into the
		// clip boxes and loop.
		_syncingUpscale = true;
		// Clips already done are left out. For example, with 3 clips pending and all 3 checked,
		// select-all reads true even if 5 others are done.
		UpscaleAll = UpscaleClips.Where(c => !c.IsDone).All(c => c.IsSelected);
		_syncingUpscale = false;

		RefreshUpscaleCounts();
	}

	private void RefreshUpscaleCounts()
	{
		OnPropertyChanged(nameof(UpscaleSelectedCount));
		OnPropertyChanged(nameof(CanConfirmUpscale));
		OnPropertyChanged(nameof(UpscaleConfirmLabel));
		UpscaleClipsConfirmCommand.NotifyCanExecuteChanged();
	}

	[RelayCommand]
	private void UpscaleClipsCancel() => CloseModal();

	/// <summary>Runs the checked clips as one session.</summary>
	[RelayCommand(CanExecute = nameof(CanConfirmUpscale))]
	private void UpscaleClipsConfirm()
	{
		// The check is repeated because the command can fire after the modal has closed or
		// changed.
		if (ActiveModal != ModalType.UpscaleClips || _upscaleGame is not { } game ||
			_upscaler is null)
			return;

		// Clips already done are filtered out again, so a checked box on a finished clip is never
		// sent to be redone.
		var chosen = UpscaleClips
			.Where(c => c.IsSelected && !c.IsDone)
			.Select(c => c.Name)
			.ToList();

		// The modal is closed before the run starts, so the bar shows the run's progress without
		// the dialog over it.
		CloseModal();
		_upscaler.StartAsync(game, chosen);
	}

	// ---- remove cutscene upscaling modal ----

	/// <summary>
	/// The Setup menu's Remove Upscaler entry: deletes the fetched tool set
	/// and the mode toggle, optionally the finished cutscenes with it.
	/// </summary>
	public void ShowRemoveUpscaleModal(GameId game)
	{
		if (_upscale is null || _tools is null) return;

		// Not while a run is in progress.
		var info = GameCatalog.Get(game);
		// Tools are not removed while a run may be using them.
		if (_upscaler?.IsRunning ?? false) {
			_toast.Warning(
				"Wait for the run",
				$"{_upscaler.Game?.ShortTitle ?? info.ShortTitle} is being worked on; cancel it first.");
			return;
		}

		var settings = _settings.Load();

		var tools = _tools.DirectoryFor(Modes.ToolPack.CutsceneUpscaler);
		long toolBytes = _gameData.SizeOf([tools]);

		int done = 0;
		// Clips that were never prepared count as 0 done rather than blocking removal of the
		// tools.
		try { done = _upscale.Plan(settings, game).Done; } catch (InvalidOperationException) { }
		var outputDir = _upscale.OutputDirectory(settings, game);
		// A game with no output folder counts as 0 bytes of cutscenes.
		long outputBytes = outputDir is null ? 0 : _gameData.SizeOf([outputDir]);

		// Remembered for the command.
		_removeUpscaleGame = game;

		RemoveUpscaleTitle = "Remove the upscaling tools?";
		RemoveUpscaleMessage =
			$"This removes {ByteFormat.Format(toolBytes)} of tools in:{Environment.NewLine}{tools}"
			+ $"{Environment.NewLine}{Environment.NewLine}"
			+ "Prepare fetches them again whenever you want the mode back. "
			+ "The mode is switched off for the game.";

		HasUpscaledCutscenes = done > 0;
		// The delete-cutscenes box is unchecked on every open, so deleting output always needs a
		// fresh opt-in.
		RemoveUpscaleCutscenes = false;
		RemoveUpscaleCutscenesLabel = done == 1
			? "Also delete the 1 upscaled cutscene (" + ByteFormat.Format(outputBytes) + ")"
			: $"Also delete the {done} upscaled cutscenes ({ByteFormat.Format(outputBytes)})";

		OpenModal(ModalType.RemoveUpscale);
	}

	[RelayCommand]
	private void RemoveUpscaleCancel() => CloseModal();
}
