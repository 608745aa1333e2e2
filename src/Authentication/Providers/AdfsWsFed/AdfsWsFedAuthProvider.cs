/*
 * Registers WS-Federation sign-in from configuration under the WSFED mode key. Configure reads the
 * settings and builds an issuer allowlist. It throws if the metadata address or realm is missing,
 * then adds the handler with SAML 1.1, SAML2 and JWT token handlers, issuer validation against
 * that allowlist, and a redirect hook that writes optional hints into each outgoing sign-in
 * message.
 */
using maintenance.Authentication.Abstractions;
using maintenance.Authentication.Configuration;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.WsFederation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols.WsFederation;
using Microsoft.IdentityModel.Tokens.Saml;
using Microsoft.IdentityModel.Tokens.Saml2;

namespace maintenance.Authentication.Providers.AdfsWsFed;

/// <summary>
/// AD FS WS-Fed provider. Keeps provider-specific settings in environment variables
/// so Windows claim naming, metadata source, and endpoint paths can change independently.
/// </summary>
public sealed class AdfsWsFedAuthProvider : IAuthProvider
{
    public const string Scheme = "WsFederation";

    public string Mode => AuthModes.WsFed;

    /// <summary>
    /// The method is implemented explicitly, so it can only be called through an IAuthProvider
    /// reference.
    /// </summary>
    AuthenticationBuilder IAuthProvider.Configure(AuthenticationBuilder builder, IConfiguration configuration)
    {
        var metadataAddress = configuration[AuthEnvironment.AdfsMetadataAddress];
        var realm = configuration[AuthEnvironment.AdfsRealm];
        // Only a missing setting falls back to /signin-wsfed; an empty string is passed through as
        // is.
        var callbackPath = configuration[AuthEnvironment.AdfsCallbackPath] ?? "/signin-wsfed";
        var replyUrl = configuration[AuthEnvironment.AdfsReply];
        var homeRealm = configuration[AuthEnvironment.AdfsHomeRealm];
        var authType = configuration[AuthEnvironment.AdfsAuthType];
        var configuredIssuers = configuration[AuthEnvironment.AdfsValidIssuers];

        // Build issuer allowlist with both https and http variants of each issuer.
        var validIssuerSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(configuredIssuers))
        {
            // Each semicolon-separated entry contributes its variants, and the case-insensitive
            // set drops repeats.
            foreach (var issuer in configuredIssuers
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(v => !string.IsNullOrWhiteSpace(v)))
            {
                foreach (var normalized in ExpandIssuerVariants(issuer))
                {
                    validIssuerSet.Add(normalized);
                }
            }
        }

        // This runs only when no issuer was configured. The issuer is the metadata address's
        // scheme and authority plus /adfs/services/trust, expanded to its http and https forms. If
        // the address is not absolute, the set stays empty.
        if (validIssuerSet.Count == 0 && Uri.TryCreate(metadataAddress, UriKind.Absolute, out var metadataUri))
        {
            var defaultIssuer = $"{metadataUri.Scheme}://{metadataUri.Authority}/adfs/services/trust";
            foreach (var normalized in ExpandIssuerVariants(defaultIssuer))
            {
                validIssuerSet.Add(normalized);
            }
        }

        var validIssuers = validIssuerSet.ToArray();

        // These checks throw while Configure runs, before any handler is added.
        if (string.IsNullOrWhiteSpace(metadataAddress))
        {
            throw new InvalidOperationException("Missing required configuration: ADFS_METADATA_ADDRESS");
        }

        if (string.IsNullOrWhiteSpace(realm))
        {
            throw new InvalidOperationException("Missing required configuration: ADFS_WTRELM");
        }

        return builder.AddWsFederation(options =>
        {
            // WS-Fed metadata and realm establish the trust relationship with AD FS.
            options.MetadataAddress = metadataAddress;
            options.Wtrealm = realm;
            options.CallbackPath = callbackPath;

            if (!string.IsNullOrWhiteSpace(replyUrl))
            {
                options.Wreply = replyUrl;
            }

            // Some edge ADFS setups issue SAML1.1 assertions with relative name identifiers containing spaces.
            // Fall back to IdentityModel handlers for broader interoperability.
            options.UseSecurityTokenHandlers = false;
            // Clearing first leaves exactly these three handlers, in this order.
            options.TokenHandlers.Clear();
            options.TokenHandlers.Add(new SamlSecurityTokenHandler());
            options.TokenHandlers.Add(new Saml2SecurityTokenHandler());
            options.TokenHandlers.Add(new JsonWebTokenHandler());

            options.TokenValidationParameters.ValidateIssuer = true;
            // When no issuers are configured and the metadata address is not absolute, this is an
            // empty array.
            options.TokenValidationParameters.ValidIssuers = validIssuers;

            options.Events.OnRedirectToIdentityProvider = context =>
            {
                // A message is created when none exists, so the hint assignments below have a
                // target.
                context.ProtocolMessage ??= new WsFederationMessage();

                if (!string.IsNullOrWhiteSpace(replyUrl))
                {
                    // The reply URL is written onto each outgoing message as well as set on the
                    // options.
                    context.ProtocolMessage.Wreply = replyUrl;
                }

                // Optional hints for controlling ADFS UX/authentication method.
                if (!string.IsNullOrWhiteSpace(homeRealm))
                {
                    context.ProtocolMessage.Whr = homeRealm;
                }

                if (!string.IsNullOrWhiteSpace(authType))
                {
                    context.ProtocolMessage.Wauth = authType;
                }

                return Task.CompletedTask;
            };
        });
    }

    /// <summary>
    /// Returns the issuer unchanged unless it is an absolute http or https URI. Otherwise it yields
    /// the https form and then the http form, each with the same authority, path, query and
    /// fragment. An issuer with no path gains a trailing slash, because PathAndQuery is "/".
    /// </summary>
    private static IEnumerable<string> ExpandIssuerVariants(string issuer)
    {
        if (!Uri.TryCreate(issuer, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            yield return issuer;
            yield break;
        }

        var pathAndQuery = uri.PathAndQuery + uri.Fragment;
        yield return $"{Uri.UriSchemeHttps}://{uri.Authority}{pathAndQuery}";
        yield return $"{Uri.UriSchemeHttp}://{uri.Authority}{pathAndQuery}";
    }
}
