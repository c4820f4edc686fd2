/*
 * Runs licensing as a hosted service. StartAsync builds the LicenseClient from the plugin's
 * "license" folder and the server's SystemId, then hands it to LicenseGate and the static
 * Instance. It awaits one check before starting a background loop. The loop wakes hourly, checks
 * again after 12 hours, and uploads logs once a day while the client's state has AutoSendLogs set.
 * StopAsync and Dispose cancel the token that the loop, checks and uploads all share.
 */
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Licensing;

/// <summary>
/// Pornește licențierea odată cu serverul: verifică licența imediat și apoi la 12 ore și, cât timp
/// există consimțământ, trimite jurnalele plugin-ului o dată pe zi.
/// </summary>
public sealed class LicenseEntryPoint(IApplicationPaths paths, IServerApplicationHost host, ILogger<LicenseEntryPoint> logger) : IHostedService, IDisposable
{
    /// <summary>
    /// One client for the whole process, with a 15-second timeout and a user agent naming the
    /// plugin version.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public static LicenseEntryPoint? Instance { get; private set; }

    public LicenseClient Client { get; private set; } = null!;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var data = Plugin.Instance?.DataFolderPath ?? Path.Combine(paths.PluginConfigurationsPath, "SecurityNotifications");
        Client = new LicenseClient(Path.Combine(data, "license"), host.SystemId, Http);
        // Until this runs, LicenseGate.Client is null, so AllowsFull is false.
        LicenseGate.Client = Client;
        Instance = this;
        // This is awaited, so the host's start waits for the first check, and the loop begins only
        // after it.
        await CheckAsync().ConfigureAwait(false);
        _loop = Task.Run(() => LoopAsync(_stop.Token));
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _stop.Cancel();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>Sends the plugin's redacted lines of the newest Jellyfin log; "sent", or "failed: " and the cause.</summary>
    public async Task<string> SendLogsAsync(string reason, string? note)
    {
        // Only HTTP, IO, invalid-operation and cancellation exceptions become "failed: " plus the
        // message; any other exception reaches the caller.
        try
        {
            var file = LogsController.CurrentLog(paths)
                ?? throw new FileNotFoundException(Localizer.T("Jurnalul Jellyfin nu a fost găsit.", "The Jellyfin log was not found."));
            // Only lines holding one of LogsController.Markers leave the server, each one
            // redacted, and they are joined with newlines.
            var text = string.Join('\n', LicenseSecurity.Select(LogsController.ReadShared(file), LogsController.Markers));
            await Client.UploadLogsAsync(reason, note, text, _stop.Token).ConfigureAwait(false);
            return "sent";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException or TaskCanceledException)
        {
            logger.LogWarning("Security Notifications: the logs were not sent: {Message}", ex.Message);
            return "failed: " + ex.Message;
        }
    }

    private async Task CheckAsync()
    {
        await Client.CheckAsync(_stop.Token).ConfigureAwait(false);
        logger.LogInformation("Security Notifications: licence {Mode}: {Reason}", Client.State.Mode, Client.State.Reason);
    }

    private async Task LoopAsync(CancellationToken cancellationToken)
    {
        var lastCheck = DateTimeOffset.UtcNow;
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        try
        {
            // The body runs once before the first tick, so an overdue upload happens at start
            // rather than an hour later.
            do
            {
                var now = DateTimeOffset.UtcNow;
                if (now - lastCheck >= TimeSpan.FromHours(12))
                {
                    lastCheck = now;
                    await CheckAsync().ConfigureAwait(false);
                }

                // A missing LastLogUploadAt counts as due. After an upload at 09:00, the tick at
                // 08:30 the next day is only 23.5 hours on and sends nothing; the 09:30 tick
                // sends.
                if (Client.State.AutoSendLogs && (Client.State.LastLogUploadAt is not { } last || now - last >= TimeSpan.FromDays(1)))
                {
                    await SendLogsAsync("auto", null).ConfigureAwait(false);
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static HttpClient CreateHttp()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SecurityNotifications/" + LicenseConfig.PluginVersion);
        return client;
    }
}
