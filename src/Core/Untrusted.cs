using System.Globalization;
using System.Text;

namespace SecurityNotifications.Core;

/// <summary>
/// Textul venit din afară (nume de cont, dispozitiv, client, căi) ajunge în alerte: caracterele de
/// control și cele invizibile (bidi, zero-width) se scot, ca un nume să nu poată rescrie mesajul.
/// </summary>
public static class Untrusted
{
    /// <summary>Cleans the event's text fields in place; a null stays null.</summary>
    public static void Sanitize(SecurityEvent e)
    {
        e.UserId = Clean(e.UserId, 200);
        e.UserName = Clean(e.UserName, 200);
        e.Ip = Clean(e.Ip, 100);
        e.DeviceId = Clean(e.DeviceId, 200);
        e.DeviceName = Clean(e.DeviceName, 200);
        e.Client = Clean(e.Client, 200);
        e.Path = Clean(e.Path, 2000);
        e.Detail = CleanText(e.Detail, 4000);
        e.GrantedRights = e.GrantedRights.Select(r => Clean(r, 200)).ToList();
    }

    /// <summary>One line: control characters, line breaks included, and format characters removed, cut at max.</summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(text))]
    public static string? Clean(string? text, int max) => Filter(text, max, keepLines: false);

    /// <summary>Like Clean, but line breaks stay.</summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(text))]
    public static string? CleanText(string? text, int max) => Filter(text, max, keepLines: true);

    private static string? Filter(string? text, int max, bool keepLines)
    {
        if (text is null)
        {
            return null;
        }

        var sb = new StringBuilder(Math.Min(text.Length, max));
        foreach (var c in text)
        {
            if (sb.Length >= max)
            {
                break;
            }

            if (keepLines && c == '\n')
            {
                sb.Append(c);
                continue;
            }

            var category = char.GetUnicodeCategory(c);
            if (category is UnicodeCategory.Control or UnicodeCategory.Format
                or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator)
            {
                continue;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }
}
