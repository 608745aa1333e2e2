using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;

namespace maintenance.Authentication.Abstractions;

/// <summary>
/// Strategy contract for pluggable authentication backends.
/// Implement this in provider-specific classes (WS-Fed, OIDC, future options).
/// </summary>
public interface IAuthProvider
{
    /// <summary>Unique mode key matched against AUTH_MODE, e.g. WSFED or OIDC.</summary>
    string Mode { get; }

    /// <summary>Registers provider-specific authentication handlers and options.</summary>
    AuthenticationBuilder Configure(AuthenticationBuilder builder, IConfiguration configuration);
}
