using System.Collections.Generic;

namespace maintenance.Authentication.Core;

/// <summary>
/// Normalized identity shape used across ADFS WS-Fed and future OIDC providers.
/// Controllers and services should consume this model instead of provider-specific claims.
/// </summary>
public sealed class IdentityContext
{
    /// <summary>
    /// Falls back to "unknown" when no identifying claim is present, so it is never null but may
    /// not be unique.
    /// </summary>
    public required string UserId { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>
    /// Distinct case-insensitively; values are kept in their raw form (names or SIDs).
    /// </summary>
    public required IReadOnlyCollection<string> Groups { get; init; }

    public required IReadOnlyCollection<string> Roles { get; init; }
}
