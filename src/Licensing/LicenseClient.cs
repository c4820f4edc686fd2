/*
 * Holds this run's licence state. The mode and reason come only from the licence server's replies
 * in CheckAsync. The log-sending consent and the last upload time are the only values written to
 * license.json. State is read from the file once at construction, and SetAutoSendLogs and
 * UploadLogsAsync write it back. Changes to State pass through one lock.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Licensing;

/// <summary>What this run knows of the licence.</summary>
public sealed class LicenseState
{
    /// <summary>Pending until the licence server's first answer; never read from a file.</summary>
    public LicenseMode Mode { get; set; } = LicenseMode.Pending;

    public string? Reason { get; set; }

    public bool AutoSendLogs { get; set; }

    public DateTimeOffset? LastLogUploadAt { get; set; }
}

/// <summary>
/// Vorbește cu serverul de licențe. Doar consimțământul și ora ultimei trimiteri se salvează;
/// modul vine numai din răspunsul serverului.
/// </summary>
public sealed class LicenseClient(string folder, string serverId, HttpClient http)
{
    private const string FileName = "license.json";

    /// <summary>
    /// The on-disk shape has no mode or reason, so a file can never set them.
    /// </summary>
    private sealed class Saved
    {
        public bool AutoSendLogs { get; set; }

        public DateTimeOffset? LastLogUploadAt { get; set; }
    }

    private sealed class Answer
    {
        public string? Mode { get; set; }

        public string? Reason { get; set; }
    }

    /// <summary>
    /// Web defaults send camelCase names and read the server's reply case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();

    public string ServerId { get; } = serverId;

    /// <summary>
    /// Built once from the file. Later calls change this same object rather than replacing it.
    /// </summary>
    public LicenseState State { get; } = Load(folder);

    /// <summary>Asks the licence server; a refusal locks, no server or no answer leaves no licence.</summary>
    public async Task CheckAsync(CancellationToken cancellationToken = default)
    {
        var url = LicenseConfig.ServerUrl;
        // With no server URL the mode becomes None, and no request is sent.
        if (url.Length == 0)
        {
            Set(LicenseMode.None, Localizer.T("Serverul de licențe nu e configurat.", "No licence server is configured."));
            return;
        }

        try
        {
            using var response = await http.PostAsJsonAsync(url + "/check",
                new { serverId = ServerId, pluginVersion = LicenseConfig.PluginVersion }, Json, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check, so a refusal can show the server's own
            // reason.
            var answer = await ReadAnswerAsync(response, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Any non-success status locks. For example, a 403 whose body is "expired" gives
                // Locked with the reason "expired", and an empty body falls back to the status
                // text.
                Set(LicenseMode.Locked, answer?.Reason ?? Localizer.T("Serverul de licențe a refuzat (HTTP ", "The licence server refused (HTTP ") + (int)response.StatusCode + ").");
                return;
            }

            // The mode is parsed ignoring case. Enum.IsDefined refuses numeric strings such as
            // "42" that TryParse accepts. A missing or unknown mode gives None.
            Set(Enum.TryParse<LicenseMode>(answer?.Mode, true, out var mode) && Enum.IsDefined(mode) ? mode : LicenseMode.None, answer?.Reason);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A network failure or timeout gives None rather than Locked. Other exceptions
            // propagate to the caller.
            Set(LicenseMode.None, Localizer.T("Serverul de licențe nu a răspuns: ", "The licence server did not answer: ") + ex.Message);
        }
    }

    /// <summary>Stores the consent to send the logs automatically.</summary>
    public void SetAutoSendLogs(bool enabled)
    {
        lock (_gate)
        {
            State.AutoSendLogs = enabled;
            Save();
        }
    }

    /// <summary>Sends the logs to the licence server; throws when it refuses or cannot be reached.</summary>
    public async Task UploadLogsAsync(string reason, string? note, string text, CancellationToken cancellationToken = default)
    {
        var url = LicenseConfig.ServerUrl;
        if (url.Length == 0)
        {
            throw new InvalidOperationException(Localizer.T("Serverul de licențe nu e configurat.", "No licence server is configured."));
        }

        using var response = await http.PostAsJsonAsync(url + "/logs",
            new { serverId = ServerId, pluginVersion = LicenseConfig.PluginVersion, reason, note, text }, Json, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The reply is read only on failure, to add the server's reason to the exception.
            var answer = await ReadAnswerAsync(response, cancellationToken).ConfigureAwait(false);
            throw new HttpRequestException("HTTP " + (int)response.StatusCode + (answer?.Reason is { } why ? ": " + why : string.Empty),
                null, response.StatusCode);
        }

        // The upload time is recorded only after the server accepted the logs.
        lock (_gate)
        {
            State.LastLogUploadAt = DateTimeOffset.UtcNow;
            Save();
        }
    }

    /// <summary>
    /// Changes memory only. Nothing here is saved, so the mode is never written to the file.
    /// </summary>
    private void Set(LicenseMode mode, string? reason)
    {
        lock (_gate)
        {
            State.Mode = mode;
            State.Reason = reason;
        }
    }

    private static async Task<Answer?> ReadAnswerAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Text that is not JSON falls through to the catch below.
            return JsonSerializer.Deserialize<Answer>(body, Json);
        }
        catch (JsonException)
        {
            // A plain-text answer is the reason itself.
            return string.IsNullOrWhiteSpace(body) ? null : new Answer { Reason = body.Trim() };
        }
    }

    /// <summary>
    /// Any read or parse failure leaves the defaults: consent off and no upload time.
    /// </summary>
    private static LicenseState Load(string folder)
    {
        var state = new LicenseState();
        try
        {
            var path = Path.Combine(folder, FileName);
            if (File.Exists(path) && JsonSerializer.Deserialize<Saved>(File.ReadAllText(path)) is { } saved)
            {
                state.AutoSendLogs = saved.AutoSendLogs;
                state.LastLogUploadAt = saved.LastLogUploadAt;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }

        return state;
    }

    private void Save()
    {
        Directory.CreateDirectory(folder);
        // Uses default serializer options, as Load does, so the PascalCase property names match on
        // both sides.
        File.WriteAllText(Path.Combine(folder, FileName),
            JsonSerializer.Serialize(new Saved { AutoSendLogs = State.AutoSendLogs, LastLogUploadAt = State.LastLogUploadAt }));
    }
}
