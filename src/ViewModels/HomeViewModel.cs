using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Services;
using BrabeVio.Services.Import;
using BrabeVio.Services.Session;
using System.Collections.ObjectModel;
using System.Windows;

namespace BrabeVio.ViewModels;

public partial class HomeViewModel : ViewModelBase
{
    private readonly ISettingsService _settings;
    private readonly IGameService _game;
    private readonly IBuildStampStore _stamps;
    private readonly ISessionMonitor? _session;

    public ObservableCollection<GameTileViewModel> Games { get; } = [];

    [ObservableProperty] private GameTileViewModel? _active;
    [ObservableProperty] private bool _runtimeInstalled;
    [ObservableProperty] private GameTileViewModel? _hero;
    [ObservableProperty] private string? _lockReason;
    public bool IsLocked => LockReason != null;

    /// <summary>
    /// IsLocked is computed, so its change is raised by hand alongside LockReason.
    /// </summary>
    partial void OnLockReasonChanged(string? value) => OnPropertyChanged(nameof(IsLocked));

    private GameId? _liveGame;
    // While a game runs its badge stays truthful; once play ends the tile
    // welcomes back with that session, and bare for the next
    private GameId? _summaryFor;
    private LastSession? _lastSessionBefore;

    public HomeViewModel(ISettingsService settings, IGameService game,
        IBuildStampStore? stamps = null, ISessionMonitor? session = null)
    {
        _settings = settings;
        _game = game;
        _stamps = stamps ?? new BuildStampStore();
        _session = session;

        foreach (var info in GameCatalog.All)
            Games.Add(new GameTileViewModel(info));

        // Settings edits and launch/exit toggles both come through here and
        // repaint every tile.
        _settings.SettingsChanged += Refresh;
        _game.GameRunningChanged += _ => Refresh();
        // Repaints the running game's session state on its own, the library
        // probe untouched. The event may arrive off the UI thread, so hop to
        // the UI first.
        if (_session != null)
            _session.PropertyChanged += (_, _) => OnSessionChanged();
        Refresh();
    }

