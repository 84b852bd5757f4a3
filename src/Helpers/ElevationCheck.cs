using System.Security.Principal;

namespace BrabeVio.Helpers;

/// <summary>
/// Windows admin-token check.
/// </summary>
public static class ElevationCheck
{
    /// <summary>
    /// True only for an elevated (full admin token) process. Any failure to read or
    /// check the token is treated as not elevated.
    /// </summary>
    public static bool IsRunningAsAdmin()
    {
        // A failure while reading the token counts as not elevated instead of surfacing an
        // exception to the caller.
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // The check reads the role on the current process token, so an unelevated run by an
            // admin account returns false.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
