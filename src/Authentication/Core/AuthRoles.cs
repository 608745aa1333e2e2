namespace maintenance.Authentication.Core;

/// <summary>
/// Central role names to avoid hardcoding "Admin" across controllers/views.
/// </summary>
public static class AuthRoles
{
    /// <summary>
    /// Case-sensitive value; AdminRoleClaimsTransformation checks and adds exactly this string.
    /// </summary>
    public const string Admin = "Admin";
}
