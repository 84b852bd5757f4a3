using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Helpers;
using BrabeVio.Models;

namespace BrabeVio.ViewModels;

/// <summary>
/// Everything the persistent bottom bar needs: the primary action button, the
/// secondary link, download progress and the status line. MainWindow
/// owns one instance and feeds it the shared launch state, so any page (or the
/// window itself) can read or drive the same bar.
/// </summary>
public partial class BottomBarViewModel : ViewModelBase
{
    // ---- state machine ----
    [ObservableProperty] private BottomBarState _state = BottomBarState.Checking;

    // ---- download state (also drives the inline progress bar) ----
    [ObservableProperty] private double _downloadProgress;     // 0..100 when not indeterminate
    [ObservableProperty] private string _downloadText = "";    // "Downloading 312 MB at 4.2 MB/s"
    [ObservableProperty] private string _downloadDetail = "";  // "1,204 / 3,870 files"
    [ObservableProperty] private string _downloadSpeed = "";   // "4.2 MB/s" (indeterminate states)
    [ObservableProperty] private string _clientStatus = "";    // "Checking your files" / "Updating: …"
    [ObservableProperty] private bool _hasError;

    // ---- launcher self-update (the "New Talsabex" pill) ----
    [ObservableProperty] private bool _launcherUpdateAvailable;
    [ObservableProperty] private string _launcherUpdateVersion = "";
    [ObservableProperty] private double _launcherUpdateProgress;
    [ObservableProperty] private string _launcherUpdateStatus = "";
    [ObservableProperty] private bool _isUpdatingLauncher;

    /// <summary>The launcher can update itself whenever no game download is running or paused.</summary>
    public bool CanUpdateLauncher => !IsUpdatingLauncher
        && State is not (BottomBarState.Downloading or BottomBarState.DownloadPaused);

    // ---- interaction enabled flags ----
    [ObservableProperty] private bool _secondaryEnabled = true;
    [ObservableProperty] private string? _secondaryTooltip;
    [ObservableProperty] private bool _primaryEnabled = true;
    [ObservableProperty] private string? _primaryTooltip;
    [ObservableProperty] private string? _offlineWarning;

    // ---- set by MainWindow ----
    [ObservableProperty] private bool _debugEnabled;
    [ObservableProperty] private bool _hasLog;

    // ---- button actions (wired by MainWindow) ----
    public IRelayCommand? PrimaryActionCommand { get; set; }
    public IRelayCommand? SecondaryActionCommand { get; set; }
    public IRelayCommand? UpdateLauncherCommand { get; set; }
    public IRelayCommand? RetryConnectionCommand { get; set; }
    public IRelayCommand? OpenLogCommand { get; set; }

    /// <summary>"View log" appears in debug mode when a log exists and no download is in progress.</summary>
    public bool ShowLogLink => DebugEnabled && HasLog && !IsInDownloadMode;

    /// <summary>
    /// Every computed face reads State, and the generated setter only announces State itself. A new
    /// derived property that depends on State has to be added here, or the bar keeps showing the
    /// old value.
    /// </summary>
    partial void OnStateChanged(BottomBarState value)
    {
        // Recompute every button's face and visibility on any state change.
        OnPropertyChanged(nameof(PrimaryText));
        OnPropertyChanged(nameof(PrimaryIcon));
        OnPropertyChanged(nameof(PrimaryVisible));
        OnPropertyChanged(nameof(SecondaryVisible));
        OnPropertyChanged(nameof(SecondaryText));
        OnPropertyChanged(nameof(SecondaryIcon));
        // ShowLogLink depends on IsInDownloadMode, so both are raised after any state change.
        OnPropertyChanged(nameof(IsInDownloadMode));
        OnPropertyChanged(nameof(PrimaryBackgroundKey));
        // PrimaryBackground is resolved from PrimaryBackgroundKey on each read, so raising the key
        // alone would leave the bound brush stale.
        OnPropertyChanged(nameof(PrimaryBackground));
        OnPropertyChanged(nameof(CanUpdateLauncher));
        OnPropertyChanged(nameof(ShowLogLink));
    }

    /// <summary>
    /// CanUpdateLauncher is computed, so the bindings only hear about it through this hook and the
    /// State hook; any new input to it needs its own notification.
    /// </summary>
    partial void OnIsUpdatingLauncherChanged(bool value) => OnPropertyChanged(nameof(CanUpdateLauncher));

