namespace BrabeVio.Helpers;

/// <summary>
/// URLs for the three servers the launcher talks to: the public download feed, the
/// backend API, and the Keycloak realm. Each paired with a <see cref="Uri"/> form for
/// HttpClient.
/// </summary>
public static class LauncherEndpoints
{
    /// <summary>Public download feed: every launcher-side JSON manifest and asset bundle.</summary>
    public const string BaseUrl = "https://dl.launcher.example/";

    /// <summary>Backend API origin.</summary>
    public const string ApiUrl = "https://api.launcher.example/";

    /// <summary>Keycloak realm issuer URL.</summary>
    public const string RealmUrl = "https://auth.launcher.example/realms/talsabex/";

    /// <summary>
    /// Base ends in "/", so the relative Uri combines below append paths under it rather than
    /// replacing its last segment.
    /// </summary>
    private static readonly Uri Base = new(BaseUrl);

    /// <summary>URL form of <see cref="ApiUrl"/>.</summary>
    public static Uri Api { get; } = new(ApiUrl);

    /// <summary>URL form of <see cref="RealmUrl"/>.</summary>
    public static readonly Uri Realm = new(RealmUrl);

    /// <summary>Realms this one has replaced.</summary>
    public static readonly IReadOnlyList<Uri> RetiredRealms =
        [new("https://auth.legacy-host.example/realms/talsabex/")];

    /// <summary>The realm's Keycloak account console.</summary>
    public static string AccountConsole => new Uri(Realm, "account/").ToString();

    /// <summary>URL form of <see cref="BaseUrl"/>, for HttpClient base addresses.</summary>
    public static Uri Site => Base;

    /// <summary>Runtime version manifest.</summary>
    public static string Manifest => new Uri(Base, "client/manifest.json").ToString();

    /// <summary>Mod version manifest.</summary>
    public static string ModManifest => new Uri(Base, "client/mods.json").ToString();

    /// <summary>Runtime changelog (rolling, not versioned).</summary>
    public static string RuntimeChangelog => new Uri(Base, "client/changelog.md").ToString();

    /// <summary>Launcher feed prefix.</summary>
    public static string LauncherFeed => new Uri(Base, LauncherFeedPath).ToString();

    /// <summary>The feed's path component.</summary>
    public const string LauncherFeedPath = "client/launcher/";

    /// <summary>Launcher self-update changelog (versioned, separate from runtime changelog).</summary>
    public static string LauncherChangelog => new Uri(Base, "client/launcher/changelog.md").ToString();

    /// <summary>Tool pack manifest URL for the named pack (e.g. "ffmpeg").</summary>
    public static string ToolPack(string name) => new Uri(Base, $"client/tools/{name}/manifest.json").ToString();
}
