namespace BrabeVio.Models;

/// <summary>The bottom bar's state. Each state has its own button text, color, and behavior.</summary>
public enum BottomBarState
{
    /// <summary>
    /// HomePlay is 0, so a BottomBarState left at its default is HomePlay.
    /// </summary>
    HomePlay,      // Play button.
    HomeInstall,   // Install button (client not installed).
    HomeUpdate,    // Update button (update available).
    HomeSignIn,    // Sign In button.
    HomeInGame,    // Game is running.
    HomeImport,    // Import disc.
    HomeRebuild,   // Rebuild.
    SettingsSave,  // Unsaved changes on the settings page.
    Hidden,
    BrowseOnly,    // A page with nothing to act on: the bar shows its status, no button.
    Checking,
    Downloading,
    DownloadPaused,
    Importing,
    Error,
}

/// <summary>Which changelog ModalType.Changelog shows.</summary>
public enum ChangelogKind
{
    /// <summary>
    /// Launcher is 0, so a default ChangelogKind opens the launcher changelog.
    /// </summary>
    Launcher,
    Runtime,
}

/// <summary>What the open modal is showing.</summary>
public enum ModalType
{
    UpdatePrompt,
    CancelConfirm,
    OverwriteConfirm,
    LargeRedownloadConfirm,
    Onboarding,
    About,
    Changelog,
    InstallDialog,
    VerifyingInstall,
    ResetApp,
    LogoutConfirm,
    ExitConfirm,
    Log,
    UpscaleClips,
    RemoveUpscale,
    UninstallGame,
    SignIn,
    UnsupportedDisc, // The install folder holds files of the player's own that an install won't overwrite.
}

/// <summary>A page the launcher can navigate to.</summary>
public enum NavigationTarget
{
    Home,
    Game,
    Addons,
    Settings,
    Forum,
    Friends,
    Achievements,
    Messages,
    Account,
}

/// <summary>A step of the onboarding flow, in order.</summary>
public enum OnboardingStep
{
    /// <summary>
    /// Members follow the flow, so adding a step in the middle shifts the value of every later one.
    /// </summary>
    Welcome,
    InstallLocation,
    Preferences,
    Account,
    Done,
}

/// <summary>Where the account's cloud backup of this PC's saves stands right now.</summary>
public enum SaveBackupState
{
    /// <summary>Not signed in.</summary>
    NotSignedIn,

    /// <summary>Signed in, but these saves have not been backed up.</summary>
    NotBackedUp,

    /// <summary>These saves are backed up under this account.</summary>
    BackedUp,

    /// <summary>The account's backup changed under this PC.</summary>
    Conflict,
}

/// <summary>Where a launcher start is: what is blocking it, until Ready.</summary>
public enum StartupStep
{
    /// <summary>
    /// Listed in the order a start passes through them; Ready is last and blocks nothing.
    /// </summary>
    Settings,             // Reading settings
    SignIn,               // Restoring the account session
    Server,               // Pinging the launcher server
    Manifest,             // Getting the file list
    LauncherUpdate,       // A launcher update is downloading/applying (overlay)
    Ready,
}

/// <summary>Toast flavor.</summary>
public enum ToastType
{
    Success,
    Error,
    Warning,
    Info
}

/// <summary>How far verification goes when the user asks for a check.</summary>
public enum VerifyMode
{
    /// <summary>
    /// Full is 0, matching the Full default on GetFilesToUpdateAsync.
    /// </summary>
    Full,
    Quick,
}
