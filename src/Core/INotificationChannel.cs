/*
 * Defines a notification channel: an identifier, enablement and minimum-severity checks, and
 * asynchronous delivery of a titled message.
 */
namespace SecurityNotifications.Core;

public interface INotificationChannel
{
    string Id { get; }

    bool IsEnabled(PluginConfiguration settings, Secrets secrets);

    Severity MinSeverity(PluginConfiguration settings);

    Task SendAsync(string title, string body, Severity severity, CancellationToken cancellationToken);
}
