using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Import;
using BrabeVio.Services;
using BrabeVio.Services.Import;
using BrabeVio.Models.Modes;
using BrabeVio.Models.TexturePacks;
using BrabeVio.Services.Modes;
using BrabeVio.Services.TexturePacks;

namespace BrabeVio.ViewModels;

/// <summary>The Addons page: the source mods and the modes built for a game.</summary>
/// <remarks>Source mods install into the InstallPath folder. Modes and texture packs are per
/// game. Switching a texture pack on or off saves it and then rebuilds the game in the
/// background. Five things hold that back: the game running, no project folder set, no disc
/// yet, no extractor, or another run going. Each is reported on this page.</remarks>
public partial class AddonsViewModel : ViewModelBase
{
    private readonly IApiService _api;
    private readonly IModService _mods;
    private readonly ISettingsService _settings;
    private readonly ICutsceneUpscaleRunner? _upscaler;
    private readonly ICutsceneUpscaleService? _upscale;
    private readonly IToolPackService? _tools;
    private readonly ITexturePackService? _texturePacks;
    private readonly IDiscImportRunner? _importRunner;
    private readonly IToastService? _toast;
    private readonly IGameService? _game;

    /// <summary>The game whose packs the Texture Packs card lists: the active game at the
    /// card's last refresh.</summary>
    private GameId _texturePacksGame;

    /// <summary>The task behind the most recent texture pack switch. Testing hook: a test
    /// awaits it to follow the rebuild, where production never waits on one.</summary>
    internal Task LastApply { get; private set; } = Task.CompletedTask;

    public AddonsViewModel(
        IApiService api,
        IModService mods,
        ISettingsService settings,
        ICutsceneUpscaleRunner? upscaler = null,
        ICutsceneUpscaleService? upscale = null,
        IToolPackService? tools = null,
        ITexturePackService? texturePacks = null,
        IDiscImportRunner? importRunner = null,
        IToastService? toast = null,
        IGameService? game = null)
    {
        _api = api;
        _mods = mods;
        _settings = settings;
        _upscaler = upscaler;
        _upscale = upscale;
        _tools = tools;
        _texturePacks = texturePacks;
        _importRunner = importRunner;
        _toast = toast;
        _game = game;
        if (_game is not null)
        {
            // A running game is one of the holds, so the card is worked out again when the game
            // starts or stops.
            _game.GameRunningChanged += _ => RefreshTexturePacks();
        }

        // The mode cards follow the upscale while it runs and are read again once it ends.
        if (_upscaler is not null)
        {
            _upscaler.PropertyChanged += (_, _) => FollowRun();
            _upscaler.Completed += _ => RefreshModes();
        }

        // Moves the rebuild bar on the pack that is switching, and lifts the hold when it ends.
        if (_importRunner is not null)
        {
            _importRunner.PropertyChanged += (_, _) => FollowRebuild();
            _importRunner.Completed += _ => RefreshTexturePacks();
        }

        // Both lists follow the active game, so a change of settings rebuilds them.
        _settings.SettingsChanged += RefreshModes;
        _settings.SettingsChanged += RefreshTexturePacks;
        RefreshModes();
        RefreshTexturePacks();
    }

    // --- Source mods ---

    /// <summary>Every mod the manifest lists, with what it has installed right now.</summary>
    public ObservableCollection<ModDisplayItem> Mods { get; } = [];

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>Fetches the manifest and works out each mod's install state.</summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        var manifest = await _api.GetModManifestAsync(LauncherEndpoints.ModManifest);
        // A failed fetch leaves the list as it was instead of clearing it.
        if (manifest is null)
        {
            IsLoading = false;
            return;
        }

        var installed = _mods.GetInstalledMods();
        Mods.Clear();
        foreach (var entry in manifest.Mods)
        {
            var item = new ModDisplayItem { Entry = entry };
            if (installed.TryGetValue(entry.Id, out var version))
            {
                item.IsInstalled = true;
                item.InstalledVersion = version;
                // Any version that differs from the manifest's counts as an update, an older one
                // included.
                item.HasUpdate = version != entry.Version;
            }

            Mods.Add(item);
        }

