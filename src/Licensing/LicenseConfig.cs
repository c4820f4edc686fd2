namespace SecurityNotifications.Licensing;

/// <summary>
/// Versiunea plugin-ului și adresa serverului de licențe.
/// </summary>
public static class LicenseConfig
{
    /// <summary>The plugin assembly's version.</summary>
    public static string PluginVersion => typeof(LicenseConfig).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>
    /// The licence server's base address, from SECURITYNOTIFICATIONS_LICENSE_URL; empty when unset,
    /// and then no request is made.
    /// </summary>
    public static string ServerUrl => (Environment.GetEnvironmentVariable("SECURITYNOTIFICATIONS_LICENSE_URL") ?? string.Empty).Trim().TrimEnd('/');
}