    /// <summary>
    /// SecondaryVisible reads DebugEnabled in the Importing case, so toggling debug mode must
    /// re-raise it as well as ShowLogLink.
    /// </summary>
    partial void OnDebugEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(SecondaryVisible));
        OnPropertyChanged(nameof(ShowLogLink));
    }

    partial void OnHasLogChanged(bool value) => OnPropertyChanged(nameof(ShowLogLink));

    // -------------------- derived button faces --------------------

    public string PrimaryText => State switch
    {
        BottomBarState.HomePlay => "PLAY",
        BottomBarState.HomeInstall => "INSTALL RUNTIME",
        BottomBarState.HomeUpdate => "UPDATE",
        BottomBarState.HomeSignIn => "SIGN IN",
        BottomBarState.HomeInGame => "GAME RUNNING",
        BottomBarState.HomeImport => "IMPORT ISO",
        BottomBarState.HomeRebuild => "REBUILD AND PLAY",
        BottomBarState.SettingsSave => "SAVE",
        BottomBarState.Downloading => "PAUSE",
        BottomBarState.DownloadPaused => "RESUME",
        BottomBarState.Importing => "CANCEL",
        BottomBarState.Error => "RETRY",
        _ => "",
    };

    /// <summary>
    /// The glyphs are icon-font code points. Play, Rebuild and Resume share one glyph, and Update
    /// and Retry share another.
    /// </summary>
    public string PrimaryIcon => State switch
    {
        BottomBarState.HomePlay => "\uE13C",      // play
        BottomBarState.HomeInstall => "\uE0B2",   // download
        BottomBarState.HomeUpdate => "\uE145",    // sync
        BottomBarState.HomeSignIn => "\uE10D",    // sign in
        BottomBarState.HomeInGame => "\uE0DF",    // info
        BottomBarState.HomeImport => "\uE0AF",    // import
        BottomBarState.HomeRebuild => "\uE13C",   // play
        BottomBarState.SettingsSave => "\uE14D",  // save
        BottomBarState.Downloading => "\uE12E",   // pause
        BottomBarState.DownloadPaused => "\uE13C", // play
        BottomBarState.Importing => "\uE1B2",     // cancel
        BottomBarState.Error => "\uE145",         // retry
        _ => "",
    };

    /// <summary>
    /// Only Hidden and BrowseOnly hide the primary button. Checking and any unlisted state show it
    /// with the empty text and icon from the default arms.
    /// </summary>
    public bool PrimaryVisible => State is not (BottomBarState.Hidden or BottomBarState.BrowseOnly);

    /// <summary>
    /// Install and sign-in are listed explicitly as false. Downloading, Error, SettingsSave,
    /// Checking and any unlisted state fall to the default and hide the link.
    /// </summary>
    public bool SecondaryVisible => State switch
    {
        BottomBarState.HomePlay or BottomBarState.HomeUpdate or BottomBarState.HomeInGame
            or BottomBarState.HomeImport or BottomBarState.HomeRebuild => true,
        BottomBarState.HomeInstall or BottomBarState.HomeSignIn => false,
        BottomBarState.DownloadPaused => true,
        BottomBarState.Importing => DebugEnabled,   // Install log link (debug builds only)
        _ => false,
    };

    /// <summary>
    /// These cases must stay aligned with SecondaryVisible. A state that is visible with an empty
    /// text would render a blank link.
    /// </summary>
    public string SecondaryText => State switch
    {
        BottomBarState.HomePlay or BottomBarState.HomeUpdate or BottomBarState.HomeInGame
            or BottomBarState.HomeImport or BottomBarState.HomeRebuild => "Check for Updates",
        BottomBarState.DownloadPaused => "CANCEL",
        BottomBarState.Importing => "VIEW LOG",
        _ => "",
    };

    public string SecondaryIcon => State switch
    {
        BottomBarState.HomePlay or BottomBarState.HomeUpdate or BottomBarState.HomeInGame
            or BottomBarState.HomeImport or BottomBarState.HomeRebuild => "\uE145",  // refresh
        BottomBarState.DownloadPaused => "\uE1B2",                 // cancel
        BottomBarState.Importing => "\uE45F",                      // open in app
        _ => "",
    };

    /// <summary>iOS-style toggle vs default content button (MainWindow picks the style from this).</summary>
    public bool IsInDownloadMode => State is BottomBarState.Downloading or BottomBarState.DownloadPaused or BottomBarState.Importing;

    /// <summary>
    /// An unlisted state, Checking included, uses the play brush.
    /// </summary>
    public string PrimaryBackgroundKey => State switch
    {
        BottomBarState.SettingsSave => "AccentGoldBrush",
        BottomBarState.HomeSignIn or BottomBarState.Downloading or BottomBarState.Importing or BottomBarState.Error => "UpdateButtonBrush",
        _ => "PlayButtonBrush",
    };

    /// <summary>
    /// The brush is looked up on every read, so a theme that replaces the resource takes effect on
    /// the next state change.
    /// </summary>
    public Brush PrimaryBackground => FindBrush(PrimaryBackgroundKey);

    /// <summary>
    /// When there is no running Application, as in a designer or a test, or when the key is
    /// missing, the lookup falls back to gray instead of returning null.
    /// </summary>
    private static Brush FindBrush(string key)
        => (System.Windows.Application.Current?.TryFindResource(key) as Brush) ?? Brushes.Gray;
}
