using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Services;
using BrabeVio.Services.Import;
using BrabeVio.Services.InGame;
using BrabeVio.Services.Session;
using Microsoft.Win32;

namespace BrabeVio.ViewModels;

/// <summary>
/// The page for the selected game. Its launch settings are read from and written to that
/// game's own slot, never to a global preset shared by every game.
/// </summary>
public partial class GameViewModel : ViewModelBase
{
    private readonly ISettingsService _settings;
    private readonly IGameService _game;
    private readonly IDiscImportRunner _runner;
    private readonly ISessionMonitor _session;
    private readonly IBuildStampStore _stamps;
    private bool _loading;

    public GameViewModel(
        ISettingsService settings,
        IGameService game,
        IDiscImportRunner runner,
        IGameRuntimeSettings? runtimeSettings = null,
        ISessionMonitor? session = null,
        IBuildStampStore? stamps = null)
    {
        _session = session;
        _stamps = stamps ?? new BuildStampStore();
        // With no store given, the editor gets a placeholder that reports nothing available and
        // throws on save.
        InGame = new(runtimeSettings ?? new NoRuntimeSettings());
        _settings = settings;
        _game = game;
        _runner = runner;

        // The import properties are computed from the runner, so every runner change is announced
        // again here.
        _runner.PropertyChanged += (_, _) => NotifyImportAvailability();
        // A finished run changes the imported data and status, so the page reloads.
        _runner.Completed += _ => Load();
        _settings.SettingsChanged += OnSettingsChanged;
        // The launched game's settings are locked while it runs. Lock the whole group.
        _game.GameRunningChanged += _ => OnSettingsChanged();

        // The live session line follows the session monitor.
        if (_session != null)
            _session.PropertyChanged += (_, _) => OnSessionChanged();
    }

