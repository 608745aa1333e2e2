using maintenance.Authentication.Core;
using System.Security.Claims;

namespace maintenance.Authentication.Abstractions;

/// <summary>
/// Normalizes provider claims into a shared IdentityContext shape used by controllers/views.
/// </summary>
public interface IIdentityContextFactory
{
    /// <summary>
    /// Expects an authenticated principal; with no claims the result has UserId "unknown" and empty
    /// collections.
    /// </summary>
    IdentityContext Create(ClaimsPrincipal principal);
}
