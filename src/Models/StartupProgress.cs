namespace BrabeVio.Models;

/// <summary>What the splash says and how full its bar is for each start-up step.</summary>
public static class StartupProgress
{
    /// <summary>The shortest time the splash stays up, so it never flashes by.</summary>
    public static readonly TimeSpan MinimumSplash = TimeSpan.FromSeconds(1.5);

    /// <summary>How much of the minimum is left after <paramref name="elapsed"/>; never negative.</summary>
    public static TimeSpan Remaining(TimeSpan minimum, TimeSpan elapsed) =>
        elapsed >= minimum ? TimeSpan.Zero : minimum - elapsed;

    public static string Describe(StartupStep step) => step switch
    {
        StartupStep.Settings => "Reading settings",
        StartupStep.SignIn => "Restoring your sign-in",
        StartupStep.Server => "Reaching the launcher server",
        StartupStep.Manifest => "Getting the file list",
        StartupStep.LauncherUpdate => "Updating the launcher",
        _ => "Ready",
    };

    /// <summary>The bar's fill once a step is under way: steps are even shares, Ready is full.</summary>
    public static double Fraction(StartupStep step) =>
        ((int)step + 1) / (double)((int)StartupStep.Ready + 1);
}
