/*
 * Sends alert notifications by e-mail through one of two routes. One is the registration send
 * function, used when EmailUseRegistration is set and a function was supplied. The other is direct
 * SMTP through MailKit. IsEnabled and SendAsync make the same choice, so a channel enabled for
 * registration never needs an SMTP host or sender. Settings and secrets are read through delegates
 * on every send, so configuration changes take effect without rebuilding the channel. Recipients
 * and Subject serve both routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Core;

/// <summary>
/// E-mail prin SMTP (cu STARTTLS dacă e cerut, cu TLS de la conectare pe portul 465) sau, dacă e aleasă, prin funcția de trimitere a înregistrării.
/// </summary>
public sealed class EmailChannel : INotificationChannel
{
    private readonly Func<PluginConfiguration> _settings;
    private readonly Func<Secrets> _secrets;
    private readonly Func<string, string, string, Task<bool>>? _viaRegistration;

    public EmailChannel(Func<PluginConfiguration> settings, Func<Secrets> secrets, Func<string, string, string, Task<bool>>? viaRegistration)
    {
        _settings = settings;
        _secrets = secrets;
        _viaRegistration = viaRegistration;
    }

    public string Id => "email";

    /// <summary>
    /// The channel counts as enabled only with at least one parsed recipient and a usable route:
    /// registration with a supplied function, or a non-blank SMTP host and sender.
    /// </summary>
    public bool IsEnabled(PluginConfiguration settings, Secrets secrets) =>
        settings.EmailEnabled && Recipients(settings).Count > 0
        && ((settings.EmailUseRegistration && _viaRegistration is not null)
            || (!string.IsNullOrWhiteSpace(settings.SmtpHost) && !string.IsNullOrWhiteSpace(settings.SmtpFrom)));

    public Severity MinSeverity(PluginConfiguration settings) => settings.EmailMinSeverity;

    internal static List<string> Recipients(PluginConfiguration settings) =>
        (settings.EmailTo ?? string.Empty).Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(a => a.Contains('@')).ToList();

    internal static string Subject(string title)
    {
        // caracterele de control din subiect ar permite inserare de header
        string cleaned = new string((title ?? string.Empty).Select(c => char.IsControl(c) || c is '\u2028' or '\u2029' ? ' ' : c).ToArray()).Trim();
        // Replacing control characters can leave runs of spaces, and this loop collapses them into
        // single spaces.
        while (cleaned.Contains("  ", StringComparison.Ordinal))
        {
            cleaned = cleaned.Replace("  ", " ", StringComparison.Ordinal);
        }

        // A title over 200 characters is cut to 199 characters plus an ellipsis, so the subject is
        // at most 200 characters.
        return cleaned.Length > 200 ? cleaned[..199] + "…" : cleaned;
    }

    public async Task SendAsync(string title, string body, Severity severity, CancellationToken cancellationToken)
    {
        PluginConfiguration settings = _settings();
        string subject = Subject(title);
        // Each recipient gets a separate call. The first call that returns false throws, so the
        // remaining recipients are not tried.
        if (settings.EmailUseRegistration && _viaRegistration is not null)
        {
            foreach (string to in Recipients(settings))
            {
                if (!await _viaRegistration(to, subject, body).ConfigureAwait(false))
                {
                    throw new InvalidOperationException(Localizer.T("Înregistrare nu a trimis e-mailul (serverul SMTP nu e configurat acolo).", "Registration did not send the e-mail (no SMTP server configured there)."));
                }
            }

            return;
        }

        // The message is built with System.Net.Mail types and converted to MimeKit form before
        // MailKit sends it.
        using var message = new MailMessage();
        message.From = new MailAddress(settings.SmtpFrom.Trim());
        foreach (string to in Recipients(settings))
        {
            message.To.Add(to);
        }

        message.Subject = subject;
        message.Body = body;
        message.IsBodyHtml = false;
        message.BodyEncoding = Encoding.UTF8;
        message.SubjectEncoding = Encoding.UTF8;

        // Port 465 expects TLS from the first byte; STARTTLS upgrades a plain connection.
        using var client = new MailKit.Net.Smtp.SmtpClient { Timeout = 30_000 };
        // Port 465 overrides SmtpStartTls. On any other port, the StartTls flag chooses between
        // upgrading the connection and staying plain.
        await client.ConnectAsync(settings.SmtpHost.Trim(), settings.SmtpPort,
            settings.SmtpPort == 465 ? SecureSocketOptions.SslOnConnect : settings.SmtpStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None,
            cancellationToken).ConfigureAwait(false);
        // Without a user name, or when the server offers no sign-in, no credentials are sent.
        if (!string.IsNullOrWhiteSpace(settings.SmtpUser) && client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
        {
            await client.AuthenticateAsync(new NetworkCredential(settings.SmtpUser.Trim(), _secrets().SmtpPassword), cancellationToken).ConfigureAwait(false);
        }

        // Passing true to DisconnectAsync sends QUIT before the connection closes.
        await client.SendAsync(MimeMessage.CreateFromMailMessage(message), cancellationToken).ConfigureAwait(false);
        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
    }
}
