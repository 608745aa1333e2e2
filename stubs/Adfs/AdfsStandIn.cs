// Plain stand-in for AD FS, which can't be had here: it serves federation metadata, a sign-in
// form that trusts whatever user and groups are typed, and SAML 2.0 tokens signed with a key made
// at each start. For trying the program on one machine, never for guarding anything.
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Tokens.Saml2;

namespace Adfs;

/// <summary>
/// The stand-in's start; Build lets the tests host it too.
/// </summary>
public static class AdfsStandIn
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.Create(args);
        var certificate = new CertificateRequest("CN=Stand-in AD FS token signing", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var signing = new SigningCredentials(new X509SecurityKey(certificate), SecurityAlgorithms.RsaSha256Signature, SecurityAlgorithms.Sha256Digest);

        // AD FS names its issuer with http whatever scheme it is served on.
        static string Issuer(HttpRequest request) => $"http://{request.Host}/adfs/services/trust";

        app.MapGet("/FederationMetadata/2007-06/FederationMetadata.xml", (HttpRequest request) => Results.Content($"""
            <EntityDescriptor xmlns="urn:oasis:names:tc:SAML:2.0:metadata" entityID="{Issuer(request)}">
              <RoleDescriptor xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:fed="http://docs.oasis-open.org/wsfed/federation/200706" xsi:type="fed:SecurityTokenServiceType" protocolSupportEnumeration="http://docs.oasis-open.org/wsfed/federation/200706">
                <KeyDescriptor use="signing"><KeyInfo xmlns="http://www.w3.org/2000/09/xmldsig#"><X509Data><X509Certificate>{Convert.ToBase64String(certificate.RawData)}</X509Certificate></X509Data></KeyInfo></KeyDescriptor>
                <fed:PassiveRequestorEndpoint><EndpointReference xmlns="http://www.w3.org/2005/08/addressing"><Address>https://{request.Host}/adfs/ls/</Address></EndpointReference></fed:PassiveRequestorEndpoint>
              </RoleDescriptor>
            </EntityDescriptor>
            """, "application/xml"));

        // The form posts back to this URL, whose query carries wtrealm, wreply and wctx along.
        app.MapGet("/adfs/ls/", (string? wa) => wa != "wsignin1.0" ? Results.BadRequest() : Results.Content("""
            <form method="post">
              <label>User name <input name="user" required></label>
              <label>Groups (separated by ;) <input name="groups"></label>
              <button>Sign in</button>
            </form>
            """, "text/html"));

        app.MapPost("/adfs/ls/", (HttpRequest request, string wtrealm, string wreply, string? wctx, [FromForm] string user, [FromForm] string? groups) =>
        {
            var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, user), new(ClaimTypes.Name, user) };
            claims.AddRange((groups ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(group => new Claim("http://schemas.xmlsoap.org/claims/Group", group)));
            var handler = new Saml2SecurityTokenHandler();
            var token = handler.WriteToken(handler.CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Audience = wtrealm,
                Issuer = Issuer(request),
                Expires = DateTime.UtcNow.AddHours(1),
                SigningCredentials = signing
            }));
            var wresult = $"""<t:RequestSecurityTokenResponse xmlns:t="http://schemas.xmlsoap.org/ws/2005/02/trust"><t:RequestedSecurityToken>{token}</t:RequestedSecurityToken></t:RequestSecurityTokenResponse>""";
            return Results.Content($"""
                <form method="post" action="{WebUtility.HtmlEncode(wreply)}">
                  <input type="hidden" name="wa" value="wsignin1.0">
                  <input type="hidden" name="wresult" value="{WebUtility.HtmlEncode(wresult)}">
                  <input type="hidden" name="wctx" value="{WebUtility.HtmlEncode(wctx)}">
                  <button>Continue</button>
                </form>
                <script>document.forms[0].submit()</script>
                """, "text/html");
        }).DisableAntiforgery();
        return app;
    }
}
