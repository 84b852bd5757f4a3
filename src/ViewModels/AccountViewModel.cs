using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Services;
using BrabeVio.Services.Account;

namespace BrabeVio.ViewModels;

public partial class AccountViewModel : ViewModelBase {
    private readonly IAccountSession _session;
    private readonly IAccountApi _api;
    private readonly ISettingsService _settings;
    private readonly ILauncherLogs _logs;

    // Messages shared by the profile read and the display-name save.
    private const string Unreachable = "The account service could not be reached.";
    private const string Unreadable = "The account service answered a profile the launcher cannot read.";
    private const string SignInRefused = "The account service did not accept your sign-in. Sign in again.";

    [ObservableProperty]
    private bool _isLoggedIn;

    [ObservableProperty]
    private string _username;

    // Set when the account service's own record of the name differs from the one the
    // launcher signed in with.
    [ObservableProperty]
    private string _usernameNote;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Initial))]
    private string _displayName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEmail))]
    private string _email;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmailChipText))]
    private bool _isEmailVerified;

    [ObservableProperty]
    private string _joinedText = "";

    [ObservableProperty]
    private string _playTimeText = "";

    // Where the Play times table's numbers came from.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayTimeSourceText))]
    [NotifyPropertyChangedFor(nameof(PlayTimeSourceDetail))]
    [NotifyPropertyChangedFor(nameof(ShowsSessions))]
    private PlaySource _playSource;

    [ObservableProperty]
    private IReadOnlyList<GamePlay> _playByGame = Array.Empty<GamePlay>();

    // One row per game for the Play times table.
    [ObservableProperty]
    private IReadOnlyList<ProfileGameRowViewModel> _gameRows = Array.Empty<ProfileGameRowViewModel>();

    // UtcNow keeps the date read testable against a fixed clock.
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    public string PlayTimeSourceText => ProfileText.Source(PlaySource);
    public string PlayTimeSourceDetail => ProfileText.SourceDetail(PlaySource);

    // This PC's last game is not a session, so the "last played on this computer" chip the
    // source text overloads reads back as noise.
    public bool ShowsSessions => PlaySource == PlaySource.Talsabex;

    private IReadOnlyList<ProfileGameRowViewModel> BuildRows() {
        // Rows depend on both the sign-in state and the play list, so both change handlers call
        // this.
        var saves = IsLoggedIn ? SaveBackup.NotBackedUp : SaveBackup.NotSignedIn;
        // The clock is read once, so every row in one build measures against the same instant.
        var now = UtcNow();
        return PlayByGame.Select(play =>
            new ProfileGameRowViewModel(GameCatalog.Get(play.Game), play, saves, now))
            .ToList();
    }

    partial void OnIsLoggedInChanged(bool value) {
        GameRows = BuildRows();
    }

    partial void OnPlayByGameChanged(IReadOnlyList<GamePlay> value) {
        GameRows = BuildRows();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Initial))]
    private bool _isEditingDisplayName;

    [ObservableProperty]
    private string _displayNameDraft = "";

    [ObservableProperty]
    private string _displayNameError;

    [ObservableProperty]
    private string _errorMessage;

    // Save buttons disable once a save is already running.
    [ObservableProperty]
    private bool _isSaving;

    // Injectable so a test doesn't open a browser and can assert which URL opens.
    internal Action<string> OpenInBrowser { get; set; } = url =>
        Process.Start(new ProcessStartInfo(url) {
            UseShellExecute = true
        });

    public AccountViewModel(
        IAccountSession session,
        IAccountApi api,
        ISettingsService settings,
        ILauncherLogs logs) {
        _session = session;
        _api = api;
        _settings = settings;
        _logs = logs;
    }

    // First letter of the display name, uppercased, for the avatar dot
    public string Initial =>
        !string.IsNullOrEmpty(DisplayName) ? DisplayName.Substring(0, 1).ToUpperInvariant() : "";

    public bool HasEmail => !string.IsNullOrEmpty(Email);
    public string EmailChipText => IsEmailVerified ? "Verified" : "Unverified";

    public async Task LoadAsync() {
        // Clears what a previous load or edit left behind before the state is read again.
        ErrorMessage = null;
        IsEditingDisplayName = false;
        DisplayNameError = null;

        IsLoggedIn = _session.IsSignedIn;
        Username = _session.Username;
        // This PC's table is filled before the sign-in check, so a signed-out player and every
        // failed service read below still see local play times. Only a successful progress read
        // replaces them.
        ShowThisPcsPlay();
        if (!IsLoggedIn)
            return;

        try {
            var result = await _api.GetMeAsync();
            switch (result.Status) {
                case AccountApiStatus.Ok:
                    Show(result.Profile);
                    break;

                case AccountApiStatus.SignInRequired:
                    // Clearing IsLoggedIn rebuilds the rows through OnIsLoggedInChanged, so their
                    // save column switches to the signed-out state.
                    IsLoggedIn = false;
                    ErrorMessage = SignInRefused;
                    WriteLog("GET /me asked for sign-in: " + result.Error);
                    return;

                default:
                    // Everything else (server error, refused account, a body the client can't
                    // read) says who the service is not, so the message does too.
                    ErrorMessage = "The account service refused the profile.";
                    WriteLog("GET /me was refused: " + result.Error);
                    break;
            }
        } catch (HttpRequestException ex) {
            // An unreachable service leaves this PC's progress to read instead of nothing.
            ErrorMessage = Unreachable;
            WriteLog("GET /me failed: " + Detail(ex));
            // An unreachable service skips the progress request too. A refused or unreadable
            // profile still falls through to it, because the progress endpoint may answer when the
            // profile did not.
            return;
        } catch (JsonException ex) {
            // A 200 whose body the client cannot read says who the service is not either.
            ErrorMessage = Unreadable;
            WriteLog("GET /me answered a profile that breaks the contract: " + Detail(ex));
        }

        await ShowTalsabexsPlayAsync();
    }

    // This PC's launches, shown until the account service answers with its own record.
    private void ShowThisPcsPlay() {
        var settings = _settings.Load();
        var games = GameCatalog.All
            .Select(g => GamePlay.FromSettings(g.Id, settings.For(g.Id)))
            .ToList();
        ShowPlay(PlaySource.ThisPc, games, null);
    }

    // Overwrites the table only when the whole record reads, so a failed read keeps what
    // this PC's games last reported instead of zeroing it.
    private async Task ShowTalsabexsPlayAsync() {
        try {
            var result = await _api.GetProgressAsync();
            if (result.Status == AccountApiStatus.Ok) {
                var progress = result.Progress;
                var games = GameCatalog.All
                    .Select(g => GamePlay.FromProgress(g.Id, progress.For(g.Id)))
                    .ToList();
                ShowPlay(PlaySource.Talsabex, games, progress.PlayTimeSeconds);
            } else if (result.Status == AccountApiStatus.SignInRequired) {
                // Same as the profile read: the rows are rebuilt as signed out, and the local
                // table stays.
                IsLoggedIn = false;
                ErrorMessage = SignInRefused;
                WriteLog("GET /me/progress asked for sign-in: " + result.Error);
            } else {
                // An older service the launcher can still talk to, or one that refused: the
                // table keeps the last report this PC has, kept rather than zeroed
                WriteLog("GET /me/progress was refused, so the play time is this PC's: " + result.Error);
            }
        } catch (HttpRequestException ex) {
            WriteLog("GET /me/progress failed, so the play time is this PC's: " + Detail(ex));
        } catch (JsonException ex) {
            WriteLog("GET /me/progress answered progress that breaks the contract, so the play time is this PC's: " + Detail(ex));
        }
    }

    private void ShowPlay(PlaySource source, IReadOnlyList<GamePlay> games, long? total) {
        PlaySource = source;
        PlayByGame = games;
        // A total sent by the service wins over the per-game sum. With no total, games at 3600 and
        // 1800 seconds show 5400 seconds, formatted.
        PlayTimeText = GameTileViewModel.FormatPlayTime(total ?? games.Sum(g => g.PlayTimeSeconds));
    }

    // Where this page's refusals are kept for a bug report, under an Account section of
    // the active game's log
    private void WriteLog(string detail) {
        // Settings are reloaded on each write, so the entry goes to whichever game is active at
        // that moment.
        var log = _logs.For(_settings.Load().ActiveGame);
        log.BeginSection("Account");
        log.Append(detail);
    }

    private static string Detail(Exception ex) => ex.GetType().Name + ": " + ex.Message;

    private void Show(AccountInfo profile) {
        // The handle the sign-in was for stays on the card, with a note when the service
        // lists the account under another name
        Username = _session.Username;
        // Ordinal comparison, so a name that differs only in letter case still shows the note.
        UsernameNote = string.Equals(profile.Username, _session.Username, StringComparison.Ordinal)
            ? null
            : $"Talsabex's account service lists this account as {profile.Username}.";
        DisplayName = profile.DisplayName;
        Email = profile.Email;
        IsEmailVerified = profile.EmailVerified;
        // Converted to local time first. The invariant culture keeps the month abbreviation in
        // English whatever the machine's culture is.
        JoinedText = profile.CreatedAt
            .ToLocalTime()
            .ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void EditDisplayName() {
        // Editing is offered only while signed in. The save would be refused without a session.
        if (!IsLoggedIn)
            return;
        // A profile with no display name opens the box empty rather than null.
        DisplayNameDraft = DisplayName ?? "";
        DisplayNameError = null;
        IsEditingDisplayName = true;
    }

    [RelayCommand]
    private void CancelDisplayNameEdit() {
        IsEditingDisplayName = false;
        DisplayNameError = null;
    }

    [RelayCommand]
    private async Task SaveDisplayName() {
        // Drops a second press while a save is in flight, and a save arriving after the edit was
        // cancelled.
        if (!IsEditingDisplayName || IsSaving)
            return;

        IsSaving = true;
        DisplayNameError = null;
        try {
            var result = await _api.UpdateDisplayNameAsync(DisplayNameDraft);
            switch (result.Status) {
                case AccountApiStatus.Ok:
                    // The saved profile replaces every field on the card, including the username
                    // note, not just the display name.
                    Show(result.Profile);
                    IsEditingDisplayName = false;
                    break;

                case AccountApiStatus.Invalid:
                    // Worded by the service: shown beside the box, edit stays open with the
                    // draft intact
                    DisplayNameError = result.Error;
                    break;

                case AccountApiStatus.SignInRequired:
                    // Signing out makes editing unavailable (EditDisplayName refuses when signed
                    // out), so the box is closed instead of left open.
                    IsEditingDisplayName = false;
                    IsLoggedIn = false;
                    ErrorMessage = SignInRefused;
                    WriteLog("PATCH /me asked for sign-in: " + result.Error);
                    break;

                default:
                    // Server errors, refusals, and bodies the client can't read all say who
                    // the service is not, with the draft intact under the error
                    DisplayNameError = "The account service refused the change.";
                    WriteLog("PATCH /me was refused: " + result.Error);
                    break;
            }
        } catch (HttpRequestException ex) {
            // The draft is still in the box for a retry once the service answers again
            DisplayNameError = Unreachable;
            WriteLog("PATCH /me failed: " + Detail(ex));
        } catch (JsonException ex) {
            DisplayNameError = Unreadable;
            WriteLog("PATCH /me answered a profile that breaks the contract: " + Detail(ex));
        } finally {
            // Runs for every outcome, including exceptions other than the two caught, so the save
            // button never stays disabled.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void ManageAccountOnWeb() => Open(LauncherEndpoints.AccountConsole);

    [RelayCommand]
    private void SignOutEverywhere() => Open(LauncherEndpoints.AccountConsole);

    // Hands the account page to the default browser, saying what failed when the handoff
    // cannot be made
    private void Open(string url) {
        try {
            OpenInBrowser(url);
        } catch (Win32Exception ex) {
            ErrorMessage = "Windows could not open a browser for your account page.";
            WriteLog("Opening " + url + " failed: " + Detail(ex));
        }
    }
}