    private void OnSessionChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no WPF application, as in tests, this runs inline on the calling thread.
        if (dispatcher is { } d && !d.CheckAccess())
            d.Invoke(RefreshSession);
        else
            RefreshSession();
    }

    private void RefreshSession()
    {
        var followed = _session is { IsFollowing: true, Game: { } g } ? g : (GameId?)null;
        if (followed != _liveGame)
        {
            if (followed is { } start)
            {
                // A new play begins: drop the adopted session's summary and
                // keep its starting record, so the end can tell new from kept
                ClearSummary();
                // Captured before the session saves anything, so the later comparison has the
                // pre-play record to test against.
                _lastSessionBefore = _settings.Load().For(start).LastSession;
            }
            else
            {
                // Play ended: the next save is that session's record
                _summaryFor = _liveGame;
            }
            _liveGame = followed;
        }

        GameTileViewModel? liveTile = null;
        foreach (var tile in Games)
        {
            if (tile.Id == followed)
            {
                tile.ShowLive(_session!.Status, _session.Elapsed, _session.Session);
                liveTile = tile;
            }
            else tile.EndLive();
        }
        // A live session takes the hero slot over the active game.
        Hero = liveTile ?? Active;
    }

    /// <summary>
    /// Puts the just-returned session's welcome line on its tile when the
    /// status says it has been saved. Cleared before every next launch and
    /// wherever a summary wouldn't be true: another tile made active, or an
    /// app run where opening Home found nothing new to report.
    /// </summary>
    private void ApplySummary(AppSettings settings)
    {
        // Nothing has ended since the last clear, so any summary already on a tile is left alone.
        if (_summaryFor is not { } ended) return;
        var last = settings.For(ended).LastSession;
        // Counts as new only when the saved record differs from the one captured at play start in
        // start time or length, so an older session is never welcomed back as this one. With no
        // earlier record, any saved record counts.
        var text = last != null && (_lastSessionBefore == null
            || last.StartedUtc != _lastSessionBefore.StartedUtc
            || last.Seconds != _lastSessionBefore.Seconds) ? SessionText.ExitToast(last) : null;
        // Single throws unless exactly one tile carries this id. A null text clears a stale line.
        Games.Single(t => t.Id == ended).SessionSummaryText = text is null ? null : "Welcome back. " + text;
    }

    private void ClearSummary()
    {
        _summaryFor = null;
        foreach (var tile in Games) tile.SessionSummaryText = null;
    }

    /// <summary>Re-read settings, runtime presence, and library presence and repaint every tile. Cheap; called on nav entry and after edits.</summary>
    public void Refresh()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is { } d && !d.CheckAccess())
        {
            // Invoke blocks until the UI-thread pass finishes, so callers see a repainted state on
            // return.
            d.Invoke(Refresh);
            return;
        }

        var settings = _settings.Load();
        RuntimeInstalled = _game.IsClientInstalled(settings.RuntimeDirectory);

        var running = _game.IsGameRunning()
            ? _game.RunningGame ?? settings.ActiveGame
            : (GameId?)null;
        LockReason = running is { } g ? $"{GameCatalog.Get(g).ShortTitle} is running" : null;

        foreach (var tile in Games)
        {
            var hasData = GameLibraryProbe.HasData(settings, tile.Info);
            // The rebuild probe runs only when both the runtime and the game's data are present.
            // Otherwise the tile shows no rebuild.
            var scope = RuntimeInstalled && hasData
                ? GameLibraryProbe.RebuildFor(settings, tile.Info, _stamps)
                : RebuildScope.None;
            tile.Apply(settings, RuntimeInstalled, hasData, scope);
            tile.IsRunning = tile.Id == running;
            tile.LockReason = LockReason;
        }

        // Falls back to the first tile when none is active. This throws if the catalog is empty.
        Active = Games.FirstOrDefault(t => t.IsActive) ?? Games[0];
        ApplySummary(settings);
        // Runs last so Hero falls back to the Active just computed.
        RefreshSession();
    }

    // ---- navigation hooks ----

    /// <summary>Opens the game settings page scrolled to that game's block.</summary>
    public Action<GameId>? OpenGameSettings { get; set; }

    /// <summary>Opens the page on this game's addons list.</summary>
    public Action<GameId>? OpenGameAddons { get; set; }

    /// <summary>Opens the Import pane with that game's disc step up.</summary>
    public Action<GameId>? OpenGameImport { get; set; }

    /// <summary>Opens the Runtime pane with that game's rebuild step up.</summary>
    public Action<GameId>? OpenGameRebuild { get; set; }

    [RelayCommand]
    private void RebuildGame(GameTileViewModel? tile)
    {
        // The tile's flag is checked again so a bound command can't open a page the tile hides.
        if (tile is { ShowRebuildShortcut: true })
            OpenGameRebuild?.Invoke(tile.Id);
    }

    [RelayCommand]
    private void ImportGame(GameTileViewModel? tile)
    {
        if (tile is { ShowImportShortcut: true })
            OpenGameImport?.Invoke(tile.Id);
    }

    [RelayCommand]
    private void OpenGame(GameTileViewModel? tile)
    {
        if (tile is { ShowGameShortcut: true })
            OpenGameSettings?.Invoke(tile.Id);
    }

    [RelayCommand]
    private void OpenAddons(GameTileViewModel? tile)
    {
        if (tile is { ShowGameShortcut: true })
            OpenGameAddons?.Invoke(tile.Id);
    }

    [RelayCommand]
    private void SelectGame(GameTileViewModel? tile)
    {
        // Reselecting the active tile does nothing, and no switch happens before the runtime is
        // installed.
        if (tile is null || tile.IsActive || !RuntimeInstalled) return;
        // Selection is locked while a game runs; a stray click would
        // otherwise still reach ClearSummary and settings.Save on a locked tile.
        if (IsLocked) return;
        ClearSummary();
        var settings = _settings.Load();
        settings.ActiveGame = tile.Id;
        _settings.Save(settings);
    }

    public Task LoadAsync()
    {
        Refresh();
        return Task.CompletedTask;
    }
}
