namespace BrabeVio.Helpers;

/// <summary>
/// Maps the launcher's known HTTP/network failure modes to friendly UI copy. The
/// raw exception payload ("Response status code does not indicate success: 401
/// (Unauthorized)") leaks framework jargon; this helper turns it into something an
/// end user can act on (e.g. "Sign in on the Account tab first" instead of "401").
///
/// Substring-matches the HTTP status code because EnsureSuccessStatusCode() doesn't
/// preserve the original HttpResponseMessage. Falls back to raw Message for
/// untyped exceptions so unexpected failures still name themselves.
/// </summary>
public static class ErrorMessages
{
    /// <summary>
    /// The checks run in order and the first match wins. A message that holds both "401" and "500"
    /// maps to the sign-in advice.
    /// </summary>
    public static string Friendly(Exception ex)
    {
        string raw = ex.Message;
        // The match is on plain digits anywhere in the message, so an unrelated "401" or "500" in
        // the text also matches.
        if (raw.Contains("401") || raw.Contains("Unauthorized"))
            return "Sign in on the Account tab first";
        if (raw.Contains("403") || raw.Contains("Forbidden"))
            return "Access denied. Contact server admin.";
        if (raw.Contains("500") || raw.Contains("Internal Server"))
            return "Server error. Try again later.";
        // Both a timeout message and a cancelled task map to timeout advice; a deliberate
        // cancellation reads the same.
        if (raw.Contains("timed out") || ex is TaskCanceledException)
            return "Connection timed out. Check your internet.";
        // Anything unrecognised passes through unchanged.
        return raw;
    }
}
