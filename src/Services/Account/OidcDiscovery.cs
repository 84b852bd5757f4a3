namespace BrabeVio.Services.Account;

/// <summary>
/// The endpoints an OpenID Connect realm publishes for itself.
/// </summary>
public sealed record OidcDiscovery(
    Uri Issuer,
    Uri DeviceAuthorizationEndpoint,
    Uri TokenEndpoint,
    Uri EndSessionEndpoint);
