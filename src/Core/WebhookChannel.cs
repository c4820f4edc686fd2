/*
 * Posts alerts to a user-configured HTTP endpoint and shapes the request by WebhookFormat.
 * SendAsync reads format, URL and server name through delegates on each call and has Build create
 * the request. It throws on a non-success status and adds a hint for 3xx answers. Build chooses
 * body and headers for each format, and a missing or unknown format falls back to a generic JSON
 * object.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Core;

/// <summary>
/// Webhook HTTP. El vorbește cu Home Assistant / n8n / sistemul propriu al celui care l-a pus.
/// </summary>
/// <remarks>
/// JSON simplu e implicit; Discord, Slack, ntfy și Gotify au fiecare forma lor. Nu se fac reîncercări.
/// </remarks>
public sealed class WebhookChannel : INotificationChannel
{
    private readonly HttpClient _http;
    private readonly Func<PluginConfiguration> _settings;
    private readonly Func<Secrets> _secrets;
    private readonly Func<string> _server;

    public WebhookChannel(HttpClient http, Func<PluginConfiguration> settings, Func<Secrets> secrets, Func<string> server)
    {
        _http = http;
        _settings = settings;
        _secrets = secrets;
        _server = server;
    }

    public string Id => "webhook";

    /// <summary>
    /// Only absolute http or https URLs count. A relative path or another scheme leaves the channel
    /// disabled even with the flag on.
    /// </summary>
    public bool IsEnabled(PluginConfiguration settings, Secrets secrets)
    {
        string url = secrets.WebhookUrl.Trim();
        return settings.WebhookEnabled && Uri.TryCreate(url, UriKind.Absolute, out var u)
               && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
    }

    public Severity MinSeverity(PluginConfiguration settings) => settings.WebhookMinSeverity;

    public async Task SendAsync(string title, string body, Severity severity, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, because only the status code
        // is checked and the body is never read.
        using var request = Build(_settings().WebhookFormat, _secrets().WebhookUrl.Trim(), title, body, severity, _server());
        using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A 3xx status reaching this point means the redirect was not followed, so the message
            // points the user to the final address.
            throw new InvalidOperationException(Localizer.T("Webhook-ul a răspuns HTTP ", "The webhook answered HTTP ") + ((int)response.StatusCode)
                + (((int)response.StatusCode is >= 300 and < 400)
                    ? Localizer.T(" (redirectările nu sunt urmate: folosește adresa finală)", " (redirects are not followed: use the final address)")
                    : string.Empty));
        }
    }

    internal static HttpRequestMessage Build(string format, string url, string title, string body, Severity severity, string server)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url);
        // The format matches case-insensitively. Null means plain JSON, and any unrecognized name
        // also lands in the default branch.
        switch ((format ?? "json").ToLowerInvariant())
        {
            case "discord":
                // embed colorat, culoarea merge după gravitate
                int color = severity switch
                {
                    Severity.Critical => 0xD32F2F,
                    Severity.High => 0xF57C00,
                    Severity.Medium => 0xFBC02D,
                    _ => 0x9E9E9E,
                };
                // An empty allowed_mentions parse list keeps Discord from turning @everyone or
                // user mentions in the alert text into pings. Title and description are capped at
                // 250 and 4000 characters.
                request.Content = Json(new
                {
                    username = "Security Notifications",
                    allowed_mentions = new { parse = Array.Empty<string>() },
                    embeds = new[] { new { title = Cut(title, 250), description = Cut(body, 4000), color, footer = new { text = server } } },
                });
                break;

            case "slack":
                // The title is bolded above the body. &, < and > are escaped first so alert text
                // cannot form Slack links or mentions.
                request.Content = Json(new { text = "*" + SlackEscape(title) + "*\n" + SlackEscape(body) });
                break;

            case "ntfy":
                // antetele HTTP sunt ASCII: titlul merge codat ca UTF-8 în Base64
                request.Content = new StringContent(body, Encoding.UTF8, "text/plain");
                // Uses the encoded-word form. For example, the title "Ok" becomes
                // =?UTF-8?B?T2s=?=, which keeps the header ASCII.
                request.Headers.TryAddWithoutValidation("Title", "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(title)) + "?=");
                // Maps Critical to 5, High to 4, Medium to 3 and everything else to 2 on ntfy's
                // priority scale.
                request.Headers.TryAddWithoutValidation("Priority", severity switch { Severity.Critical => "5", Severity.High => "4", Severity.Medium => "3", _ => "2" });
                request.Headers.TryAddWithoutValidation("Tags", severity >= Severity.High ? "rotating_light" : "warning");
                break;

            case "gotify":
                // Gotify takes a numeric priority: 10, 8 or 5, and 2 for lower severities.
                request.Content = Json(new { title, message = body, priority = severity switch { Severity.Critical => 10, Severity.High => 8, Severity.Medium => 5, _ => 2 } });
                break;

            default: // JSON simplu (Home Assistant, n8n) și oricine vorbește JSON
                // at is the send time in UTC, not the alert time. severity is the enum name in
                // lower case, such as "critical".
                request.Content = Json(new
                {
                    source = "security-notifications",
                    server,
                    severity = severity.ToString().ToLowerInvariant(),
                    title,
                    message = body,
                    at = DateTimeOffset.UtcNow,
                });
                break;
        }

        return request;
    }

    /// <summary>
    /// Ampersands are replaced first so the &amp;lt; and &amp;gt; entities added afterwards are not
    /// escaped a second time.
    /// </summary>
    internal static string SlackEscape(string text) => text.Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal);

    private static StringContent Json(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    /// <summary>
    /// Keeps max−1 characters plus an ellipsis, so the result never exceeds max. For example, a
    /// 251-character title becomes 249 characters and "…".
    /// </summary>
    private static string Cut(string text, int max) => text.Length <= max ? text : text[..(max - 1)] + "…";
}
