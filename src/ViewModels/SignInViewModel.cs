using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Services;
using BrabeVio.Services.Account;

namespace BrabeVio.ViewModels;

// The sign-in panel. It owns the states it shows and the one task behind them: asking Talsabex for a
// code, waiting for the person to enter it, and reporting why it stopped. The token exchange stays
// behind IAccountSession, which is why this class can be built on a fake in the tests.
public partial class SignInViewModel(IAccountSession session, IToastService toast, Func<ILauncherLog> log)
    : ViewModelBase
{
    private readonly IAccountSession _session = session;
    private readonly IToastService _toast = toast;
    private readonly Func<ILauncherLog> _log = log;
    /// <summary>
    /// Source for the running flow only; each Start replaces it.
    /// </summary>
    private CancellationTokenSource? _cts;

    // The two external actions are seams, so a test reads what the view would have opened or copied
    // without opening anything.
    internal Action<string> OpenInBrowser { get; set; } = static url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    internal Action<string> CopyToClipboard { get; set; } = static text => System.Windows.Clipboard.SetText(text);

    // The task behind Start, kept so a test can await the flow it started. Never null, so awaiting it
    // before Start is a no-op.
    internal Task Flow { get; private set; } = Task.CompletedTask;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsCode), nameof(CanStartOver), nameof(CancelLabel))]
    private SignInStage _stage;

    [ObservableProperty]
    private bool _isCreateAccount;

    [ObservableProperty]
    private string _userCode = "";

    [ObservableProperty]
    private string _verificationUri = "";

    // Present when the issuer pre-fills the code, and then the page is opened with it rather than
    // asking the player to type the code twice.
    [ObservableProperty]
    private string? _verificationUriComplete;

    [ObservableProperty]
    private string _statusText = "";

    /// <summary>
    /// The code and page are shown only while waiting for approval, and the copy and open commands
    /// check the same.
    /// </summary>
    public bool ShowsCode => Stage == SignInStage.WaitingForApproval;

    public bool CanStartOver => Stage is SignInStage.Expired or SignInStage.Failed;

    /// <summary>
    /// Once a flow has ended without a sign-in there is nothing left to cancel, so the button reads
    /// Close.
    /// </summary>
    public string CancelLabel => Stage is SignInStage.Expired or SignInStage.Failed or SignInStage.Denied
        ? "Close"
        : "Cancel";

    // Raised when the panel can go: signed in, or the player cancelled.
    public event Action? CloseRequested;

    // The Task is kept so a test can await the flow.
    public void Start(bool createAccount)
    {
        // Cancelling the earlier flow first lets it end in the silent cancellation catch instead
        // of writing a failure over the new one.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        IsCreateAccount = createAccount;
        Flow = RunAsync(_cts.Token);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Clearing the previous code and page means a restarted flow never shows a stale code.
        UserCode = "";
        VerificationUri = "";
        VerificationUriComplete = null;
        Stage = SignInStage.Requesting;
        StatusText = "Asking Talsabex for a sign-in code.";

        try
        {
            DeviceRequest request = await _session.BeginSignInAsync(ct);
            // A cancel that lands while the request returns normally still stops here, before any
            // code is shown.
            ct.ThrowIfCancellationRequested();

            DeviceAuthorization? authorization = request.Authorization;

            if (authorization is null)
            {
                // The player is shown the plain reading and the wire detail goes to the log.
                Fail("Talsabex refused the sign-in. Start over to try again.",
                     "The device request was refused: " + request.Error);
                return;
            }

            UserCode = authorization.UserCode;
            VerificationUri = authorization.VerificationUri.AbsoluteUri;
            VerificationUriComplete = authorization.VerificationUriComplete?.AbsoluteUri;
            Stage = SignInStage.WaitingForApproval;
            StatusText = "Waiting for you to sign in on the page. This closes by itself when you are done.";

            DevicePollOutcome outcome = await _session.CompleteSignInAsync(authorization, ct);

            switch (outcome.Status)
            {
                case DevicePollStatus.SignedIn:
                    Stage = SignInStage.SignedIn;
                    StatusText = "";
                    // Relies on a SignedIn outcome always carrying Tokens.
                    _toast.Success("Welcome, " + outcome.Tokens!.Username, "You are signed in to Talsabex.");
                    CloseRequested?.Invoke();
                    break;

                case DevicePollStatus.Expired:
                    Stop(SignInStage.Expired,
                        "The code expired before the sign-in finished. Start over for a new code.");
                    break;

                case DevicePollStatus.Denied:
                    Stop(SignInStage.Denied,
                        "The sign-in was declined on the page, so the launcher stopped. You are not signed in.");
                    break;

                // Any other status is treated as a refusal.
                default:
                    Fail("Talsabex refused the sign-in. Start over to try again.",
                         "The token poll was refused: " + outcome.Error);
                    break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The player cancelled: nothing to say and no retry needed.
        }
        catch (HttpRequestException ex)
        {
            Fail("Talsabex's sign-in could not be reached. Check your connection, then start over.", Detail(ex));
        }
        catch (OidcProtocolException ex)
        {
            Fail("Talsabex's sign-in answered something the launcher cannot use.", Detail(ex));
        }
        catch (Win32Exception ex)
        {
            // The sign-in succeeded but could not be kept: there is no playable account without it.
            Fail("You signed in, but Windows Credential Manager would not keep the sign-in. Start over to try again.", Detail(ex));
        }
    }

    private void Fail(string status, string detail)
    {
        WriteLog(detail);
        Stop(SignInStage.Failed, status);
    }

    // Registering "Sign-in" keeps anything that fails under it apart from other sections of the log.
    private void WriteLog(string detail)
    {
        // The log is obtained through the factory on each write, so it is only fetched when there
        // is something to write.
        ILauncherLog launcherLog = _log();
        launcherLog.BeginSection("Sign-in");
        launcherLog.Append(detail);
    }

    private static string Detail(Exception ex) => ex.GetType().Name + ": " + ex.Message;

    private void Stop(SignInStage stage, string status)
    {
        Stage = stage;
        StatusText = status;
    }

    [RelayCommand]
    private void Cancel()
    {
        // Idle means no flow is running, so a second Cancel raises no second CloseRequested.
        if (Stage == SignInStage.Idle)
            return;

        // Cancelled before going Idle, so the running flow's cancellation ends in the silent
        // catch.
        _cts?.Cancel();
        Stage = SignInStage.Idle;
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void StartOver()
    {
        // Denied offers only Close, and a restart is allowed after expiry or failure.
        if (!CanStartOver)
            return;

        // Repeats the same kind of attempt, sign-in or account creation.
        Start(IsCreateAccount);
    }

    [RelayCommand]
    private void OpenBrowser()
    {
        if (!ShowsCode)
            return;

        // The pre-filled page saves typing the code, and the plain page is the fallback.
        string target = VerificationUriComplete ?? VerificationUri;

        try
        {
            OpenInBrowser(target);
        }
        catch (Win32Exception ex)
        {
            // The flow keeps waiting. Only opening the page failed, so the player is sent there by
            // hand.
            WriteLog("Opening " + target + " failed: " + Detail(ex));
            _toast.Warning("No browser opened", "Open the page shown here yourself and enter the code.");
        }
    }

    [RelayCommand]
    private void CopyCode()
    {
        if (!ShowsCode)
            return;

        try
        {
            CopyToClipboard(UserCode);
            _toast.Info("Code copied", UserCode);
        }
        catch (ExternalException ex)
        {
            WriteLog("Copying the code failed: " + Detail(ex));
            _toast.Warning("Could not copy the code", "Another program is holding the clipboard. Type the code on the page instead.");
        }
    }
}
