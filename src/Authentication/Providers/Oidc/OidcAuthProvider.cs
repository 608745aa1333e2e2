using maintenance.Authentication.Abstractions;
using maintenance.Authentication.Configuration;
using Microsoft.AspNetCore.Authentication;

namespace maintenance.Authentication.Providers.Oidc;

/// <summary>
/// OIDC provider placeholder. Future implementation can register authentication handlers
/// based on AUTH_MODE without changing authorization policies or claim mapping.
/// </summary>
public sealed class OidcAuthProvider : IAuthProvider
{
    /// <summary>
    /// Scheme name reserved for the handler this provider would register.
    /// </summary>
    public const string Scheme = "oidc";

    /// <summary>
    /// Matched against AUTH_MODE; selecting it makes Configure throw at startup.
    /// </summary>
    public string Mode => AuthModes.Oidc;

    public AuthenticationBuilder Configure(AuthenticationBuilder builder, IConfiguration configuration)
    {
        // Failing at startup is deliberate, so a misconfigured mode never runs without
        // authentication.
        throw new NotSupportedException("OIDC provider is not implemented yet. Set AUTH_MODE=WSFED for current deployment.");
    }
}
