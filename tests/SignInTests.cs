using System.Net;
using System.Text.RegularExpressions;
using Adfs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.WebUtilities;

namespace maintenance.Tests;

/// <summary>
/// Runs the stand-in AD FS over HTTPS on loopback for the sign-in tests.
/// </summary>
public sealed class AdfsFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which is read back from Urls once started.
    /// </summary>
    private readonly WebApplication _adfs = AdfsStandIn.Build(["--urls", "https://127.0.0.1:0"]);

    public string Origin { get; private set; } = "";

    public string Metadata => Origin + "/FederationMetadata/2007-06/FederationMetadata.xml";

    public async Task InitializeAsync()
    {
        await _adfs.StartAsync();
        // Set only after StartAsync, as the port is chosen at start; until then Metadata is a bare
        // path.
        Origin = "https://localhost:" + new Uri(_adfs.Urls.Single()).Port;
    }

    public Task DisposeAsync() => _adfs.DisposeAsync().AsTask();
}

public class SignInTests(AdfsFixture adfs) : IClassFixture<AdfsFixture>
{
    [Fact]
    public async Task Anonymous_admin_request_is_sent_to_the_passive_endpoint_with_the_settings()
    {
        using var app = ProgramHost.Start(ProgramHost.WsFed(adfs.Metadata,
            ("ADFS_WREPLY", "https://maintenance.test/signin-wsfed"), ("ADFS_WHR", "urn:home"), ("ADFS_WAUTH", "urn:password")));

        var location = (await Client(app).GetAsync("/Admin")).Headers.Location!;

        Assert.Equal(adfs.Origin + "/adfs/ls/", location.GetLeftPart(UriPartial.Path));
        var query = QueryHelpers.ParseQuery(location.Query);
        Assert.Equal("wsignin1.0", query["wa"]);
        Assert.Equal("urn:maintenance", query["wtrealm"]);
        Assert.Equal("https://maintenance.test/signin-wsfed", query["wreply"]);
        Assert.Equal("urn:home", query["whr"]);
        Assert.Equal("urn:password", query["wauth"]);
        // wctx must be present, since it carries the protected properties that the callback
        // checks.
        Assert.NotEmpty(query["wctx"].ToString());
    }

    [Theory]
    [InlineData("ops admins; Users", HttpStatusCode.OK)]
    [InlineData("Users", HttpStatusCode.Forbidden)]
    public async Task Signed_in_user_reaches_admin_only_through_an_admin_group(string groups, HttpStatusCode expected)
    {
        using var app = ProgramHost.Start(ProgramHost.WsFed(adfs.Metadata, ("AUTH_ADMIN_GROUPS", "Ops Admins")));
        var client = Client(app);

        var callback = await SignIn(client, groups);
        var admin = await client.GetAsync("/Admin");

        // The callback sends the user back to the page that raised the challenge.
        Assert.Equal("/Admin", callback.Headers.Location?.OriginalString);
        Assert.Equal(expected, admin.StatusCode);
        Assert.Equal(expected == HttpStatusCode.OK, (await admin.Content.ReadAsStringAsync()).Contains("Admin Console"));
    }

    [Fact]
    public async Task Token_from_an_issuer_not_allowed_signs_nobody_in()
    {
        using var app = ProgramHost.Start(ProgramHost.WsFed(adfs.Metadata,
            ("AUTH_ADMIN_GROUPS", "Ops Admins"), ("ADFS_VALID_ISSUERS", "https://elsewhere.test/adfs/services/trust")));
        var client = Client(app);

        var callback = await SignIn(client, "Ops Admins");
        var admin = await client.GetAsync("/Admin");

        Assert.Equal(HttpStatusCode.InternalServerError, callback.StatusCode);
        Assert.StartsWith(adfs.Origin, admin.Headers.Location?.ToString());
    }

    /// <summary>
    /// Redirects are off so each Location can be read, and the https base address lets the secure
    /// correlation cookie go back with the callback.
    /// </summary>
    private static HttpClient Client(WebApplicationFactory<Program> app) =>
        app.CreateClient(new() { AllowAutoRedirect = false, BaseAddress = new("https://localhost") });

    // Follows the browser: challenge, the stand-in's sign-in form, then its post to wreply.
    private static async Task<HttpResponseMessage> SignIn(HttpClient client, string groups)
    {
        var challenge = await client.GetAsync("/Admin");
        using var browser = new HttpClient();
        var answer = await browser.PostAsync(challenge.Headers.Location,
            new FormUrlEncodedContent(new Dictionary<string, string> { ["user"] = "alice", ["groups"] = groups }));
        var html = await answer.Content.ReadAsStringAsync();
        var fields = Regex.Matches(html, "name=\"(\\w+)\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        var wreply = WebUtility.HtmlDecode(Regex.Match(html, "action=\"([^\"]*)\"").Groups[1].Value);
        return await client.PostAsync(wreply, new FormUrlEncodedContent(fields));
    }
}
