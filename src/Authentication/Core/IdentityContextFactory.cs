/*
 * Builds an IdentityContext from a principal's claims. Group and role values are collected with
 * case-insensitive duplicates removed. User id and display name are each taken from the first
 * value present in a fixed fallback order.
 */
using maintenance.Authentication.Abstractions;
using System.Security.Claims;

namespace maintenance.Authentication.Core;

/// <summary>
/// Converts authenticated ClaimsPrincipal into a provider-agnostic IdentityContext.
/// Keep claim-source mapping in this single factory for maintainability.
/// </summary>
public sealed class IdentityContextFactory : IIdentityContextFactory
{
    private static readonly string[] GroupClaimTypes =
    {
        // Common WS-Fed/SAML group claim names across providers/tenants.
        "groups",
        "group",
        "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid",
        "http://schemas.xmlsoap.org/claims/Group"
    };

    public IdentityContext Create(ClaimsPrincipal principal)
    {
        // A claim of any of the four types counts, so values under different claim names merge
        // into one list; of "Ops" and "OPS" only the first seen is kept.
        var groups = principal.Claims
            .Where(c => GroupClaimTypes.Contains(c.Type, StringComparer.OrdinalIgnoreCase))
            .Select(c => c.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var roles = principal.Claims
            .Where(c => c.Type == ClaimTypes.Role)
            .Select(c => c.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The result is never null: with no name identifier, no sub claim and no identity name,
        // the id is "unknown".
        var userId = principal.FindFirstValue(ClaimTypes.NameIdentifier)
            ?? principal.FindFirstValue("sub")
            ?? principal.Identity?.Name
            ?? "unknown";

        var displayName = principal.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")
            ?? principal.Identity?.Name
            ?? userId;

        return new IdentityContext
        {
            UserId = userId,
            DisplayName = displayName,
            Groups = groups,
            Roles = roles
        };
    }
}
