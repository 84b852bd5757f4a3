/*
 * Backs the in-game settings card by mirroring one game's InGameSettings object into observable
 * properties and writing each user change straight back through the IGameRuntimeSettings store.
 * Load reads the file and sets availability, lock state and the notice and overlay texts, then
 * Copy fills every property under the _loading flag. Each generated property-changed hook calls
 * Persist, which mutates the shared _current object, saves it and raises Saved. Persist does
 * nothing while loading, with no settings loaded, or while locked. Computed flags such as CanEdit
 * and ShowOverlay are re-announced by hand whenever the values they read change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BrabeVio.Models.Games;
using BrabeVio.Models.InGame;
using BrabeVio.Services.InGame;

namespace BrabeVio.ViewModels;

/// <summary>
/// The live form behind the In-game tab. Every control binds either a real <see
/// cref="InGameSettings"/> value (persisted the moment it changes) or a value discovered
/// from the running game. When the settings file cannot be opened,
/// <see cref="IsAvailable"/> is false and the card renders greyed with an overlay explaining
/// why ("Play once to unlock", "Close the game first").
/// </summary>
/// <remarks>
/// The game writes its settings back when it exits, so a change made while it is running would
/// be lost. The card therefore locks while the game runs (<see cref="IsLocked"/>) rather than
/// offering controls whose changes would be overwritten.
/// </remarks>
public sealed partial class InGameSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the settings object, the game's folder path and every save.
    /// </summary>
    private readonly IGameRuntimeSettings _store;
    /// <summary>
    /// The object every Persist call mutates and saves; null when no game is loaded, the file is
    /// missing or it could not be parsed, which turns every write into a no-op.
    /// </summary>
    private InGameSettings? _current;
    /// <summary>
    /// True while Load fills the properties, so the change hooks those assignments fire do not
    /// write the file back with the values just read from it.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Both flags feed CanEdit and ShowOverlay; their change hooks re-announce those two computed
    /// properties.
    /// </summary>
    [ObservableProperty] private bool _isAvailable;
    [ObservableProperty] private bool _isLocked;
    /// <summary>
    /// Empty means no notice; ShowNotice is true for any non-empty text.
    /// </summary>
    [ObservableProperty] private string _noticeText = "";
    [ObservableProperty] private string _folder = "";
    /// <summary>
    /// Taken from the Load argument and never persisted.
    /// </summary>
    [ObservableProperty] private bool _debugToolingAvailable;

    /// <summary>Why the card is greyed, when it is; empty while controls are live.</summary>
    [ObservableProperty] private string _overlayText = "";

    /// <summary>
    /// True when there is no settings file and the first launch has not happened. The overlay
    /// differs: an unimported disc needs an import, not a game launch.
    /// </summary>
    [ObservableProperty] private bool _needsImport;

    /// <summary>
    /// Computed, so it is never announced on its own: the IsAvailable and IsLocked hooks and the
    /// end of Load raise it. ShowOverlay is its exact inverse.
    /// </summary>
    public bool CanEdit => IsAvailable && !IsLocked;
    public bool ShowOverlay => !CanEdit;
    public bool ShowNotice => NoticeText.Length > 0;

    /// <summary>Quality applies only to the WebP format.</summary>
    public bool ScreenshotQualityApplies => ScreenshotFormat == ScreenshotFormat.WebP;

    /// <summary>The label beside the quality slider, so the number is readable at a glance.</summary>
    public string ScreenshotQualityText =>
        ScreenshotQuality >= 100 ? "Lossless" : ScreenshotQuality.ToString();

    // Display

    [ObservableProperty] private InGameDisplayMode _displayMode;
    [ObservableProperty] private int _displayId;
    /// <summary>
    /// Replaced on each load with a list built from the file's own frame rate; before any load it
    /// is the plain preset list.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<Choice<int>> _frameRates = InGameChoices.FrameRates;
    [ObservableProperty] private int _targetFps;
    [ObservableProperty] private bool _vsync;
    [ObservableProperty] private bool _letterbox;
    [ObservableProperty] private AspectChoice _aspect;
    /// <summary>
    /// Starts as the list built for a 0 by 0 size and is rebuilt from the file's width and height
    /// on load.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<Choice<string>> _gameSizes = InGameChoices.GameSizes(0, 0);
    /// <summary>
    /// Holds a key made by InGameChoices.SizeKey; OnGameSizeChanged splits it on the letter x back
    /// into width and height.
    /// </summary>
    [ObservableProperty] private string _gameSize = "";

    // Graphics

    [ObservableProperty] private int _msaa;
    [ObservableProperty] private AaMode _aaMode;
    [ObservableProperty] private bool _extendedShadows;
    [ObservableProperty] private bool _originalLodDistances;
    [ObservableProperty] private bool _forceEnvmap;
    [ObservableProperty] private bool _ps2ParticleCap;

    // Sound and music

    [ObservableProperty] private SoundOutput _soundOutput;
    [ObservableProperty] private int _volumeSfx;
    [ObservableProperty] private int _volumeMusic;
    [ObservableProperty] private int _volumeDialog;
    [ObservableProperty] private bool _ps2Music;
    [ObservableProperty] private bool _ps2SoundEffects;
    [ObservableProperty] private bool _musicFadeIn;
    [ObservableProperty] private bool _musicFadeOut;

    // Input

    [ObservableProperty] private double _stickDeadzone;
    [ObservableProperty] private bool _firstCameraHInverted;
    [ObservableProperty] private bool _firstCameraVInverted;
    [ObservableProperty] private bool _thirdCameraHInverted;
    [ObservableProperty] private bool _thirdCameraVInverted;
    [ObservableProperty] private bool _vibration;
    [ObservableProperty] private bool _ignoreControllerWhenUnfocused;

    // Language

    [ObservableProperty] private bool _hasLanguage;
    /// <summary>
    /// Language indexes are saved as given; HasLanguage, read from the file, has no change hook and
    /// is never saved.
    /// </summary>
    [ObservableProperty] private int _textLanguage;
    [ObservableProperty] private int _subtitleLanguage;
    [ObservableProperty] private bool _hasSubtitlesToggle;
    [ObservableProperty] private bool _subtitles;
    [ObservableProperty] private bool _hintTitles;
    [ObservableProperty] private bool _ps2Hints;

    // Discord

    [ObservableProperty] private bool _hasDiscordPresence;
    [ObservableProperty] private bool _discordRpc;
    [ObservableProperty] private bool _speedrunnerMode;
    [ObservableProperty] private bool _hasExtras;
    /// <summary>
    /// Rebuilt by Copy on every load; each item saves its own value through Persist, so there is no
    /// property hook for it here.
    /// </summary>
    public ObservableCollection<ExtraToggleViewModel> Extras { get; } = [];

    // Debug bar and screenshots

    [ObservableProperty] private bool _showDebugBar;
    /// <summary>
    /// Holds 1.0 only until a file is loaded.
    /// </summary>
    [ObservableProperty] private double _debugFontScale = 1.0;
    [ObservableProperty] private bool _monospacedFont;
    [ObservableProperty] private bool _alternateStyle;
    /// <summary>
    /// A numeric key code; HideKeys is rebuilt on load with the file's code and a "Key code N (as
    /// set)" label.
    /// </summary>
    [ObservableProperty] private long _hideDebugBarKey;
    [ObservableProperty] private IReadOnlyList<Choice<long>> _hideKeys = InGameChoices.Keys;
    [ObservableProperty] private ScreenshotFormat _screenshotFormat;
    /// <summary>
    /// Shown as 100 when the file marks screenshots lossless; any value of 100 or more is saved as
    /// lossless.
    /// </summary>
    [ObservableProperty] private int _screenshotQuality;
    [ObservableProperty] private bool _screenshotToClipboard;

    public InGameSettingsViewModel(IGameRuntimeSettings store)
    {
        // Nothing is loaded yet, so _current is null and every change hook stays inert until Load
        // runs.
        _store = store;
    }

    /// <summary>
    /// Raised after a change is written.
    /// </summary>
    public event Action? Saved;

    /// <summary>
    /// Points the form at <paramref name="game"/>, reading its settings file. A missing file
    /// greys the card with the reason rather than failing, because the most common cause is a
    /// game that has not been played yet.
    /// </summary>
    public void Load(GameId game, bool debugTooling, bool gameRunning, bool imported = true)
    {
        // Set first so every property assignment below, including those in Copy, skips Persist;
        // the finally block clears it even on an early return or an exception.
        _loading = true;
        try
        {
            var title = GameCatalog.Get(game).ShortTitle;
            DebugToolingAvailable = debugTooling;
            // Set before the file is read, so the folder shows even when the file is missing or
            // unreadable.
            Folder = _store.RootFor(game);

            InGameSettings? settings;
            try
            {
                // A null result means no file exists yet. Only FormatException counts as a read
                // failure; any other exception leaves Load, with _loading still reset by the
                // finally block.
                settings = _store.Load(game);
            }
            catch (FormatException error) // treat as unreadable, not absent
            {
                // An unparsable file is unavailable but not locked, and never needs an import,
                // whatever gameRunning and imported say.
                _current = null;
                IsAvailable = false;
                IsLocked = false;
                NoticeText = $"The settings for {title} could not be read. {error.Message}";
                OverlayText = "Settings file unreadable";
                NeedsImport = false;
                return;
            }

            // Unlocked only when a file exists and the game is not running. NeedsImport is set
            // before the texts below because they branch on it.
            _current = settings;
            IsAvailable = settings is not null;
            IsLocked = settings is not null && gameRunning;
            NeedsImport = settings is null && !imported;

            // Example: no file and imported false gives the import notice and overlay; no file and
            // imported true gives the play-once pair; a file with the game running gives the
            // locked pair; a file with the game stopped leaves both empty.
            NoticeText = settings is null
                ? NeedsImport
                    ? $"{title} is not imported yet. Import its disc on the Disc tab and play once; " +
                      "the game writes its settings on its first launch."
                    : $"{title} has not run yet. The game writes its settings on its first launch; " +
                      "play it once, then edit them here."
                : gameRunning
                    ? $"{title} is running. The game writes its settings back when it exits, so changes " +
                      "made now would be lost; close it first."
                    : "";

            OverlayText = settings is null
                ? NeedsImport ? "Import the disc first" : $"Play {title} once to unlock"
                : gameRunning ? $"Locked while {title} runs" : "";

            // Copy runs only when a file was read; otherwise the controls keep their previous
            // values and cannot save.
            if (settings is not null)
            {
                Copy(settings);
            }
        }
        finally
        {
            _loading = false;
            // Announced once more after loading, whichever inputs actually changed, because these
            // computed properties have no backing field of their own.
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(ShowOverlay));
            OnPropertyChanged(nameof(ShowNotice));
            OnPropertyChanged(nameof(ScreenshotQualityApplies));
        }
    }

    /// <summary>
    /// Assigns every property from the settings object; each assignment fires its change hook,
    /// which stays harmless only because Load has set _loading.
    /// </summary>
    private void Copy(InGameSettings settings)
    {
        DisplayMode = settings.DisplayMode;
        DisplayId = settings.DisplayId;
        // The choice list is replaced before the selected value, so a bound selector already holds
        // a list built with this value when TargetFps arrives; sizes and hide keys keep the same
        // order.
        FrameRates = InGameChoices.WithCurrent(
            InGameChoices.FrameRates, settings.TargetFps, $"{settings.TargetFps} fps (as set)");
        TargetFps = settings.TargetFps;
        Vsync = settings.Vsync;
        Letterbox = settings.Letterbox;
        Aspect = settings.Aspect;
        GameSizes = InGameChoices.GameSizes(settings.GameWidth, settings.GameHeight);
        // SizeKey turns the width and height into the same key that OnGameSizeChanged later splits
        // back.
        GameSize = InGameChoices.SizeKey(settings.GameWidth, settings.GameHeight);

        Msaa = settings.Msaa;
        AaMode = settings.AaMode;
        ExtendedShadows = settings.ExtendedShadows;
        OriginalLodDistances = settings.OriginalLodDistances;
        ForceEnvmap = settings.ForceEnvmap;
        Ps2ParticleCap = settings.Ps2ParticleCap;

        SoundOutput = settings.SoundOutput;
        VolumeSfx = settings.VolumeSfx;
        VolumeMusic = settings.VolumeMusic;
        VolumeDialog = settings.VolumeDialog;
        Ps2Music = settings.Ps2Music;
        Ps2SoundEffects = settings.Ps2SoundEffects;
        MusicFadeIn = settings.MusicFadeIn;
        MusicFadeOut = settings.MusicFadeOut;

        StickDeadzone = settings.StickDeadzone;
        FirstCameraHInverted = settings.FirstCameraHInverted;
        FirstCameraVInverted = settings.FirstCameraVInverted;
        ThirdCameraHInverted = settings.ThirdCameraHInverted;
        ThirdCameraVInverted = settings.ThirdCameraVInverted;
        Vibration = settings.Vibration;
        IgnoreControllerWhenUnfocused = settings.IgnoreControllerWhenUnfocused;

        HasLanguage = settings.HasLanguageKeys;
        TextLanguage = settings.TextLanguage;
        SubtitleLanguage = settings.SubtitleLanguage;
        // The toggle shows only when the file defines a subtitles key.
        HasSubtitlesToggle = settings.SubtitlesKey is not null;
        Subtitles = settings.Subtitles;
        HintTitles = settings.HintTitles;
        Ps2Hints = settings.Ps2Hints;

        HasDiscordPresence = settings.HasDiscordPresence;
        DiscordRpc = settings.DiscordRpc;
        SpeedrunnerMode = settings.SpeedrunnerMode;
        // Cleared so a reload for another game does not keep the previous game's toggles.
        Extras.Clear();
        foreach (var extra in settings.Extras)
        {
            // Each toggle's callback closes over its own extra and changes that object, which
            // belongs to the loaded settings; Persist then saves the whole file, and the argument
            // it passes in is ignored.
            var captured = extra;
            Extras.Add(new ExtraToggleViewModel(extra, on => Persist(_ => captured.Value = on)));
        }
        HasExtras = Extras.Count > 0;

        ShowDebugBar = settings.ShowDebugBar;
        DebugFontScale = settings.DebugFontScale;
        MonospacedFont = settings.MonospacedFont;
        AlternateStyle = settings.AlternateStyle;
        HideKeys = InGameChoices.WithCurrent(
            InGameChoices.Keys, settings.HideDebugBarKey, $"Key code {settings.HideDebugBarKey} (as set)");
        HideDebugBarKey = settings.HideDebugBarKey;

        ScreenshotFormat = settings.ScreenshotFormat;
        // Lossless is folded into the slider as 100, matching ScreenshotQualityText, which shows
        // 100 and above as Lossless.
        ScreenshotQuality = settings.ScreenshotLossless ? 100 : settings.ScreenshotQuality;
        ScreenshotToClipboard = settings.ScreenshotToClipboard;
    }

    /// <summary>
    /// Applies a change to the live object and writes the file. A no-op while the form is
    /// populating, given no settings loaded, or while the game is running.
    /// </summary>
    private void Persist(Action<InGameSettings> mutate)
    {
        // All three checks come before the mutation, so a blocked change leaves _current untouched
        // and writes nothing; an allowed change is applied, then saved, then announced.
        if (_loading || _current is null || IsLocked)
        {
            return;
        }
        mutate(_current);
        _store.Save(_current);
        // Skipped if Save throws, though _current already holds the change by then.
        Saved?.Invoke();
    }

    // Every control persists on change.

    partial void OnIsAvailableChanged(bool value)
    {
        // CanEdit reads IsAvailable, so both computed flags must be re-announced here.
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(ShowOverlay));
    }

    partial void OnIsLockedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(ShowOverlay));
    }

    partial void OnNoticeTextChanged(string value) => OnPropertyChanged(nameof(ShowNotice));

    partial void OnDisplayModeChanged(InGameDisplayMode value) =>
        Persist(s => s.DisplayMode = value);

    partial void OnDisplayIdChanged(int value) =>
        Persist(s => s.DisplayId = value);

    partial void OnTargetFpsChanged(int value) =>
        Persist(s => s.TargetFps = value);

    partial void OnVsyncChanged(bool value) =>
        Persist(s => s.Vsync = value);

    partial void OnLetterboxChanged(bool value) =>
        Persist(s => s.Letterbox = value);

    partial void OnAspectChanged(AspectChoice value) =>
        Persist(s => s.Aspect = value);

    partial void OnGameSizeChanged(string value)
    {
        // Example: "1280x720" splits into two parts and saves width 1280 and height 720; null, an
        // empty key, "1280x720x2" or a non-numeric part returns without saving.
        var parts = (value ?? "").Split('x');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var width) || !int.TryParse(parts[1], out var height))
        {
            return;
        }
        // Width and height are set in one Persist call, so the file is saved once with both.
        Persist(s => { s.GameWidth = width; s.GameHeight = height; });
    }

    partial void OnMsaaChanged(int value) =>
        Persist(s => s.Msaa = value);

    partial void OnAaModeChanged(AaMode value) =>
        Persist(s => s.AaMode = value);

    partial void OnExtendedShadowsChanged(bool value) =>
        Persist(s => s.ExtendedShadows = value);

    partial void OnOriginalLodDistancesChanged(bool value) =>
        Persist(s => s.OriginalLodDistances = value);

    partial void OnForceEnvmapChanged(bool value) =>
        Persist(s => s.ForceEnvmap = value);

    partial void OnPs2ParticleCapChanged(bool value) =>
        Persist(s => s.Ps2ParticleCap = value);

    partial void OnSoundOutputChanged(SoundOutput value) =>
        Persist(s => s.SoundOutput = value);

    partial void OnVolumeSfxChanged(int value) =>
        Persist(s => s.VolumeSfx = value);

    partial void OnVolumeMusicChanged(int value) =>
        Persist(s => s.VolumeMusic = value);

    partial void OnVolumeDialogChanged(int value) =>
        Persist(s => s.VolumeDialog = value);

    partial void OnPs2MusicChanged(bool value) =>
        Persist(s => s.Ps2Music = value);

    partial void OnPs2SoundEffectsChanged(bool value) =>
        Persist(s => s.Ps2SoundEffects = value);

    partial void OnMusicFadeInChanged(bool value) =>
        Persist(s => s.MusicFadeIn = value);

    partial void OnMusicFadeOutChanged(bool value) =>
        Persist(s => s.MusicFadeOut = value);

    /// <summary>
    /// Only the saved value is rounded to two decimals: 0.2345 is stored as 0.23 while the property
    /// keeps 0.2345.
    /// </summary>
    partial void OnStickDeadzoneChanged(double value) =>
        Persist(s => s.StickDeadzone = Math.Round(value, 2));

    partial void OnFirstCameraHInvertedChanged(bool value) =>
        Persist(s => s.FirstCameraHInverted = value);

    partial void OnFirstCameraVInvertedChanged(bool value) =>
        Persist(s => s.FirstCameraVInverted = value);

    partial void OnThirdCameraHInvertedChanged(bool value) =>
        Persist(s => s.ThirdCameraHInverted = value);

    partial void OnThirdCameraVInvertedChanged(bool value) =>
        Persist(s => s.ThirdCameraVInverted = value);

    partial void OnVibrationChanged(bool value) =>
        Persist(s => s.Vibration = value);

    partial void OnIgnoreControllerWhenUnfocusedChanged(bool value) =>
        Persist(s => s.IgnoreControllerWhenUnfocused = value);

    partial void OnTextLanguageChanged(int value) =>
        Persist(s => s.TextLanguage = value);

    partial void OnSubtitleLanguageChanged(int value) =>
        Persist(s => s.SubtitleLanguage = value);

    partial void OnSubtitlesChanged(bool value) =>
        Persist(s => s.Subtitles = value);

    partial void OnHintTitlesChanged(bool value) =>
        Persist(s => s.HintTitles = value);

    partial void OnPs2HintsChanged(bool value) =>
        Persist(s => s.Ps2Hints = value);

    partial void OnDiscordRpcChanged(bool value) =>
        Persist(s => s.DiscordRpc = value);

    partial void OnSpeedrunnerModeChanged(bool value) =>
        Persist(s => s.SpeedrunnerMode = value);

    partial void OnShowDebugBarChanged(bool value) =>
        Persist(s => s.ShowDebugBar = value);

    /// <summary>
    /// Rounded like the deadzone: 1.256 is stored as 1.26.
    /// </summary>
    partial void OnDebugFontScaleChanged(double value) =>
        Persist(s => s.DebugFontScale = Math.Round(value, 2));

    partial void OnMonospacedFontChanged(bool value) =>
        Persist(s => s.MonospacedFont = value);

    partial void OnAlternateStyleChanged(bool value) =>
        Persist(s => s.AlternateStyle = value);

    partial void OnHideDebugBarKeyChanged(long value) =>
        Persist(s => s.HideDebugBarKey = value);

    partial void OnScreenshotFormatChanged(ScreenshotFormat value)
    {
        Persist(s => s.ScreenshotFormat = value);
        // Announced outside Persist, so the quality slider's visibility also updates during
        // loading and while locked.
        OnPropertyChanged(nameof(ScreenshotQualityApplies));
    }

    partial void OnScreenshotQualityChanged(int value)
    {
        // Example: 100 sets ScreenshotLossless and leaves the stored quality as it was; 85 clears
        // the flag and stores 85.
        Persist(s =>
        {
            s.ScreenshotLossless = value >= 100;
            if (value < 100)
            {
                s.ScreenshotQuality = value;
            }
        });
        // Raised even when the save was skipped, so the label always tracks the slider.
        OnPropertyChanged(nameof(ScreenshotQualityText));
    }

    partial void OnScreenshotToClipboardChanged(bool value) =>
        Persist(s => s.ScreenshotToClipboard = value);
}
