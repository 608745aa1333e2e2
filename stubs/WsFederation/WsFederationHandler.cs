// Stand-in for the WS-Federation authentication handler of ASP.NET Core, which is served only for
// ASP.NET Core 2. It hands on to the served WS-Federation and token packages for the protocol.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.WsFederation;

namespace Microsoft.AspNetCore.Authentication.WsFederation;

/// <summary>
/// Redirects challenges to the identity provider's passive endpoint and signs in the user whose
/// token comes back to the callback path.
/// </summary>
public class WsFederationHandler : RemoteAuthenticationHandler<WsFederationOptions>
{
    public WsFederationHandler(IOptionsMonitor<WsFederationOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    private new WsFederationEvents Events => (WsFederationEvents)base.Events;

    // wctx carries the authentication properties, so they are protected like a cookie.
    private PropertiesDataFormat StateFormat => new(Context.RequestServices
        .GetRequiredService<IDataProtectionProvider>().CreateProtector(GetType().FullName!, Scheme.Name));

    private Task<WsFederationConfiguration> GetConfigurationAsync()
    {
        Options.ConfigurationManager ??= new ConfigurationManager<WsFederationConfiguration>(
            Options.MetadataAddress, new WsFederationConfigurationRetriever(), new HttpDocumentRetriever());
        return Options.ConfigurationManager.GetConfigurationAsync(Context.RequestAborted);
    }

    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        var configuration = await GetConfigurationAsync();
        if (string.IsNullOrEmpty(properties.RedirectUri))
        {
            properties.RedirectUri = OriginalPathBase + OriginalPath + Request.QueryString;
        }

        GenerateCorrelationId(properties);
        var context = new RedirectContext(Context, Scheme, Options, properties)
        {
            ProtocolMessage = new WsFederationMessage
            {
                IssuerAddress = configuration.TokenEndpoint,
                Wa = WsFederationConstants.WsFederationActions.SignIn,
                Wtrealm = Options.Wtrealm,
                Wreply = Options.Wreply ?? BuildRedirectUri(Options.CallbackPath),
                Wctx = StateFormat.Protect(properties)
            }
        };
        // Unlike ASP.NET Core's handler, which returns without redirecting when the event marks
        // the context as handled, this stub always redirects after the event.
        await Events.RedirectToIdentityProvider(context);
        Response.Redirect(context.ProtocolMessage!.CreateSignInUrl());
    }

    protected override async Task<HandleRequestResult> HandleRemoteAuthenticateAsync()
    {
        if (!HttpMethods.IsPost(Request.Method) || !Request.HasFormContentType)
        {
            return HandleRequestResult.Fail("The WS-Federation answer must be a form post.");
        }

        var form = await Request.ReadFormAsync(Context.RequestAborted);
        var message = new WsFederationMessage(form.Select(p => new KeyValuePair<string, string[]>(p.Key, p.Value.ToArray()!)));
        var properties = message.Wctx is null ? null : StateFormat.Unprotect(message.Wctx);
        if (properties is null)
        {
            return HandleRequestResult.Fail("The WS-Federation answer has no valid wctx.");
        }

        if (!ValidateCorrelationId(properties))
        {
            return HandleRequestResult.Fail("Correlation failed.", properties);
        }

        var token = message.GetToken();
        if (string.IsNullOrEmpty(token))
        {
            return HandleRequestResult.Fail("The WS-Federation answer holds no token.", properties);
        }

        var configuration = await GetConfigurationAsync();
        var parameters = Options.TokenValidationParameters.Clone();
        parameters.IssuerSigningKeys = configuration.SigningKeys;
        if (parameters.ValidAudience is null && parameters.ValidAudiences is null)
        {
            parameters.ValidAudience = Options.Wtrealm;
        }

        var errors = new List<Exception>();
        foreach (var handler in Options.TokenHandlers)
        {
            var result = await handler.ValidateTokenAsync(token, parameters);
            if (result.IsValid)
            {
                // The ticket is made straight from the validated identity: this stub raises no
                // SecurityTokenReceived or SecurityTokenValidated event, which ASP.NET Core's
                // handler raises before signing in.
                return HandleRequestResult.Success(new AuthenticationTicket(new ClaimsPrincipal(result.ClaimsIdentity), properties, Scheme.Name));
            }

            errors.Add(result.Exception);
        }

        return HandleRequestResult.Fail(new AggregateException("No token handler validated the token.", errors), properties);
    }
}
