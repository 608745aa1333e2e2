namespace maintenance.Authentication.Configuration;

/// <summary>
/// Environment variable names used to choose and configure authentication provider behavior.
/// These names are intended for Docker-first deployments.
/// </summary>
public static class AuthEnvironment
{
    /// <summary>
    /// Compared with IAuthProvider.Mode values such as WSFED or OIDC.
    /// </summary>
    public const string AuthMode = "AUTH_MODE";
    /// <summary>
    /// Semicolon-separated group values; matching is case-insensitive and whitespace is trimmed.
    /// </summary>
    public const string AdminGroups = "AUTH_ADMIN_GROUPS";

    public const string AdfsMetadataAddress = "ADFS_METADATA_ADDRESS";
    /// <summary>
    /// The spelling WTRELM is the literal key; changing it breaks existing deployments.
    /// </summary>
    public const string AdfsRealm = "ADFS_WTRELM";
    public const string AdfsReply = "ADFS_WREPLY";
    public const string AdfsCallbackPath = "ADFS_CALLBACK_PATH";
    public const string AdfsHomeRealm = "ADFS_WHR";
    public const string AdfsAuthType = "ADFS_WAUTH";
    /// <summary>
    /// Semicolon-separated; each http(s) entry also allows its other-scheme twin.
    /// </summary>
    public const string AdfsValidIssuers = "ADFS_VALID_ISSUERS";
}

/// <summary>
/// Supported AUTH_MODE values. Extend this enum-like static class when adding providers.
/// </summary>
public static class AuthModes
{
    public const string WsFed = "WSFED";
    public const string Oidc = "OIDC";
}
