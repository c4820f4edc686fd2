namespace SecurityNotifications.Core;

/// <summary>
/// Secretele plugin-ului, ținute în afara configurației Jellyfin (vezi <see cref="Store"/>).
/// </summary>
public sealed class Secrets
{
    public string TelegramBotToken { get; set; } = string.Empty;

    public string SmtpPassword { get; set; } = string.Empty;

    public string WebhookUrl { get; set; } = string.Empty;

    public string MaxMindLicenseKey { get; set; } = string.Empty;
}
