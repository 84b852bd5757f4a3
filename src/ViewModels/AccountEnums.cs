namespace BrabeVio.ViewModels;

/// <summary>Where Play takes the game from.</summary>
public enum PlaySource { ThisPc, Talsabex }

/// <summary>Where the account stands during onboarding.</summary>
public enum OnboardingAccountState { SignedOut, SigningIn, SignedIn }
