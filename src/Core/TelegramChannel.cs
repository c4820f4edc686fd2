/*
 * Delivers alerts through the Telegram Bot API and lets setup find chat IDs. SendAsync checks the
 * shape of the bot token, joins title and body, caps the length and posts JSON to sendMessage. It
 * retries once after a 429 answer. DetectChatsAsync applies the same token check, calls getUpdates
 * and passes the body to ParseChats, which collects unique chats. Short trims Telegram error
 * bodies for the exception messages on both paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Core;

/// <summary>
/// Telegram, cu Bot API.
/// </summary>
/// <remarks>
/// <para>
/// Vorbim direct cu API-ul: HTTPS + JSON, cu o singură reîncercare dacă Telegram cere să mai aștept (429).
/// Mesajul e tăiat la 4000 de caractere.
/// </para>
/// </remarks>
public sealed class TelegramChannel : INotificationChannel
{
    private readonly HttpClient _http;
    private readonly Func<PluginConfiguration> _settings;
    private readonly Func<Secrets> _secrets;

    public TelegramChannel(HttpClient http, Func<PluginConfiguration> settings, Func<Secrets> secrets)
    {
        _http = http;
        _settings = settings;
        _secrets = secrets;
    }

    public string Id => "telegram";

    /// <summary>
    /// Enabled only when the flag is on and both the bot token from secrets and the chat id from
    /// settings are non-blank.
    /// </summary>
    public bool IsEnabled(PluginConfiguration settings, Secrets secrets) =>
        settings.TelegramEnabled && !string.IsNullOrWhiteSpace(secrets.TelegramBotToken)
        && !string.IsNullOrWhiteSpace(settings.TelegramChatId);

    public Severity MinSeverity(PluginConfiguration settings) => settings.TelegramMinSeverity;

    public async Task SendAsync(string title, string body, Severity severity, CancellationToken cancellationToken)
    {
        string token = _secrets().TelegramBotToken.Trim();
        // The pattern requires digits, a colon, then letters, digits, underscores or hyphens. For
        // example, "123:AB-c_9" passes, while "123:AB c" fails, as does any token containing a
        // slash.
        if (!System.Text.RegularExpressions.Regex.IsMatch(token, @"^\d+:[\w-]+$"))
        {
            // tokenul ajunge în URL: dacă nu are forma corectă, nu-l trimitem nicăieri
            throw new InvalidOperationException(Localizer.T("Tokenul botului Telegram nu are forma 123456:ABC...", "The Telegram bot token is not of the form 123456:ABC..."));
        }

        string text = title + "\n\n" + body;
        // The cap counts title, the two newlines and body together. A 4500-character text becomes
        // 4000 characters plus an ellipsis, 4001 in all.
        if (text.Length > 4000)
        {
            text = text[..4000] + "…";
        }

        // Alerts below High are sent with disable_notification set, so only High and Critical
        // arrive with sound.
        string payload = JsonSerializer.Serialize(new
        {
            chat_id = _settings().TelegramChatId.Trim(),
            text,
            disable_web_page_preview = true,
            disable_notification = severity < Severity.High,
        });

        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        HttpResponseMessage response = await _http.PostAsync(
            new Uri("https://api.telegram.org/bot" + token + "/sendMessage"), content, cancellationToken).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // Uses the Retry-After delay when one is given, otherwise 3 seconds. The wait is
            // capped at 30 seconds, so a header asking for 120 seconds waits 30.
            TimeSpan wait = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(3);
            response.Dispose();
            await Task.Delay(wait > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : wait, cancellationToken).ConfigureAwait(false);
            // The payload is posted only once more. If that post also fails, including with
            // another 429, the status check below throws.
            using var again = new StringContent(payload, Encoding.UTF8, "application/json");
            response = await _http.PostAsync(
                new Uri("https://api.telegram.org/bot" + token + "/sendMessage"), again, cancellationToken).ConfigureAwait(false);
        }

        // Disposes whichever response is current, first or retried. On failure its body is read
        // and cut to 200 characters for the exception.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                string error = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                throw new InvalidOperationException(Localizer.T("Telegram a răspuns ", "Telegram answered ") + ((int)response.StatusCode) + ": " + Short(error));
            }
        }
    }

    internal static string Short(string text) => text.Length <= 200 ? text : text[..200] + "…";

    /// <summary>
    /// Citește ultimele actualizări ale botului (getUpdates) și întoarce conversațiile găsite în ele.
    /// </summary>
    public static async Task<List<(string Id, string Title)>> DetectChatsAsync(HttpClient http, string token, CancellationToken cancellationToken)
    {
        token = token.Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(token, @"^\d+:[\w-]+$"))
        {
            throw new InvalidOperationException(Localizer.T("Tokenul botului Telegram nu are forma 123456:ABC...", "The Telegram bot token is not of the form 123456:ABC..."));
        }

        // limit=50 asks for at most 50 pending updates, so chats that appear only in older updates
        // are not listed.
        HttpResponseMessage response = await http.GetAsync(
            new Uri("https://api.telegram.org/bot" + token + "/getUpdates?limit=50"), cancellationToken).ConfigureAwait(false);
        using (response)
        {
            string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(Localizer.T("Telegram a răspuns ", "Telegram answered ") + ((int)response.StatusCode) + ": " + Short(json));
            }

            return ParseChats(json);
        }
    }

    internal static List<(string Id, string Title)> ParseChats(string json)
    {
        var found = new List<(string Id, string Title)>();
        using var document = JsonDocument.Parse(json);
        // A body without a result array, such as an error object, gives an empty list instead of
        // an exception. Malformed JSON still throws from Parse.
        if (!document.RootElement.TryGetProperty("result", out JsonElement result) || result.ValueKind != JsonValueKind.Array)
        {
            return found;
        }

        foreach (JsonElement update in result.EnumerateArray())
        {
            // Each update is checked for several payload kinds that carry a chat. One update can
            // add more than one chat, and a kind lacking chat.id is skipped.
            foreach (string kind in new[] { "message", "channel_post", "my_chat_member", "edited_message" })
            {
                if (!update.TryGetProperty(kind, out JsonElement message) || !message.TryGetProperty("chat", out JsonElement chat)
                    || !chat.TryGetProperty("id", out JsonElement id))
                {
                    continue;
                }

                // Groups and channels use their title. Private chats join first and last name and
                // skip missing or empty parts, so a first name alone gets no trailing space.
                string name = chat.TryGetProperty("title", out JsonElement t) ? t.GetString() ?? string.Empty
                    : string.Join(" ", new[] { "first_name", "last_name" }.Select(p => chat.TryGetProperty(p, out JsonElement v) ? v.GetString() : null)
                                                                            .Where(v => !string.IsNullOrEmpty(v)));
                if (chat.TryGetProperty("username", out JsonElement u))
                {
                    name += " (@" + u.GetString() + ")";
                }

                // The key is the id's raw JSON text, so a negative group id keeps its sign and
                // digits exactly. A chat seen in several updates is kept once, with its first
                // name. A blank name falls back to the id.
                string key = id.GetRawText();
                if (!found.Any(c => c.Id == key))
                {
                    found.Add((key, string.IsNullOrWhiteSpace(name) ? key : name.Trim()));
                }
            }
        }

        return found;
    }
}
