using System.Text.Json;
using SecurityNotifications.Vault;

namespace SecurityNotifications.Core;

/// <summary>
/// Starea plugin-ului pe disc: istoricul alertelor, istoricul conturilor și secretele. Dispecerul
/// și controller-ul o folosesc din fire diferite, deci totul trece prin același lacăt.
/// </summary>
public sealed class Store(string folder, SecretStore secrets)
{
    private const string AlertsFile = "alerts.json";
    private const string AccountsFile = "accounts.json";

    // Populate keeps the case-insensitive dictionaries that AccountHistory creates for itself.
    private static readonly JsonSerializerOptions ReadOptions = new() { PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate };

    private readonly object _gate = new();
    private List<Alert>? _alerts;

    public Dictionary<string, AccountHistory> LoadAccounts()
    {
        lock (_gate)
        {
            var read = Read<Dictionary<string, AccountHistory>>(AccountsFile);
            return new Dictionary<string, AccountHistory>(read ?? [], StringComparer.OrdinalIgnoreCase);
        }
    }

    public void SaveAccounts(Dictionary<string, AccountHistory> accounts)
    {
        lock (_gate)
        {
            Write(AccountsFile, accounts);
        }
    }

    /// <summary>Appends to the history and keeps only the newest <paramref name="limit"/> alerts.</summary>
    public void AddAlerts(IEnumerable<Alert> alerts, int limit)
    {
        lock (_gate)
        {
            var all = Alerts();
            all.AddRange(alerts);
            var keep = Math.Max(1, limit);
            if (all.Count > keep)
            {
                all.RemoveRange(0, all.Count - keep);
            }

            Write(AlertsFile, all);
        }
    }

    public List<Alert> Snapshot()
    {
        lock (_gate)
        {
            return [.. Alerts()];
        }
    }

    public void ClearAlerts()
    {
        lock (_gate)
        {
            Alerts().Clear();
            Write(AlertsFile, _alerts);
        }
    }

    public Secrets LoadSecrets() => new()
    {
        TelegramBotToken = secrets.Get(nameof(Secrets.TelegramBotToken)),
        SmtpPassword = secrets.Get(nameof(Secrets.SmtpPassword)),
        WebhookUrl = secrets.Get(nameof(Secrets.WebhookUrl)),
        MaxMindLicenseKey = secrets.Get(nameof(Secrets.MaxMindLicenseKey)),
    };

    /// <summary>Writes the four secrets through the SecretStore; an empty value removes one.</summary>
    public void SaveSecrets(Secrets value)
    {
        secrets.Set(nameof(Secrets.TelegramBotToken), value.TelegramBotToken);
        secrets.Set(nameof(Secrets.SmtpPassword), value.SmtpPassword);
        secrets.Set(nameof(Secrets.WebhookUrl), value.WebhookUrl);
        secrets.Set(nameof(Secrets.MaxMindLicenseKey), value.MaxMindLicenseKey);
    }

    private List<Alert> Alerts() => _alerts ??= Read<List<Alert>>(AlertsFile) ?? [];

    private T? Read<T>(string name)
    {
        var path = Path.Combine(folder, name);
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), ReadOptions) : default;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return default;
        }
    }

    private void Write<T>(string name, T value)
    {
        Directory.CreateDirectory(folder);
        // Temporary file then move, so a crash never leaves a half-written file.
        var path = Path.Combine(folder, name);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
