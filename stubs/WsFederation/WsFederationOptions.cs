// Stand-in for the WS-Federation authentication options of ASP.NET Core, which is served only for
// ASP.NET Core 2: the members that the AD FS provider sets and that WsFederationHandler reads.
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.WsFederation;
using Microsoft.IdentityModel.Tokens;

namespace Microsoft.AspNetCore.Authentication.WsFederation;

/// <summary>
/// Registers the WS-Federation remote scheme.
/// </summary>
public static class WsFederationExtensions
{
    public static AuthenticationBuilder AddWsFederation(this AuthenticationBuilder builder, Action<WsFederationOptions> configureOptions)
        => builder.AddRemoteScheme<WsFederationOptions, WsFederationHandler>("WsFederation", "WsFederation", configureOptions);
}

/// <summary>
/// Options of the WS-Federation scheme: where the metadata is, who the relying party is, and how
/// the returned token is validated.
/// </summary>
public class WsFederationOptions : RemoteAuthenticationOptions
{
    public WsFederationOptions()
    {
        CallbackPath = "/signin-wsfed";
        Events = new WsFederationEvents();
    }

    public string? MetadataAddress { get; set; }

    public string? Wtrealm { get; set; }

    /// <summary>
    /// Where the identity provider posts its answer; the absolute callback URL when unset.
    /// </summary>
    public string? Wreply { get; set; }

    /// <summary>
    /// Kept for the provider's sake; only TokenHandlers validate tokens here.
    /// </summary>
    public bool UseSecurityTokenHandlers { get; set; }

    /// <summary>
    /// Tried in order; the first that validates the token signs the user in.
    /// </summary>
    public ICollection<TokenHandler> TokenHandlers { get; } = new List<TokenHandler>();

    public TokenValidationParameters TokenValidationParameters { get; set; } = new();

    public new WsFederationEvents Events
    {
        get => (WsFederationEvents)base.Events;
        set => base.Events = value;
    }

    // Made on first use, so the metadata is fetched once per scheme and refreshed by its schedule.
    internal ConfigurationManager<WsFederationConfiguration>? ConfigurationManager { get; set; }
}

/// <summary>
/// WS-Federation events: the remote events plus the hook before the redirect to the identity provider.
/// </summary>
public class WsFederationEvents : RemoteAuthenticationEvents
{
    public Func<RedirectContext, Task> OnRedirectToIdentityProvider { get; set; } = _ => Task.CompletedTask;

    public virtual Task RedirectToIdentityProvider(RedirectContext context) => OnRedirectToIdentityProvider(context);
}

/// <summary>
/// Carries the sign-in message that is about to be sent to the identity provider.
/// </summary>
public class RedirectContext : PropertiesContext<WsFederationOptions>
{
    public RedirectContext(HttpContext context, AuthenticationScheme scheme, WsFederationOptions options, AuthenticationProperties properties)
        : base(context, scheme, options, properties)
    {
    }

    public WsFederationMessage? ProtocolMessage { get; set; }
}