    private void OnSessionChanged()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Events can arrive off the UI thread, so the refresh is marshalled to the dispatcher.
        // With no Application, as in tests, it runs directly.
        if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.Invoke(RefreshSession);
        else RefreshSession();
    }

    private void RefreshSession()
    {
        var session = _session;
        // Live only when the monitor follows a game and that game is the one on this page.
        IsSessionLive = session != null && session.IsFollowing && session.Game == Info.Id;
        SessionLine = IsSessionLive ? SessionText.Live(_session!.Status, _session.Elapsed) : "";
    }

    private void OnSettingsChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.Invoke(Load);
        else Load();
    }

    /// <summary>
    /// Short title of the running game, or null when none runs. It is a plain field, so a change to
    /// it is announced through NotifyImportAvailability.
    /// </summary>
    private string? _runningName;

    /// <summary>Which game this page is about. Set by Load.</summary>
    [ObservableProperty] private GameInfo _info = GameCatalog.Get(GameId.ValrelioX);
    [ObservableProperty] private bool _isRemastered;
    [ObservableProperty] private bool _debugMode;
    [ObservableProperty] private string _extraLaunchArgs = "";
    [ObservableProperty] private string? _discImagePath;
    [ObservableProperty] private string _commandLine = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _runtimeInstalled;
    [ObservableProperty] private string _lastPlayedText = "";
    [ObservableProperty] private string _savesPath = "";
    [ObservableProperty] private bool _savesFolderExists;
    [ObservableProperty] private bool _extractorAvailable;
    [ObservableProperty] private string _importedText = "";
    [ObservableProperty] private bool _debugToolingAvailable;
    [ObservableProperty] private bool _hasData;

    /// <summary>The In-Game Settings editor for the selected game.</summary>
    public InGameSettingsViewModel InGame { get; }

    /// <summary>Shows this game is the one being followed.</summary>
    [ObservableProperty] private bool _isSessionLive;

    /// <summary>The live session line, empty when this game is not being followed.</summary>
    [ObservableProperty] private string _sessionLine = "";

    /// <summary>Total play time for this game.</summary>
    [ObservableProperty] private string _playTimeText = "";

    /// <summary>A summary of the last session of this game.</summary>
    [ObservableProperty] private string _lastSessionText = "";

    /// <summary>Raised to ask for this game to be uninstalled.</summary>
    public System.Action<GameId>? RequestUninstall { get; set; }

    /// <summary>Why an action is blocked while a game is running.</summary>
    private string GameRunningReason => $"{_runningName} is running.";

    public bool CanUninstall => HasData && !_runner.IsRunning && _runningName == null;
    /// <summary>
    /// Checked in the same order as CanUninstall. Empty exactly when uninstall is allowed.
    /// </summary>
    public string UninstallBlockedReason => _runningName != null ? GameRunningReason
                                          : _runner.IsRunning    ? RunningReason
                                          : !HasData             ? "Nothing imported for this game."
                                          : "";

    private string RunningReason => _runner.Kind == ImportRunKind.Rebuild
                                         ? "A rebuild is running."
                                         : "An import is running.";

    // ----- Import state. Read from the runner, which owns the single run. --------

    /// <summary>Whether the run in flight is for the game this page shows.</summary>
    public bool IsImporting => _runner.IsRunning && _runner.Game?.Id == Info.Id;

    /// <summary>Which phase the run is in. Only meaningful while importing.</summary>
    public string ImportStageText => IsImporting
        ? (_runner.Kind == ImportRunKind.Rebuild ? $"Rebuilding for {_runner.RebuildPurpose}. {_runner.StageText}" : _runner.StageText)
        : "";

    /// <summary>The newest line of the run's output, shown under the stage as it goes.</summary>
    public string ImportLastLine => IsImporting ? _runner.LastLine : "";

    /// <summary>Whether Import can start, and why it cannot.</summary>
    public bool CanImport => !_runner.IsRunning
                             && _runningName == null
                             && ExtractorAvailable
                             && !string.IsNullOrWhiteSpace(DiscImagePath);

    /// <summary>
    /// Mirrors CanImport in order. The first reason that applies is the one shown, and it is empty
    /// when import can start.
    /// </summary>
    public string ImportBlockedReason => _runningName != null     ? GameRunningReason
                                       : _runner.IsRunning        ? RunningReason
                                       : !ExtractorAvailable      ? "No extractor.exe next to the runtime. Install or build the tools first."
                                       : string.IsNullOrWhiteSpace(DiscImagePath) ? "Choose the disc image first."
                                       : "";

    private void NotifyImportAvailability()
    {
        OnPropertyChanged(nameof(IsImporting));
        OnPropertyChanged(nameof(ImportStageText));
        OnPropertyChanged(nameof(ImportLastLine));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(ImportBlockedReason));
        OnPropertyChanged(nameof(CanUninstall));
        OnPropertyChanged(nameof(UninstallBlockedReason));
        ImportCommand.NotifyCanExecuteChanged();
        UninstallCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Load from settings without writing anything back.</summary>
    public void Load()
    {
        // Assigning the properties below fires their change handlers, which call Persist. This
        // flag makes Persist skip them so a load never writes back what it just read.
        _loading = true;
        try
        {
            var settings = _settings.Load();

            // Identity first: everything else below describes this game.
            var id = settings.ActiveGame;
            var perGame = settings.For(id);
            Info = GameCatalog.Get(id);

            // From the selected game's own settings, never from some other game and never from a drifted global.
            IsRemastered = perGame.Preset == GamePreset.Remastered;
            DebugMode = perGame.DebugMode;
            ExtraLaunchArgs = perGame.ExtraLaunchArgs;
            DiscImagePath = perGame.DiscImagePath;
            // The global debug switch, unlike DebugMode, which is kept per game.
            DebugToolingAvailable = settings.Debug.Enabled;

            RuntimeInstalled = _game.IsClientInstalled(settings.RuntimeDirectory);
            // Whether the extractor is there, not whether an import is in flight.
            ExtractorAvailable = _runner.IsExtractorAvailable(settings.RuntimeDirectory);
            HasData = GameLibraryProbe.HasData(settings, Info);
            // A rebuild is only checked for when the runtime is installed and there is imported
            // data. Otherwise there is nothing to rebuild.
            var rebuildScope = RuntimeInstalled && HasData
                ? GameLibraryProbe.RebuildFor(settings, Info, _stamps)
                : RebuildScope.None;

            // One status line for the install, import and rebuild state.
            StatusText = GameLibraryProbe.Describe(GameLibraryProbe.Compute(RuntimeInstalled, HasData, rebuildScope));
            LastPlayedText = GameTileViewModel.FormatLastPlayed(perGame.LastPlayedUtc, System.DateTime.UtcNow);
            PlayTimeText = GameTileViewModel.FormatPlayTime(perGame.PlayTimeSeconds);
            LastSessionText = SessionText.Summary(perGame.LastSession);
            ImportedText = FormatImported(perGame);

            CommandLine = GameService.FormatCommandLine(GameLaunchRequest.From(settings, id));

            // The path and whether it is there.
            SavesPath = SavesPathFor(Info);
            SavesFolderExists = Directory.Exists(SavesPath);

            // Lock the whole group, not one button.
            // Name the right game. The active one may not be the one running.
            var running = _game.IsGameRunning();
            // If the service gives no running game, the active game's title is shown instead.
            _runningName = running ? GameCatalog.Get(_game.RunningGame ?? id).ShortTitle : null;
            // The editor is locked only when the running game is this one. Another game running
            // leaves it editable.
            InGame.Load(id, settings.Debug.Enabled, running && _game.RunningGame == id, HasData);
            RefreshSession();
        }
        finally
        {
            _loading = false;
        }
        // Called after the flag is cleared. _runningName is a plain field, so the import and
        // uninstall properties that read it would not refresh on their own.
        NotifyImportAvailability();
    }

    /// <summary>
    /// Loads synchronously and returns a completed task, so the window can treat every tab alike.
    /// </summary>
    public Task LoadAsync()
    {
        Load();
        return Task.CompletedTask;
    }

    /// <summary>Where the game keeps its saves. Under Roaming AppData, like the config.</summary>
    public static string SavesPathFor(GameInfo info) => Path.Combine(
        GameRuntimeSettingsService.GameFolderIn(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), info),
        "saves", info.SaveFolder);

    /// <summary>When and from what the assets were imported, or that they were not.</summary>
    public static string FormatImported(GameSettings perGame)
    {
        if (perGame.ImportedAtUtc is not { } when) return "Not imported by the launcher.";
        // Only the file name is shown, not the full path.
        var from = perGame.ImportedDiscPath is null ? "" : " from " + Path.GetFileName(perGame.ImportedDiscPath);
        // Stored in UTC, shown in local time as day, short month, year and 24-hour time.
        return $"Imported {when.ToLocalTime():d MMM yyyy, HH:mm}{from}.";
    }

    /// <summary>
    /// Change this game's settings and save them. They stay in this game's slot; switching back restores them.
    /// </summary>
    private void Persist(System.Action<GameSettings> mutate)
    {
        // Skipped while Load is filling in the properties, so reading settings never saves them.
        if (_loading) return;
        // Reloads the settings before each change, so the save keeps whatever another part of the
        // launcher wrote since this page last loaded.
        var all = _settings.Load();
        // Writes to the slot of the game this page shows, not to whatever settings.ActiveGame says
        // now.
        mutate(all.For(Info.Id));
        _settings.Save(all);
        // Rebuilt from the saved settings so the shown command line matches what was just written.
        CommandLine = GameService.FormatCommandLine(GameLaunchRequest.From(all, Info.Id));
    }

    [RelayCommand]
    private void BrowseDiscImage()
    {
        var dlg = new OpenFileDialog
        {
            Title = $"Choose the {Info.ShortTitle} disc image",
            Filter = "Disc images (*.iso)|*.iso|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog() == true) DiscImagePath = dlg.FileName;
    }

    [RelayCommand]
    private void OpenSavesFolder()
    {
        // Does nothing when the folder does not exist. It is only checked at click time.
        if (!Directory.Exists(SavesPath)) return;
        // The path is quoted so a folder with spaces reaches explorer.exe as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{SavesPath}\"") { UseShellExecute = true });
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task Import()
    {
        // Checked again because a command can be executed without its CanExecute being consulted.
        if (!CanImport) return;

        // The runner reports through its own properties; IsImporting and the stage text
        // are computed from it, so the page picks the run up with no wiring of its own.
        await _runner.StartAsync(Info.Id);
    }

    [RelayCommand]
    private void CancelImport() => _runner.Cancel();

    [RelayCommand(CanExecute = nameof(CanUninstall))]
    private void Uninstall()
    {
        if (!CanUninstall) return;
        RequestUninstall?.Invoke(Info.Id);
    }

    /// <summary>
    /// IsImporting compares the run's game with Info.Id, so a new Info can flip it.
    /// </summary>
    partial void OnInfoChanged(GameInfo value) => NotifyImportAvailability();

    partial void OnIsRemasteredChanged(bool value)
    {
        // Turning Remastered off stores the enum's default value, not a named preset.
        Persist(g => g.Preset = value ? GamePreset.Remastered : default);
    }

    partial void OnDebugModeChanged(bool value)
    {
        Persist(g => g.DebugMode = value);
    }

    partial void OnExtraLaunchArgsChanged(string value)
    {
        // A null value is stored as an empty string.
        Persist(g => g.ExtraLaunchArgs = value ?? "");
    }

    partial void OnDiscImagePathChanged(string? value)
    {
        // A blank path is stored as null and any other is trimmed. The property itself keeps the
        // text as typed.
        Persist(g => g.DiscImagePath = string.IsNullOrWhiteSpace(value) ? null : value.Trim());
        // CanImport depends on the path, so the import state is announced again.
        NotifyImportAvailability();
    }

    partial void OnExtractorAvailableChanged(bool value) => NotifyImportAvailability();

    partial void OnHasDataChanged(bool value) => NotifyImportAvailability();

    /// <summary>
    /// Stands in when no runtime settings store is given: nothing is available and nothing can be saved.
    /// </summary>
    private sealed class NoRuntimeSettings : IGameRuntimeSettings
    {
        public string RootFor(GameId game) => "";

        public bool IsAvailable(GameId game) => false;

        public BrabeVio.Models.InGame.InGameSettings Load(GameId game) => null!;

        public void Save(BrabeVio.Models.InGame.InGameSettings settings)
            => throw new System.InvalidOperationException(
                $"Expected a runtime settings store; observed the placeholder, which cannot save.");
    }
}