        IsLoading = false;
    }

    [RelayCommand]
    private async Task InstallMod(ModDisplayItem item)
    {
        var installPath = _settings.Load().InstallPath;
        var tempDir = Path.GetFullPath(Path.GetTempPath());
        var tempZip = Path.GetFullPath(Path.Combine(tempDir, item.Entry.Id + ".zip"));
        // Combine and GetFullPath resolve an id holding ".." or a rooted path to a place outside
        // the temp folder; the prefix test drops the download then, so nothing is written there.
        if (!tempZip.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        using var http = new HttpClient();
        using var response = await http.GetAsync(item.Entry.Url);
        // An error answer's body is not a mod.
        response.EnsureSuccessStatusCode();
        // The stream is closed at the end of this block, so the zip is complete and no longer held
        // open when the install reads it and the delete below removes it.
        using (var fs = File.Create(tempZip))
        {
            await response.Content.CopyToAsync(fs);
        }

        try
        {
            _mods.InstallMod(tempZip, installPath, item.Entry.Id, item.Entry.Version);
        }
        finally
        {
            // The temp zip goes whether or not the install throws; the card is marked installed
            // only when InstallMod returns.
            File.Delete(tempZip);
        }
        item.IsInstalled = true;
        item.InstalledVersion = item.Entry.Version;
        item.HasUpdate = false;
    }

    [RelayCommand]
    private void RemoveMod(ModDisplayItem item)
    {
        var installPath = _settings.Load().InstallPath;
        _mods.RemoveMod(installPath, item.Entry.Name, item.Entry.Id);
        item.IsInstalled = false;
        item.InstalledVersion = null;
    }

    // --- Modes ---

    /// <summary>The selected game's own modes, with what each one holds for it.</summary>
    public ObservableCollection<ModeItemViewModel> Modes { get; } = [];

    [ObservableProperty]
    private bool _hasModes;

    /// <summary>The game the Modes list belongs to; not the game the launcher plays.</summary>
    [ObservableProperty]
    private string _modesGameTitle = "";

    /// <summary>The game whose texture packs are listed below; not the game played or modded.</summary>
    [ObservableProperty]
    private string _texturePacksGameTitle = "";

    /// <summary>Why the Texture Packs card cannot switch or add packs right now, or the
    /// rebuild's stage; it drives the card's banner and its visibility together.</summary>
    [ObservableProperty]
    private string _texturePacksStatus = "";

    [ObservableProperty]
    private bool _hasTexturePacksStatus;

    [ObservableProperty]
    private bool _canChangeTexturePacks;

    /// <summary>True while the rebuild of the game's GAME.CGO behind a texture pack is
    /// running; it holds the Texture Packs list and its Add button, and shows the rebuild's
    /// own bar on the card.</summary>
    [ObservableProperty]
    private bool _isRebuilding;

    /// <summary>The progress of that rebuild, 0 to 100, as the runner reports it.</summary>
    [ObservableProperty]
    private double _rebuildPercent;

    /// <summary>Texture packs the selected game can load, with which are switched on.</summary>
    public ObservableCollection<TexturePackItemViewModel> TexturePacks { get; } = [];

    /// <summary>Asks the user for a texture pack zip; null or blank when nothing was picked.</summary>
    public Func<string?>? PickTexturePackZip { get; set; }

    partial void OnTexturePacksStatusChanged(string value)
    {
        // Keeps the banner's visibility in step with its text.
        HasTexturePacksStatus = value.Length > 0;
    }

    /// <summary>Fills the Modes list for the active game and works out each mode's state.</summary>
    public void RefreshModes()
    {
        // Settings and runner events can arrive off the UI thread, and the bound collections must
        // change on it. Invoke waits for the refresh to finish. Without an Application, as under
        // tests, the refresh runs on the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(RefreshModes);
            return;
        }

        var settings = _settings.Load();
        var game = settings.ActiveGame;
        ModesGameTitle = GameCatalog.Get(game).ShortTitle;
        Modes.Clear();
        foreach (var mode in ModeCatalog.For(game))
        {
            // The switch saves against the game this card was built for, even if the active game
            // changes before it is clicked.
            Modes.Add(new ModeItemViewModel(mode, settings.For(game).IsModeEnabled(mode.Id), on =>
                SaveMode(game, mode.Id, on)));
        }

        HasModes = Modes.Count > 0;
        foreach (var item in Modes)
        {
            // Not awaited: the list shows at once and each card fills in as its tool check
            // returns.
            _ = DescribeAsync(item, settings, game);
        }
    }

    /// <summary>Works out a mode card's clips, tool state and the buttons it offers.</summary>
    private async Task DescribeAsync(ModeItemViewModel item, AppSettings settings, GameId game)
    {
        if (_upscale is null || _tools is null)
        {
            item.StatusText = "Not available in this build.";
            return;
        }

        CutscenePlan? plan = null;
        string? planError = null;
        try
        {
            plan = _upscale.Plan(settings, game);
        }
        catch (InvalidOperationException e)
        {
            planError = e.Message;
        }

        // True only with at least one clip done; a missing plan compares as false.
        item.CanEnable = plan?.Done > 0;
        // A card for the game being upscaled shows the runner's state and skips the tool check, so
        // no button can start a second run on it.
        if (_upscaler?.IsRunning == true && _upscaler.Game?.Id == game)
        {
            item.IsRunning = true;
            item.StatusText = _upscaler.StageText;
            item.Percent = _upscaler.Percent;
            item.CanPrepare = false;
            item.CanUpscale = false;
            item.CanRemove = false;
            item.CanAct = false;
            return;
        }

        item.IsRunning = false;
        var status = await _tools.CheckAsync(ToolPack.CutsceneUpscaler);
        item.ToolsReady = status.State == ToolPackState.Ready;
        item.CanPrepare = status.State == ToolPackState.Downloadable;

        string summary;
        if (plan is null)
        {
            // Only an InvalidOperationException from Plan becomes the card's message; other
            // exceptions are not caught here.
            summary = planError ?? "";
        }
        else if (plan.Clips.Count == 0)
        {
            summary = "No clips yet: import the disc first.";
        }
        else if (plan.Pending.Count == 0)
        {
            summary = $"All {plan.Clips.Count} clips upscaled.";
        }
        else if (plan.Done == 0)
        {
            summary = $"{plan.Clips.Count} clips to upscale.";
        }
        else
        {
            summary = $"{plan.Done} of {plan.Clips.Count} clips upscaled.";
        }

        // "Continue" only when some clips are done and some still pending.
        item.UpscaleLabel = plan is not null && plan.Done > 0 && plan.Pending.Count > 0 ? "Continue" : "Upscale";
        item.CanUpscale = item.ToolsReady && plan is not null && plan.Pending.Count > 0;
        item.CanRemove = item.ToolsReady;
        item.ActionLabel = item.ToolsReady ? item.UpscaleLabel : "Prepare";
        item.CanAct = item.ToolsReady ? item.CanUpscale : item.CanPrepare;
        // Trim drops the gap when the tool message or the summary is empty.
        item.StatusText = $"{status.Message} {summary}".Trim();
    }

    /// <summary>Shows the running upscale's stage and progress on its mode card and holds
    /// that card's buttons.</summary>
    private void FollowRun()
    {
        if (_upscaler is null)
        {
            return;
        }

        foreach (var item in Modes)
        {
            // This only puts cards into the running state. Completed calls RefreshModes, which
            // rebuilds every card once the run ends.
            if (_upscaler.IsRunning && _upscaler.Game?.Id == item.Mode.Game)
            {
                item.IsRunning = true;
                item.CanPrepare = false;
                item.CanUpscale = false;
                item.CanRemove = false;
                item.CanAct = false;
                item.StatusText = _upscaler.StageText;
                item.Percent = _upscaler.Percent;
            }
        }
    }

    /// <summary>Stores a mode switched on or off for a game.</summary>
    private void SaveMode(GameId game, string modeId, bool on)
    {
        var settings = _settings.Load();
        // The indexer adds the mode's entry or overwrites it.
        settings.For(game).Modes[modeId] = on;
        _settings.Save(settings);
    }

    /// <summary>Prepare a mode whose tool is missing: downloads the game's own upscaler.</summary>
    [RelayCommand]
    private void PrepareMode(ModeItemViewModel item)
    {
        if (item is null || _upscaler is null)
        {
            return;
        }

        // Not awaited; the runner's PropertyChanged drives the card while the download runs.
        _upscaler.PrepareAsync(item.Mode.Game);
    }

    /// <summary>Lets the page confirm an upscale before it runs; when unset, the upscale
    /// starts directly.</summary>
    public Action<GameId>? RequestUpscale { get; set; }

    /// <summary>Asks for the confirmation the Remove button waits on.</summary>
    public Action<GameId>? RequestRemove { get; set; }

    /// <summary>Runs the mode's cutscene upscale for its game.</summary>
    [RelayCommand]
    private void UpscaleMode(ModeItemViewModel item)
    {
        if (item is null || _upscaler is null)
        {
            return;
        }

        // The page confirms the upscale when it asked to; otherwise it starts directly.
        if (RequestUpscale is not null)
        {
            RequestUpscale(item.Mode.Game);
        }
        else
        {
            _upscaler.StartAsync(item.Mode.Game, null);
        }
    }

    /// <summary>The one button a mode's tool state offers next: Prepare while the tool is
    /// still to download, then Upscale.</summary>
    [RelayCommand]
    private void ActMode(ModeItemViewModel item)
    {
        if (item is null)
        {
            return;
        }

        if (item.ToolsReady)
        {
            UpscaleMode(item);
        }
        else
        {
            PrepareMode(item);
        }
    }

    /// <summary>Hands a mode's removal for its game to the page, which confirms it first.</summary>
    [RelayCommand]
    private void RemoveMode(ModeItemViewModel item)
    {
        if (item is null)
        {
            return;
        }

        RequestRemove?.Invoke(item.Mode.Game);
    }

    /// <summary>Cancels the upscale runner's current work.</summary>
    [RelayCommand]
    private void CancelMode()
    {
        _upscaler?.Cancel();
    }

    // --- Texture Packs ---

    /// <summary>Fills the Texture Packs card for the active game: the extracted packs
    /// already there, the ones the settings switch on, and whether the rebuild behind a
    /// switch can start at all. Run again when the game chosen or one of its packs is
    /// switched.</summary>
    public void RefreshTexturePacks()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(RefreshTexturePacks);
            return;
        }

        var settings = _settings.Load();
        var game = settings.ActiveGame;
        // Set before the early returns, so FollowRebuild always compares runs against the game
        // this card shows.
        _texturePacksGame = game;
        TexturePacksGameTitle = GameCatalog.Get(game).ShortTitle;
        // Cleared first, so an unavailable card or one whose listing fails shows no packs.
        TexturePacks.Clear();
        if (_texturePacks is null || _importRunner is null)
        {
            CanChangeTexturePacks = false;
            TexturePacksStatus = "Not available in this build.";
            return;
        }

        IReadOnlyList<TexturePack> packs;
        try
        {
            packs = _texturePacks.Installed(settings, game);
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or TexturePackException)
        {
            CanChangeTexturePacks = false;
            TexturePacksStatus = e.Message;
            return;
        }

        var gameSettings = settings.For(game);
        foreach (var pack in packs)
        {
            // A pack with no stored choice counts as switched off.
            var enabled = gameSettings.TexturePacks.FirstOrDefault(c => c.Id == pack.Id)?.Enabled == true;
            TexturePacks.Add(new TexturePackItemViewModel(pack, enabled, on =>
                ChooseTexturePack(game, pack.Id, on)));
        }

        DescribeTexturePacks(settings, game);
    }

    /// <summary>Sets the card's hold and banner: the running rebuild's, or why no switch can
    /// start, or none.</summary>
    private void DescribeTexturePacks(AppSettings settings, GameId game)
    {
        var runner = _importRunner;
        // A run in progress takes over the banner and the hold from the checks below.
        if (runner is not null && runner.IsRunning)
        {
            FollowRebuild();
            return;
        }

        IsRebuilding = false;
        RebuildPercent = 0;
        var hold = WhyTexturePacksAreHeld(settings, game);
        CanChangeTexturePacks = hold is null;
        TexturePacksStatus = hold ?? "";
    }

    /// <summary>Why a game cannot be rebuilt with its texture packs right now, or null when
    /// it can.</summary>
    private string? WhyTexturePacksAreHeld(AppSettings settings, GameId game)
    {
        var title = GameCatalog.Get(game).ShortTitle;
        // Checked in this order, and only the first hold found is reported.
        if (_game?.IsGameRunning() == true)
        {
            var running = _game.RunningGame is { } runningGame
                ? GameCatalog.Get(runningGame).ShortTitle
                : "The game";
            return running + " is running. Packs go in when the game is rebuilt, which cannot happen while it plays.";
        }

        string isoData;
        try
        {
            // A missing project folder surfaces here as InvalidOperationException, which is
            // reported as the folder being unset.
            isoData = DiscImportRequest.ForRebuild(settings, game, RebuildScope.Full).IsoDataDirectory;
        }
        catch (InvalidOperationException)
        {
            return "Set the local project folder in Settings, Runtime; the rebuild writes into it.";
        }

        // Reached only with a runner: RefreshTexturePacks returns before building any pack card
        // when it is null, and these calls come from those cards.
        if (!_importRunner!.HasExtractedDisc(isoData))
        {
            return "Import the " + title + " disc first; packs go in when the game is rebuilt from it.";
        }

        if (!_importRunner.IsExtractorAvailable(settings.RuntimeDirectory))
        {
            return "The extractor is not in the runtime folder, so the game cannot be rebuilt.";
        }

        return null;
    }

    /// <summary>Follows the rebuild the runner is doing: keeps the switched card disabled
    /// while it runs and shows the runner's bar on that card.</summary>
    private void FollowRebuild()
    {
        var runner = _importRunner;
        if (runner is null || !runner.IsRunning)
        {
            return;
        }

        // Both the game and the kind: another card's import can be running too.
        var running = runner.Game?.Id == _texturePacksGame && runner.Kind == ImportRunKind.Rebuild;
        IsRebuilding = running;
        RebuildPercent = running ? runner.Percent : 0;
        // Any run holds the card, including one for another game or an import.
        CanChangeTexturePacks = false;

        // The bar and its message sit on the card that owns the run; any other run gets
        // a note to wait for it.
        var kind = runner.Kind == ImportRunKind.Rebuild ? "rebuild" : "import";
        // A run this card does not own gets a note naming its game and kind.
        TexturePacksStatus = running
            ? runner.StageText
            : $"Wait for the {runner.Game?.ShortTitle} {kind} to finish.";
    }

    /// <summary>Stores a texture pack switched on this card against the game shown on it,
    /// then rebuilds the game with it.</summary>
    private void ChooseTexturePack(GameId game, string id, bool on)
    {
        var settings = _settings.Load();
        // Checked again at switch time, since a game may have started or a run begun since the
        // card's last refresh. On a hold nothing is saved, and the refresh puts the toggle back to
        // the stored state.
        var hold = WhyTexturePacksAreHeld(settings, game);
        if (hold is not null)
        {
            _toast?.Warning("Texture packs held", hold);
            RefreshTexturePacks();
            return;
        }

        var gameSettings = settings.For(game);
        var choice = gameSettings.TexturePacks.FirstOrDefault(c => c.Id == id);
        if (choice is null)
        {
            gameSettings.TexturePacks.Add(new TexturePackChoice(id, on));
        }
        else
        {
            choice.Enabled = on;
        }

        _settings.Save(settings);
        // Not awaited: the switch returns at once and the rebuild reports through the runner's
        // events.
        LastApply = ApplyTexturePacksAsync(game);
    }

    /// <summary>Composes a game's switched-on texture packs, then rebuilds its GAME.CGO
    /// with them.</summary>
    private async Task ApplyTexturePacksAsync(GameId game)
    {
        if (_texturePacks is null || _importRunner is null)
        {
            return;
        }

        // Loaded again so Compose sees the choice just saved.
        var settings = _settings.Load();
        try
        {
            // Run off the UI thread so composing the packs does not freeze the window.
            await Task.Run(() => _texturePacks.Compose(settings, game));
        }
        catch (TexturePackException e)
        {
            _toast?.Error(e.Title, e.Message);
            return;
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _toast?.Error("Texture packs not applied", e.Message);
            return;
        }

        // With no pack on, the rebuild puts back the disc's own textures. Example: 2 packs on
        // gives "the texture packs"; 0 gives "the disc's textures".
        var enabledCount = settings.For(game).TexturePacks.Count(c => c.Enabled);
        var subject = enabledCount switch
        {
            1 => "the texture pack",
            > 1 => "the texture packs",
            _ => "the disc's textures",
        };
        // The rebuild's progress and end arrive through the runner's PropertyChanged and
        // Completed.
        await _importRunner.RebuildAsync(game, subject);
    }

    /// <summary>Adds a pack from a zip, switched off; a pack added again under a switched-on
    /// id rebuilds the game with its new files at once.</summary>
    /// <remarks>The button holds itself down to a single click, so the pickers cannot
    /// stack up behind the window while a pick is still open.</remarks>
    [RelayCommand]
    private async Task AddTexturePack()
    {
        if (_texturePacks is null)
        {
            return;
        }

        var zip = PickTexturePackZip?.Invoke();
        if (string.IsNullOrWhiteSpace(zip))
        {
            return;
        }

        var settings = _settings.Load();
        // The pack goes to the active game at the time of the add, which is what the card shows
        // after its last refresh.
        var game = settings.ActiveGame;
        var title = GameCatalog.Get(game).ShortTitle;
        TexturePack pack;
        try
        {
            pack = await Task.Run(() => _texturePacks.Install(zip, settings, game));
        }
        catch (TexturePackException e)
        {
            _toast?.Error(e.Title, e.Message);
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _toast?.Error("Pack not added", e.Message);
            return;
        }

        // New packs come in switched off: a game's files change only with a rebuild.
        var gameSettings = settings.For(game);
        var choice = gameSettings.TexturePacks.FirstOrDefault(c => c.Id == pack.Id);
        // An existing choice keeps its state; only an unknown id gets a new, switched-off entry.
        if (choice is null)
        {
            gameSettings.TexturePacks.Add(new TexturePackChoice(pack.Id, false));
        }
        // A pack added again replaces what stood under its id; a switched-on one needs the
        // game rebuilt from the new files, a switched-off one picks them up on its own.
        _settings.Save(settings);
        if (choice is not null && choice.Enabled)
        {
            _toast?.Success($"{pack.Name} updated", "Its new files go in with the rebuild.");
            await ApplyTexturePacksAsync(game);
        }
        else
        {
            _toast?.Success($"{pack.Name} added", $"Switch it on to rebuild {title} with it.");
        }
    }

    /// <summary>Removes an extracted pack, after which the next rebuild no longer has it.</summary>
    [RelayCommand]
    private async Task RemoveTexturePack(TexturePackItemViewModel? item)
    {
        var runner = _importRunner;
        if (item is null || _texturePacks is null)
        {
            return;
        }

        // Removal waits for any run, for any game, so no pack leaves while the runner may be
        // reading it.
        if (runner?.IsRunning == true)
        {
            _toast?.Warning("Wait for the run", $"Let {runner.Game?.ShortTitle} finish first.");
            return;
        }

        var settings = _settings.Load();
        var game = settings.ActiveGame;

        var wasOn = item.IsEnabled;
        // Only a switched-on pack leads to a rebuild, so only then do the rebuild holds stop the
        // removal.
        if (wasOn)
        {
            var hold = WhyTexturePacksAreHeld(settings, game);
            if (hold is not null)
            {
                _toast?.Warning("Texture packs held", hold);
                return;
            }
        }

        try
        {
            await Task.Run(() => _texturePacks.Remove(settings, game, item.Id));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _toast?.Error("Pack not removed", e.Message);
            return;
        }

        // The choice goes only after the files are gone; on a failed removal the settings stay as
        // they were.
        settings.For(game).TexturePacks.RemoveAll(c => c.Id == item.Id);
        _settings.Save(settings);
        // A pack that was off takes nothing out of the game, so its note has no body.
        _toast?.Info($"{item.Name} removed", wasOn ? "It comes out of the game with the rebuild." : "");
        if (wasOn)
        {
            await ApplyTexturePacksAsync(game);
        }
    }

    /// <summary>Stops the rebuild or import the runner is doing.</summary>
    [RelayCommand]
    private void CancelRebuild()
    {
        _importRunner?.Cancel();
    }
}
