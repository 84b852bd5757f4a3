using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Services.Account;

namespace BrabeVio.ViewModels;

/// <summary>
/// The onboarding account card's whole behaviour, kept out of the window that draws it.
/// </summary>
public partial class OnboardingAccountViewModel : ViewModelBase
{
    private readonly IAccountSession _session;
    private readonly Func<bool, bool> _openSignIn;

    /// <param name="openSignIn">Opens the sign-in window; returns false when it could not be opened.</param>
    public OnboardingAccountViewModel(IAccountSession session, Func<bool, bool> openSignIn)
    {
        _session = session;
        _openSignIn = openSignIn;
        _session.AuthStateChanged += OnAuthStateChanged;
        // Shows the current state at once, since the event only reports later changes.
        ShowAccountState(_session.IsSignedIn);
    }

    /// <summary>
    /// The sign-in window went away. Whether the user is signed in is decided by reading the session.
    /// </summary>
    public void SignInClosed()
    {
        // The session is read instead of trusting the window's result, so a window closed mid-way
        // still leaves the card matching the real session.
        ShowAccountState(_session.IsSignedIn);
    }

    /// <summary>
    /// Called from the session's background deliveries too, which are <i>not</i> on the dispatcher.
    /// </summary>
    private void OnAuthStateChanged(bool signedIn)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Invoke blocks the background delivery until the UI thread has shown the new state,
            // then the re-entered call passes the access check.
            dispatcher.Invoke(() => OnAuthStateChanged(signedIn));
            return;
        }

        ShowAccountState(signedIn);
    }


    private void ShowAccountState(bool signedIn)
    {
        // Username is cleared when signed out so SignedInText never shows a stale name.
        Username = signedIn ? _session.Username : null;
        State = signedIn
            ? OnboardingAccountState.SignedIn
            : OnboardingAccountState.SignedOut;
    }


    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSignedIn))]
    private OnboardingAccountState _state;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SignedInText))]
    private string? _username;

    public bool IsSignedIn => State == OnboardingAccountState.SignedIn;
    public string SignedInText => $"Signed in as {Username}";

    [RelayCommand]
    private void SignIn()
    {
        Begin(createAccount: false);
    }

    [RelayCommand]
    private void CreateAccount()
    {
        Begin(createAccount: true);
    }

    /// <param name="createAccount">Whether the sign-in window should start on account creation.</param>
    private void Begin(bool createAccount)
    {
        // Only a signed-out card starts a sign-in; a second click while SigningIn or SignedIn is
        // ignored.
        if (State != OnboardingAccountState.SignedOut)
        {
            return;
        }

        // Set before opening the window so the card shows progress and repeated clicks are refused
        // during the call.
        State = OnboardingAccountState.SigningIn;
        if (!_openSignIn(createAccount))
        {
            // The window never opened, so no close will come to reset the state; it is reset here.
            State = OnboardingAccountState.SignedOut;
        }
    }
}
