/*
 * Each case must fail when the host starts: OIDC is refused as not implemented, an unknown mode is
 * named in the message, and WSFED without a metadata address names that setting.
 */
namespace maintenance.Tests;

public class StartTests
{
    [Theory]
    [InlineData("OIDC", "https://adfs.test/md.xml", "OIDC provider is not implemented yet")]
    [InlineData("LDAP", "https://adfs.test/md.xml", "'LDAP'")]
    [InlineData("WSFED", "", "ADFS_METADATA_ADDRESS")]
    public void A_start_that_cannot_authenticate_stops_with_a_clear_message(string mode, string metadata, string message)
    {
        using var app = ProgramHost.Start(("AUTH_MODE", mode), ("ADFS_METADATA_ADDRESS", metadata), ("ADFS_WTRELM", "urn:maintenance"));

        var error = Assert.ThrowsAny<Exception>(() => app.CreateClient());

        Assert.Contains(message, error.Message);
    }
}
