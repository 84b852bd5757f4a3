namespace BrabeVio.Services.Account;

/// <summary>
/// The launcher as the account realm knows it: the public client id it signs in as, and the
/// identity it asks for.
/// </summary>
public static class TalsabexClient
{
    /// <summary>
    /// A public client sends no client secret, so this id is all the launcher presents.
    /// </summary>
    public const string ClientId = "YOUR_OIDC_CLIENT_ID";

    /// <summary>The identity the launcher asks for.</summary>
    public const string Scope = "openid profile email offline_access";
}
