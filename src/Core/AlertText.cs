/*
 * Turns an alert into the text a notification shows. Icon and SeverityName map a Severity to an
 * emoji and a localized word, and any value other than Critical, High or Medium falls to the white
 * icon and the info wording. Body builds the multi-line message and uses SeverityName for its
 * footer.
 */
using System.Globalization;
using System.Text;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Core;

/// <summary>
/// Textul unei notificări: iconița, numele gravității și corpul alertei.
/// </summary>
public static class AlertText
{
    public static string Icon(Severity s) => s switch
    {
        Severity.Critical => "🔴",
        Severity.High => "🟠",
        Severity.Medium => "🟡",
        _ => "⚪",
    };

    public static string SeverityName(Severity s) => s switch
    {
        Severity.Critical => Localizer.T("critică", "critical"),
        Severity.High => Localizer.T("ridicată", "high"),
        Severity.Medium => Localizer.T("medie", "medium"),
        _ => Localizer.T("informativă", "info"),
    };

    /// <summary>
    /// Ce iese în telefon/mail: textul alertei, de câte ori s-a repetat, contul, IP-ul, locul, dispozitivul
    /// și la final gravitatea, regula, numele serverului și ora.
    /// </summary>
    public static string Body(Alert a, string server)
    {
        var sb = new StringBuilder();
        sb.AppendLine(a.Detail);
        // The repeat line appears only when the alert stands for more than one occurrence, so a
        // Count of 0 or 1 adds nothing.
        if (a.Count > 1)
        {
            sb.AppendLine(Localizer.T($"(repetat de {a.Count} ori de la ultima notificare)", $"(repeated {a.Count} times since the last notification)"));
        }

        sb.AppendLine();
        if (!string.IsNullOrEmpty(a.UserName))
        {
            sb.AppendLine(Localizer.T("Cont: ", "Account: ") + a.UserName);
        }

        if (!string.IsNullOrEmpty(a.Ip))
        {
            sb.AppendLine("IP: " + a.Ip + (a.Location is not null ? " (" + a.Location + ")" : string.Empty));
        }
        else if (a.Location is not null)
        {
            sb.AppendLine(Localizer.T("Loc: ", "Location: ") + a.Location);
        }

        if (!string.IsNullOrEmpty(a.Device))
        {
            sb.AppendLine(Localizer.T("Dispozitiv: ", "Device: ") + a.Device);
        }

        // The footer is always written. It joins severity, rule and server with the alert time,
        // converted to the machine's local zone and printed in a fixed invariant format.
        sb.AppendLine(Localizer.T("Gravitate: ", "Severity: ") + SeverityName(a.Severity) + " · " + a.Rule + " · " + server + " · "
                      + a.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // TrimEnd removes the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
