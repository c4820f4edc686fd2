using System.Globalization;
using MediaBrowser.Controller.Configuration;

namespace SecurityNotifications.Localization;

/// <summary>
/// Alege între textul românesc și cel englezesc după limba interfeței serverului.
/// </summary>
public static class Localizer
{
    private static IServerConfigurationManager? _configuration;

    /// <summary>Remembers the server configuration whose UICulture decides the language.</summary>
    public static void Use(IServerConfigurationManager configuration) => _configuration = configuration;

    /// <summary>
    /// The Romanian text when the server's UI culture is Romanian, else the English one; before Use,
    /// the process's current UI culture decides.
    /// </summary>
    public static string T(string ro, string en)
    {
        string? culture;
        try { culture = _configuration?.Configuration?.UICulture; }
        catch (Exception) { culture = null; }
        culture ??= CultureInfo.CurrentUICulture.Name;
        return culture.Equals("ro", StringComparison.OrdinalIgnoreCase)
            || culture.StartsWith("ro-", StringComparison.OrdinalIgnoreCase) ? ro : en;
    }
}
