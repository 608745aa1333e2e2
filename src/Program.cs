/*
 * Sets up a Razor Pages app whose users sign in through a remote provider picked from
 * configuration and then stay signed in by cookie. The provider adds its scheme to the shared
 * authentication builder, a claims transformation grants the admin role, and every page under
 * /Admin needs that role.
 */
using maintenance.Authentication.Abstractions;
using maintenance.Authentication.Configuration;
using maintenance.Authentication.Core;
using maintenance.Authentication.Providers.AdfsWsFed;
using maintenance.Authentication.Providers.Oidc;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

var builder = WebApplication.CreateBuilder(args);

// AUTH_MODE picks the provider; a mode that no provider has stops the start, so the app never
// runs without authentication.
var authMode = builder.Configuration[AuthEnvironment.AuthMode];
IAuthProvider[] providers = [new AdfsWsFedAuthProvider(), new OidcAuthProvider()];
// The match ignores case, so wsfed picks the same provider as WSFED.
var provider = providers.FirstOrDefault(p => string.Equals(p.Mode, authMode, StringComparison.OrdinalIgnoreCase))
    ?? throw new InvalidOperationException(
        $"Unsupported {AuthEnvironment.AuthMode} '{authMode}'; use one of: {string.Join(", ", providers.Select(p => p.Mode))}.");

var authentication = builder.Services
    .AddAuthentication(options =>
    {
        options.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme;
        options.DefaultChallengeScheme = AdfsWsFedAuthProvider.Scheme;
    })
    .AddCookie(options =>
    {
        // The app has no access-denied page: a signed-in user whom a policy refuses gets 403.
        options.Events.OnRedirectToAccessDenied = context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        };
    });
// The picked provider adds its own scheme to the builder that already holds the cookie scheme.
provider.Configure(authentication, builder.Configuration);

builder.Services.AddSingleton<IClaimsTransformation, AdminRoleClaimsTransformation>();
builder.Services.AddSingleton<IIdentityContextFactory, IdentityContextFactory>();
builder.Services.AddAuthorization(options =>
    options.AddPolicy("AdminOnly", policy => policy.RequireRole(AuthRoles.Admin)));
builder.Services.AddRazorPages(options => options.Conventions.AuthorizeFolder("/Admin", "AdminOnly"));

var app = builder.Build();
// Authentication runs first so that the authorization step sees the signed-in user and its admin
// role.
app.UseAuthentication();
app.UseAuthorization();
app.MapRazorPages();
app.Run();
