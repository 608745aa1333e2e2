/*
 * Checks the claim and setting rules of the program's services with hand-made principals. Each
 * test hosts the program in WSFED mode and takes the claims transformation, the WS-Federation
 * options or the identity-context factory from its container.
 */
using System.Security.Claims;
using maintenance.Authentication.Abstractions;
using maintenance.Authentication.Core;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.WsFederation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace maintenance.Tests;

public class RuleTests
{
    // Nothing here fetches the metadata, so its address needs no server.
    private const string Metadata = "https://sts.test:8443/FederationMetadata/2007-06/FederationMetadata.xml";

    [Fact]
    public async Task Admin_role_goes_once_to_signed_in_members_of_a_configured_group()
    {
        // The padded, semicolon-separated list must still match group values compared without
        // case.
        using var app = ProgramHost.Start(ProgramHost.WsFed(Metadata, ("AUTH_ADMIN_GROUPS", " Ops Admins ; DBA ")));
        var transformation = app.Services.GetRequiredService<IClaimsTransformation>();
        async Task<ClaimsPrincipal> Transform(string type, string group, string? authenticationType = "test") =>
            await transformation.TransformAsync(new(new ClaimsIdentity([new Claim(type, group)], authenticationType)));

        var member = await Transform("groups", "ops admins");
        // A second pass over the same principal must not add another admin role claim.
        await transformation.TransformAsync(member);

        Assert.Single(member.FindAll(c => c.Type == ClaimTypes.Role && c.Value == AuthRoles.Admin));
        Assert.True((await Transform("http://schemas.xmlsoap.org/claims/Group", "dba")).IsInRole(AuthRoles.Admin));
        // Only whole group names count: Ops is not Ops Admins, a roles claim is no group, and an
        // identity without an authentication type is not signed in.
        Assert.False((await Transform("groups", "Ops")).IsInRole(AuthRoles.Admin));
        Assert.False((await Transform("roles", "DBA")).IsInRole(AuthRoles.Admin));
        Assert.False((await Transform("groups", "DBA", authenticationType: null)).IsInRole(AuthRoles.Admin));
        // A change to configuration on the running host must hold for the next call, and a blank
        // list makes nobody admin.
        app.Services.GetRequiredService<IConfiguration>()["AUTH_ADMIN_GROUPS"] = " ";
        Assert.False((await Transform("groups", "DBA")).IsInRole(AuthRoles.Admin));
    }

    /// <summary>
    /// Worked cases: the configured http issuer yields its https and http forms in that order, the
    /// blank entry is dropped and urn:other stays as is. An empty setting derives both forms from
    /// the metadata host sts.test:8443.
    /// </summary>
    [Theory]
    [InlineData("http://adfs.test/adfs/services/trust; ;urn:other", "https://adfs.test/adfs/services/trust", "http://adfs.test/adfs/services/trust", "urn:other")]
    [InlineData("", "https://sts.test:8443/adfs/services/trust", "http://sts.test:8443/adfs/services/trust")]
    public void Allowed_issuers_are_the_configured_or_derived_ones_in_both_schemes(string configured, params string[] expected)
    {
        using var app = ProgramHost.Start(ProgramHost.WsFed(Metadata, ("ADFS_VALID_ISSUERS", configured)));

        var options = app.Services.GetRequiredService<IOptionsMonitor<WsFederationOptions>>().Get("WsFederation");

        Assert.Equal(expected, options.TokenValidationParameters.ValidIssuers);
    }

    [Fact]
    public void Identity_context_falls_back_for_missing_claims_and_merges_groups()
    {
        using var app = ProgramHost.Start(ProgramHost.WsFed(Metadata));
        var factory = app.Services.GetRequiredService<IIdentityContextFactory>();

        // Mixes all user-id and group claim types to show which wins: NameIdentifier beats sub,
        // and groups merge across the three types with OPS dropped as a case-insensitive repeat of
        // Ops.
        var full = factory.Create(new(new ClaimsIdentity([new(ClaimTypes.NameIdentifier, "S-1-5-21"), new("sub", "sub-1"),
            new(ClaimTypes.Name, "Alice"), new("groups", "Ops"), new("group", "OPS"), new("http://schemas.xmlsoap.org/claims/Group", "DBA"),
            new(ClaimTypes.Role, "Admin")], "test")));
        var subOnly = factory.Create(new(new ClaimsIdentity([new Claim("sub", "sub-1")], "test")));
        var upnOnly = factory.Create(new(new ClaimsIdentity([new Claim("upn", "alice@corp.test")], "test", "upn", ClaimTypes.Role)));
        var empty = factory.Create(new(new ClaimsIdentity()));

        Assert.Equal(("S-1-5-21", "Alice"), (full.UserId, full.DisplayName));
        Assert.Equal(["Ops", "DBA"], full.Groups);
        Assert.Equal(["Admin"], full.Roles);
        Assert.Equal(("sub-1", "sub-1"), (subOnly.UserId, subOnly.DisplayName));
        Assert.Equal(("alice@corp.test", "alice@corp.test"), (upnOnly.UserId, upnOnly.DisplayName));
        Assert.Equal(("unknown", "unknown", 0), (empty.UserId, empty.DisplayName, empty.Groups.Count));
    }
}
