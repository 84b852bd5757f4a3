namespace BrabeVio.ViewModels;

/// <summary>Which moment of the sign-in the account page shows.</summary>
public enum SignInStage
{
    Idle,               // no sign-in started
    Requesting,         // the request is in flight
    WaitingForApproval, // waiting for the player to approve in the browser
    /// <summary>
    /// SignedIn, Expired and Denied match DevicePollStatus; Refused has no stage here.
    /// </summary>
    SignedIn,
    Expired,            // the authorization lapsed before the browser finished
    Denied,             // the player refused
    Failed,
}
