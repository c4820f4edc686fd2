using System;
using System.Threading;
using System.Threading.Tasks;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Core;

/// <summary>
/// Jurnalul de activitate Jellyfin ca un fel de "canal" de notificare: titlul, textul și gravitatea merg la funcția primită.
/// </summary>
public sealed class ActivityLogChannel : INotificationChannel
{
    /// <summary>
    /// The delegate receives title, body and severity unchanged; this channel adds no formatting.
    /// </summary>
    private readonly Action<string, string, Severity> _write;

    public ActivityLogChannel(Action<string, string, Severity> write) => _write = write;

    public string Id => "activity";

    public bool IsEnabled(PluginConfiguration settings, Secrets secrets) => settings.ActivityLogEnabled;

    public Severity MinSeverity(PluginConfiguration settings) => settings.ActivityLogMinSeverity;

    public Task SendAsync(string title, string body, Severity severity, CancellationToken cancellationToken)
    {
        // Runs synchronously, so an exception from the delegate surfaces directly to the caller
        // rather than through the task.
        _write(title, body, severity);
        return Task.CompletedTask;
    }
}
