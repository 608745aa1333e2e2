/*
 * Adds an Admin role claim to an authenticated primary identity when any of its group claims
 * matches a group listed in the AUTH_ADMIN_GROUPS setting, which is read again on every call.
 * Identities that are not authenticated, already hold the role, or meet an empty group list are
 * returned unchanged.
 */
using maintenance.Authentication.Configuration;
using Microsoft.AspNetCore.Authentication;
using System.Security.Claims;

namespace maintenance.Authentication.Core;

/// <summary>
/// Promotes users with configured ADFS groups into the Admin role claim.
/// This allows Windows group membership to authorize /Admin operations.
/// </summary>
public sealed class AdminRoleClaimsTransformation : IClaimsTransformation
{
    private static readonly string[] GroupClaimTypes =
    {
        "groups",
        "group",
        "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid",
        "http://schemas.xmlsoap.org/claims/Group"
    };

    private readonly IConfiguration _configuration;

    public AdminRoleClaimsTransformation(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        if (principal.Identity is not ClaimsIdentity identity || !identity.IsAuthenticated)
        {
            return Task.FromResult(principal);
        }

        // Returning early here means a principal that already holds Admin never receives a second
        // identical role claim.
        var hasAdminRole = identity.Claims.Any(c =>
            c.Type == ClaimTypes.Role && c.Value == AuthRoles.Admin);

        if (hasAdminRole)
        {
            return Task.FromResult(principal);
        }

        // A value of "a; ;b" splits to ["a","b"] because blank entries are dropped and the rest
        // trimmed; a missing setting becomes an empty array.
        var configuredGroups = (_configuration[AuthEnvironment.AdminGroups] ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (configuredGroups.Length == 0)
        {
            return Task.FromResult(principal);
        }

        var userGroups = identity.Claims
            .Where(c => GroupClaimTypes.Contains(c.Type, StringComparer.OrdinalIgnoreCase))
            .Select(c => c.Value);

        // Matching ignores case, so a group claim value DOMAIN\Ops matches a configured
        // domain\ops.
        var isAdmin = userGroups.Any(group => configuredGroups.Contains(group, StringComparer.OrdinalIgnoreCase));

        if (isAdmin)
        {
            identity.AddClaim(new Claim(ClaimTypes.Role, AuthRoles.Admin));
        }

        return Task.FromResult(principal);
    }
}
