using Microsoft.AspNetCore.Mvc.Testing;

namespace maintenance.Tests;

/// <summary>
/// Hosts the program with the given settings, as the deployment's environment variables would set them.
/// </summary>
public static class ProgramHost
{
    public static WebApplicationFactory<Program> Start(params (string Key, string Value)[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in settings)
            {
                builder.UseSetting(key, value);
            }
        });

    public static (string, string)[] WsFed(string metadataAddress, params (string, string)[] more) =>
        [("AUTH_MODE", "WSFED"), ("ADFS_METADATA_ADDRESS", metadataAddress), ("ADFS_WTRELM", "urn:maintenance"), .. more];
}
