using System.Net;
using System.Text.RegularExpressions;

namespace SecurityNotifications.Licensing;

/// <summary>
/// Ce nu are voie să plece de pe server odată cu jurnalele: tokenuri, chei API, tokenuri de bot
/// Telegram, parole din URL, adrese de e-mail și adrese IP.
/// </summary>
public static partial class LicenseSecurity
{
    [GeneratedRegex(@"\b(api_key|ApiKey|X-Emby-Token|access_token|password|passwd|pwd|pw)=[^&\s""',;]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QueryValue();

    [GeneratedRegex(@"\b(X-Emby-Token|X-MediaBrowser-Token)(""?\s*[:=]\s*""?)[^\s"",;]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TokenHeader();

    [GeneratedRegex(@"\bToken=""[^""]*""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QuotedToken();

    [GeneratedRegex(@"\b\d{6,12}:[A-Za-z0-9_-]{30,}", RegexOptions.CultureInvariant)]
    private static partial Regex BotToken();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+", RegexOptions.CultureInvariant)]
    private static partial Regex Email();

    [GeneratedRegex(@"\b\d{1,3}(\.\d{1,3}){3}\b", RegexOptions.CultureInvariant)]
    private static partial Regex IPv4();

    [GeneratedRegex(@"[0-9A-Fa-f:]*:[0-9A-Fa-f:]*:[0-9A-Fa-f:]*", RegexOptions.CultureInvariant)]
    private static partial Regex IPv6Candidate();

    /// <summary>Masks what must not leave the server.</summary>
    public static string Redact(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return line;
        }

        line = BotToken().Replace(line, "***");
        line = QuotedToken().Replace(line, "Token=\"***\"");
        line = TokenHeader().Replace(line, "$1$2***");
        line = QueryValue().Replace(line, "$1=***");
        line = Email().Replace(line, "***@***");
        line = IPv4().Replace(line, "x.x.x.x");
        // Only what parses as IPv6 with "::" or all eight groups, so times such as 18:10:00 stay.
        return IPv6Candidate().Replace(line, m =>
            (m.Value.Contains("::", StringComparison.Ordinal) || m.Value.Count(c => c == ':') == 7)
            && m.Value.Length > 2 && IPAddress.TryParse(m.Value, out _) ? "x:x::x" : m.Value);
    }

    /// <summary>The lines holding a marker, ignoring case, each redacted.</summary>
    public static IEnumerable<string> Select(IEnumerable<string> lines, IEnumerable<string> markers)
    {
        var list = markers.ToList();
        foreach (var line in lines)
        {
            if (list.Any(m => line.Contains(m, StringComparison.OrdinalIgnoreCase)))
            {
                yield return Redact(line);
            }
        }
    }
}
