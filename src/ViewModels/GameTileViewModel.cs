using CommunityToolkit.Mvvm.ComponentModel;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;
using System;
using System.Windows.Media;

namespace BrabeVio.ViewModels;

/// <summary>
/// The poster tile for one game on the Play page. The card's selected/dim
/// state is a property the view binds to.
/// </summary>
public partial class GameTileViewModel(GameInfo info) : ObservableObject
{
    /// <summary>The badge on a tile whose game is running.</summary>
    public const string RunningBadge = "Running";

    /// <summary>The small label the hero reads above its title while a game is live.</summary>
    public const string LiveEyebrow = "NOW PLAYING";

    /// <summary>The small label the hero reads when no game can be highlighted yet.</summary>
    public const string RuntimeFirstEyebrow = "FIRST STEP";

    /// <summary>The hero's title before a runtime exists - there is no game to name yet.</summary>
    public const string RuntimeFirstTitle = "Install the runtime to play";

    /// <summary>The fixed hero copy before a runtime exists: what installing it means for each game.</summary>
    public const string RuntimeFirst = "Talsabex is an independent project, built and delivered apart from the OpenGOAL team's releases. Install its runtime once; after that, each game is imported from your own disc and played through it.";
    public GameInfo Info { get; } = info;
    public GameId Id => Info.Id;
    public string ShortTitle => Info.ShortTitle;
    public string Title => Info.Title;
    public string Year => Info.Year.ToString();
    public string Blurb => Info.Blurb;
    public bool HasOnlineService => Info.HasOnlineService;
    public string TitleArt => Info.TitleArt;
    public Brush AccentBrush => ThemeBrushes.Get(Info.AccentBrushKey);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BadgeText))]
    private string _statusText = "";

    [ObservableProperty]
    private string _presetText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHighlighted), nameof(ShowGameShortcut), nameof(ShowImportShortcut), nameof(ShowRebuildShortcut))]
    private bool _isActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBrushKey), nameof(StatusBrush), nameof(ShowGameShortcut), nameof(ShowImportShortcut), nameof(ShowRebuildShortcut))]
    private GameLibraryStatus _status;

    [ObservableProperty]
    private string _lastPlayedText = "";

    [ObservableProperty]
    private string _playTimeText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHighlighted), nameof(ShowGameShortcut), nameof(ShowImportShortcut), nameof(ShowRebuildShortcut),
        nameof(HeroEyebrow), nameof(HeroTitle), nameof(HeroBlurb), nameof(ShowTitleArt), nameof(ShowBrandArt),
        nameof(ShowGameChips), nameof(ShowOnlineServicePill))]
    private bool _isInteractive = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeroEyebrow), nameof(ShowGameChips), nameof(ShowOnlineServicePill), nameof(ShowHeroStage),
        nameof(BadgeText), nameof(StatusBrushKey), nameof(StatusBrush))]
    private bool _isLive;

    [ObservableProperty]
    private string _liveActivityText = "";

    [ObservableProperty]
    private string _liveClockText = "";

    [ObservableProperty]
    private string _livePlayTimeText = "";

    [ObservableProperty]
    private string? _liveLastSaidText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeroBlurb))]
    private string? _sessionSummaryText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BadgeText), nameof(StatusBrushKey), nameof(StatusBrush))]
    private bool _isRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocked), nameof(ShowImportShortcut), nameof(ShowRebuildShortcut))]
    private string? _lockReason;

    /// <summary>
    /// The settled play time from the last <see cref="Apply"/> - what the row
    /// reads while nothing is running.
    /// </summary>
    private long _recordedPlayTimeSeconds;

    /// <summary>Whether this tile currently holds its game's session lock.</summary>
    public bool IsLocked => LockReason is not null;

    /// <summary>
    /// A tile counts as highlighted only when it is the active game and a runtime is installed.
    /// </summary>
    public bool IsHighlighted => IsActive && IsInteractive;

    public string HeroEyebrow =>
        !IsInteractive ? RuntimeFirstEyebrow : (IsLive ? LiveEyebrow : "SELECTED GAME");

    public string HeroTitle => IsInteractive ? Title : RuntimeFirstTitle;
    /// <summary>
    /// A session summary, while present, replaces the game's own blurb.
    /// </summary>
    public string HeroBlurb => !IsInteractive ? RuntimeFirst : SessionSummaryText ?? Blurb;

    public bool ShowTitleArt => IsInteractive;
    public bool ShowBrandArt => !IsInteractive;
    /// <summary>
    /// The live row takes over from the chips and online pill while a game is live.
    /// </summary>
    public bool ShowGameChips => IsInteractive && !IsLive;
    public bool ShowOnlineServicePill => IsInteractive && HasOnlineService && !IsLive;

    /// <summary>The hero loses its stage while a game is live - the live row takes the whole right side.</summary>
    public bool ShowHeroStage => ShowStage && !IsLive;

    /// <summary>
    /// What the badge reads: the running badge while this game is running,
    /// otherwise its readiness status so the shelf stays scannable at a glance.
    /// </summary>
    public string BadgeText => (IsLive || IsRunning) ? RunningBadge : StatusText;

    /// <summary>
    /// Green for running or ready to play, orange for every other status.
    /// </summary>
    public string StatusBrushKey => (IsLive || IsRunning || Status == GameLibraryStatus.ReadyToPlay)
        ? "AccentGreenBrush" : "AccentOrangeBrush";

    public Brush StatusBrush => ThemeBrushes.Get(StatusBrushKey);

    public bool ShowStage => Info.Stage != GameStage.Stable;
    public string StageChip => Info.StageChip;
    public string StageNote => Info.StageNote;

    /// <summary>Red for a game in development, gold otherwise.</summary>
    public Brush StageBrush => Info.Stage == GameStage.InDevelopment
        ? ThemeBrushes.Get("AccentRedBrush")
        : ThemeBrushes.Get("AccentGoldBrush");

    /// <summary>
    /// Play needs only a ready game; import and rebuild are also hidden while the tile holds the
    /// session lock.
    /// </summary>
    public bool ShowGameShortcut => IsHighlighted && Status == GameLibraryStatus.ReadyToPlay;
    public bool ShowImportShortcut => IsHighlighted && Status == GameLibraryStatus.DataMissing && !IsLocked;
    public bool ShowRebuildShortcut => IsHighlighted && Status == GameLibraryStatus.RebuildNeeded && !IsLocked;

    /// <summary>
    /// Turns this tile into its live row - the hero strip's whole job while a
    /// game is running.
    /// </summary>
    public void ShowLive(SessionStatus status, TimeSpan elapsed, SessionSnapshot? session)
    {
        LiveActivityText = SessionText.Activity(status);
        LiveClockText = SessionText.Clock(elapsed);
        // A negative elapsed clamps to zero so the live figure never drops below the recorded
        // total; e.g. 3,540 recorded plus 120 live reads "1 h 1 min played".
        long liveSeconds = elapsed > TimeSpan.Zero ? (long)elapsed.TotalSeconds : 0L;
        // Adds to the total from the last Apply, so Apply must run before a session starts or the
        // live figure starts from a stale base.
        LivePlayTimeText = FormatPlayTime(_recordedPlayTimeSeconds + liveSeconds);
        LiveLastSaidText = SessionText.LastSaid(session);
        // Set last so a view reacting to IsLive already finds every live text filled in.
        IsLive = true;
    }

    /// <summary>Puts the hero back to its title once the game closes.</summary>
    public void EndLive()
    {
        // Cleared before the texts so the live row hides before its strings go blank.
        IsLive = false;
        LiveActivityText = "";
        LiveClockText = "";
        LivePlayTimeText = "";
        LiveLastSaidText = null;
    }

    /// <summary>
    /// Refreshes the tile's library status, preset and play-time text from the
    /// settings and the given disk state.
    /// </summary>
    public void Apply(AppSettings settings, bool runtimeInstalled, bool dataPresent, RebuildScope rebuild = RebuildScope.None)
    {
        var gameSettings = settings.For(Info.Id);
        IsActive = settings.ActiveGame == Info.Id;
        // Without a runtime the tile is not interactive, which turns off highlighting and every
        // shortcut and swaps the hero to the runtime-first copy.
        IsInteractive = runtimeInstalled;
        // The status is set before its text so StatusText always describes the Status just
        // computed.
        Status = GameLibraryProbe.Compute(runtimeInstalled, dataPresent, rebuild);
        StatusText = GameLibraryProbe.Describe(Status);
        PresetText = gameSettings.Preset == GamePreset.Remastered ? "Remastered preset" : "Retail-faithful preset";
        LastPlayedText = FormatLastPlayed(gameSettings.LastPlayedUtc, DateTime.UtcNow);
        PlayTimeText = FormatPlayTime(gameSettings.PlayTimeSeconds);
        // Only Apply moves this base; ShowLive reads it but never writes it, so calling ShowLive
        // repeatedly does not count play time twice.
        _recordedPlayTimeSeconds = gameSettings.PlayTimeSeconds;
    }

    public static string FormatPlayTime(long seconds)
    {
        // Anything under a minute, zero or negative, counts as no play time.
        if (seconds < 60)
            return "No play time yet";
        var t = TimeSpan.FromSeconds(seconds);
        // Under an hour shows minutes only, e.g. 2,700 s reads "45 min played"; from an hour on,
        // hours and leftover minutes, e.g. 5,400 s reads "1 h 30 min played".
        return t.TotalHours < 1
            ? $"{(int)t.TotalMinutes} min played"
            : $"{(int)t.TotalHours} h {t.Minutes} min played";
    }

    /// <summary>
    /// "Played 2 h ago" reads better than a raw date for the common case of
    /// launching again the same day; older dates fall back to one calendar date.
    /// </summary>
    public static string FormatLastPlayed(DateTime? lastPlayedUtc, DateTime nowUtc)
    {
        if (lastPlayedUtc is null)
            return "Never played";
        // A last-played time later than now gives a negative age, which falls into "Played just
        // now".
        var age = nowUtc - lastPlayedUtc.Value;
        if (age < TimeSpan.FromMinutes(1))
            return "Played just now";
        if (age < TimeSpan.FromHours(1))
            return $"Played {(int)age.TotalMinutes} min ago";
        if (age < TimeSpan.FromDays(1))
            return $"Played {(int)age.TotalHours} h ago";
        // Ages from one day up to 29 whole days read in days, e.g. 50 hours reads "Played 2 d
        // ago".
        if (age < TimeSpan.FromDays(30))
            return $"Played {(int)age.TotalDays} d ago";
        // Only this branch converts to local time; the relative branches compare two UTC values
        // directly.
        return $"Last played {lastPlayedUtc.Value.ToLocalTime():d MMM yyyy}";
    }
}
