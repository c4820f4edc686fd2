/*
 * Exposes an HTTP API under the SecurityNotifications route, restricted by the RequiresElevation
 * policy. It reports plugin status, queries, exports and clears stored alerts, saves channel
 * secrets, tests channels, lists Telegram chats and forces maintenance. Most endpoints reach the
 * running host through the Host property, which throws when no host exists. Status reads
 * SecurityHost.Instance directly instead, so it can still report version and licence state without
 * a host. Alert listing and CSV export share Query for filtering and ordering, and Cell escapes
 * each CSV field. Endpoints that change state call LicenseGate.Require before touching the
 * dispatcher's store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MediaBrowser.Common.Plugins;
using SecurityNotifications.Core;
using SecurityNotifications.Jellyfin;
using SecurityNotifications.Licensing;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Api;

/// <summary>
/// Has no members, so the status request binds no query parameters.
/// </summary>
public sealed class GetStatus
{
}

public sealed class ChannelState
{
    public string Id { get; set; } = string.Empty;

    public bool Enabled { get; set; }
}

public sealed class StatusDto
{
    public string Server { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public bool Licensed { get; set; }

    public string? LicenseReason { get; set; }

    public bool Running { get; set; }

    public List<ChannelState> Channels { get; set; } = [];

    public Dictionary<string, bool> SecretsSet { get; set; } = [];

    /// <summary>
    /// Stays "missing" when no host is running, because Status only overwrites it from the host.
    /// </summary>
    public string RegistrationEmail { get; set; } = "missing";

    public string? GeoSource { get; set; }

    public DateTimeOffset? GeoBuild { get; set; }

    public string? GeoError { get; set; }

    public int TorExits { get; set; }

    public DateTimeOffset? TorUpdated { get; set; }

    public int DropNetworks { get; set; }

    public DateTimeOffset? DropUpdated { get; set; }

    public int AlertsTotal { get; set; }

    public int Alerts24h { get; set; }

    public int Critical7d { get; set; }

    public int AccountsTracked { get; set; }

    public List<Alert> Recent { get; set; } = [];
}

/// <summary>
/// Filters shared by the paged alert list and the CSV export; Query applies each of them.
/// </summary>
public class AlertQuery
{
    /// <summary>
    /// Look-back window in days; zero or a negative value removes the time limit.
    /// </summary>
    public int Days { get; set; } = 30;

    /// <summary>
    /// Parsed case-insensitively as a Severity; a null or unparsable value falls back to Info, the
    /// lowest level.
    /// </summary>
    public string? MinSeverity { get; set; }

    public string? Rule { get; set; }

    public string? Search { get; set; }
}

public sealed class GetAlerts : AlertQuery
{
    /// <summary>
    /// Negative offsets are treated as zero.
    /// </summary>
    public int Offset { get; set; }

    /// <summary>
    /// Clamped to 1..1000 in GetAlerts, so 0 becomes 1 and 5000 becomes 1000.
    /// </summary>
    public int Limit { get; set; } = 100;
}

public sealed class AlertPage
{
    /// <summary>
    /// Number of alerts matching the filters before Offset and Limit are applied.
    /// </summary>
    public int Total { get; set; }

    public List<Alert> Items { get; set; } = [];
}

public sealed class GetAlertsCsv : AlertQuery
{
}

public sealed class DeleteAlerts
{
}

public sealed class GetRules
{
}

/// <summary>
/// A field left null keeps the stored value, while an empty string replaces it and so clears that
/// secret.
/// </summary>
public sealed class PostSecrets
{
    public string? TelegramBotToken { get; set; }

    public string? SmtpPassword { get; set; }

    public string? WebhookUrl { get; set; }

    public string? MaxMindLicenseKey { get; set; }
}

public sealed class PostTest
{
    /// <summary>
    /// Channel identifier passed unchanged to the dispatcher's TestAsync.
    /// </summary>
    public string Channel { get; set; } = string.Empty;
}

public sealed class TestResult
{
    /// <summary>
    /// True exactly when TestAsync returned no error text.
    /// </summary>
    public bool Ok { get; set; }

    public string? Error { get; set; }
}

public sealed class PostTelegramChats
{
}

public sealed class TelegramChat
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}

public sealed class PostRefresh
{
}

[ApiController]
[Route("SecurityNotifications")]
[Authorize(Policy = "RequiresElevation")]
public sealed class SecurityController : ControllerBase
{
    /// <summary>
    /// One client is shared by every request, and its 20-second timeout bounds the Telegram chat
    /// lookup.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Throws InvalidOperationException with a localized message when no host instance exists, so
    /// an endpoint using it fails instead of acting on nothing.
    /// </summary>
    private static SecurityHost Host => SecurityHost.Instance
        ?? throw new InvalidOperationException(Localizer.T("Notificările de securitate nu sunt pornite.", "Security notifications are not running."));

    /// <summary>
    /// Falls back to a fresh default configuration when the plugin instance is not available.
    /// </summary>
    private static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new PluginConfiguration();

    [HttpGet("Status")]
    public object GetStatus([FromQuery] GetStatus? request = null)
    {
        request ??= new GetStatus();
        return Status();
    }

    [HttpGet("Alerts")]
    public object GetAlerts([FromQuery] GetAlerts? request = null)
    {
        request ??= new GetAlerts();
        // Without full licence access, the endpoint returns an empty page with Total zero rather
        // than failing.
        if (!LicenseGate.AllowsFull)
        {
            return new AlertPage();
        }

        var all = Query(request);
        // Pages after filtering: for example, Offset -5 with Limit 0 becomes Skip(0).Take(1).
        var page = all.Skip(Math.Max(0, request.Offset)).Take(Math.Clamp(request.Limit, 1, 1000)).ToList();
        return new AlertPage { Total = all.Count, Items = page };
    }

    [HttpGet("Alerts/Csv")]
    public object GetAlertsCsv([FromQuery] GetAlertsCsv? request = null)
    {
        request ??= new GetAlertsCsv();
        LicenseGate.Require();

        var csv = new StringBuilder();
        // The header and the rows both use semicolons as separators, and the header text follows
        // the active language.
        csv.AppendLine(Localizer.T(
            "Data (UTC);Regulă;Gravitate;Titlu;Detalii;Cont;IP;Loc;Dispozitiv;Repetări;Trimisă pe",
            "Date (UTC);Rule;Severity;Title;Detail;Account;IP;Location;Device;Repeats;Delivered to"));
        foreach (var a in Query(request))
        {
            csv.AppendLine(string.Join(';', new[]
            {
                a.At.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                a.Rule,
                AlertText.SeverityName(a.Severity),
                a.Title,
                a.Detail,
                a.UserName,
                a.Ip,
                a.Location,
                a.Device,
                a.Count.ToString(CultureInfo.InvariantCulture),
                string.Join(", ", a.Delivered),
            }.Select(Cell)));
        }

        // Prepends the UTF-8 byte order mark so spreadsheet programs detect the encoding.
        var bytes = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
        // The file name uses the server's local date, while the row timestamps are UTC.
        return File(bytes, "text/csv; charset=utf-8", Localizer.T("alerte-securitate-", "security-alerts-") + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv");
    }

    [HttpDelete("Alerts")]
    public void DeleteAlerts([FromQuery] DeleteAlerts? request = null)
    {
        request ??= new DeleteAlerts();
        LicenseGate.Require();
        // The request accepts no filters, so nothing narrows this call on the store.
        Host.Dispatcher.Store.ClearAlerts();
    }

    [HttpGet("Rules")]
    public object GetRules([FromQuery] GetRules? request = null)
    {
        request ??= new GetRules();
        return RuleCatalog.All();
    }

    [HttpPost("Secrets")]
    public object PostSecrets([FromBody] PostSecrets? request = null)
    {
        request ??= new PostSecrets();
        LicenseGate.Require();
        var store = Host.Dispatcher.Store;
        var secrets = store.LoadSecrets();

        // The token, webhook and key are trimmed, but the SMTP password is stored as sent, so
        // surrounding spaces stay part of it.
        secrets.TelegramBotToken = request.TelegramBotToken?.Trim() ?? secrets.TelegramBotToken;
        secrets.SmtpPassword = request.SmtpPassword ?? secrets.SmtpPassword;
        secrets.WebhookUrl = request.WebhookUrl?.Trim() ?? secrets.WebhookUrl;
        secrets.MaxMindLicenseKey = request.MaxMindLicenseKey?.Trim() ?? secrets.MaxMindLicenseKey;

        // Checks the merged value, so a previously stored URL is validated again. Only absolute
        // http or https addresses pass, and an empty value skips the check.
        if (secrets.WebhookUrl.Length > 0
            && (!Uri.TryCreate(secrets.WebhookUrl, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)))
        {
            // Throwing before SaveSecrets leaves every stored secret unchanged, including fields
            // that were valid in this request.
            throw new ArgumentException(Localizer.T(
                "Adresa webhook-ului trebuie să înceapă cu https:// (sau http:// în rețeaua locală).",
                "The webhook address must start with https:// (or http:// on the local network)."));
        }

        store.SaveSecrets(secrets);
        // Returns fresh status so the caller sees the updated SecretsSet flags.
        return Status();
    }

    [HttpPost("Test")]
    public async Task<object> PostTest([FromBody] PostTest? request = null)
    {
        request ??= new PostTest();
        LicenseGate.Require();
        // A null result means the test succeeded; any other string is passed back as the error.
        var error = await Host.Dispatcher.TestAsync(request.Channel, CancellationToken.None).ConfigureAwait(false);
        return new TestResult { Ok = error is null, Error = error };
    }

    [HttpPost("Telegram/Chats")]
    public async Task<object> PostTelegramChats([FromBody] PostTelegramChats? request = null)
    {
        request ??= new PostTelegramChats();
        LicenseGate.Require();

        // Uses the stored token, not one from the request, so the token must be saved first.
        var token = Host.Dispatcher.Store.LoadSecrets().TelegramBotToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ArgumentException(Localizer.T(
                "Salvează întâi tokenul botului.",
                "Save the bot token first."));
        }

        var chats = await TelegramChannel.DetectChatsAsync(Http, token, CancellationToken.None).ConfigureAwait(false);
        // Maps each detected chat's Title to Name.
        return chats.Select(c => new TelegramChat { Id = c.Id, Name = c.Title }).ToList();
    }

    [HttpPost("Refresh")]
    public async Task<object> PostRefresh([FromBody] PostRefresh? request = null)
    {
        request ??= new PostRefresh();
        LicenseGate.Require();
        // Status is built only after the forced maintenance run has completed.
        await Host.MaintainAsync(force: true).ConfigureAwait(false);
        return Status();
    }

    /// <summary>
    /// Builds the status in stages: version and licence always, host details only when a host
    /// exists, and alert statistics only with full licence access.
    /// </summary>
    private static StatusDto Status()
    {
        var plugin = Plugin.Instance;
        var host = SecurityHost.Instance;
        // Running requires both a host instance and the Enabled setting.
        var dto = new StatusDto
        {
            Version = plugin?.Version?.ToString() ?? string.Empty,
            Licensed = LicenseGate.AllowsFull,
            LicenseReason = LicenseGate.AllowsFull ? null : LicenseGate.Reason,
            Running = host is not null && Settings.Enabled,
        };

        // Without a host, returns early with Server empty and RegistrationEmail still "missing".
        if (host is null)
        {
            return dto;
        }

        dto.Server = host.ServerName;
        var secrets = host.Dispatcher.Store.LoadSecrets();
        dto.Channels = host.Dispatcher.Channels.Select(c => new ChannelState { Id = c.Id, Enabled = c.IsEnabled(Settings, secrets) }).ToList();
        // Reports only whether each secret is non-empty, never the values themselves.
        dto.SecretsSet = new()
        {
            ["TelegramBotToken"] = secrets.TelegramBotToken.Length > 0,
            ["SmtpPassword"] = secrets.SmtpPassword.Length > 0,
            ["WebhookUrl"] = secrets.WebhookUrl.Length > 0,
            ["MaxMindLicenseKey"] = secrets.MaxMindLicenseKey.Length > 0,
        };
        dto.RegistrationEmail = host.RegistrationState;

        var geo = host.Geo;
        dto.GeoSource = geo.Source;
        dto.GeoBuild = geo.CityBuild;
        dto.GeoError = host.GeoError;

        var threats = host.Threats;
        dto.TorExits = threats.TorCount;
        dto.TorUpdated = threats.TorUpdated;
        dto.DropNetworks = threats.DropCount;
        dto.DropUpdated = threats.DropUpdated;

        // Unlicensed callers see geo and threat data, but the alert counters stay zero and Recent
        // stays empty.
        if (!LicenseGate.AllowsFull)
        {
            return dto;
        }

        // Takes one snapshot so every counter below comes from the same alert list.
        var history = host.Dispatcher.Store.Snapshot();
        var now = DateTimeOffset.UtcNow;
        dto.AlertsTotal = history.Count;
        // Counts alerts strictly under one day old, so an alert exactly 24 hours old is not
        // counted.
        dto.Alerts24h = history.Count(a => now - a.At < TimeSpan.FromDays(1));
        dto.Critical7d = history.Count(a => a.Severity == Severity.Critical && now - a.At < TimeSpan.FromDays(7));
        dto.AccountsTracked = host.Dispatcher.Engine.Accounts.Count;
        // The ten newest alerts, regardless of any query filters.
        dto.Recent = history.OrderByDescending(a => a.At).Take(10).ToList();
        return dto;
    }

    private static List<Alert> Query(AlertQuery q)
    {
        // Days 30 gives a cutoff 30 days before now, while Days 0 uses MinValue and keeps every
        // alert.
        var since = q.Days > 0 ? DateTimeOffset.UtcNow.AddDays(-q.Days) : DateTimeOffset.MinValue;
        // Enum.TryParse also accepts numbers, so "2" means High. "high" keeps High and Critical,
        // because later severities compare greater.
        var min = Enum.TryParse<Severity>(q.MinSeverity, true, out var parsed) ? parsed : Severity.Info;
        var search = q.Search?.Trim();

        // Rule must equal the alert's rule ignoring case. Search matches a case-insensitive
        // substring in any of six text fields, and null fields never match.
        return Host.Dispatcher.Store.Snapshot()
            .Where(a => a.At >= since && a.Severity >= min)
            .Where(a => string.IsNullOrEmpty(q.Rule) || string.Equals(a.Rule, q.Rule, StringComparison.OrdinalIgnoreCase))
            .Where(a => string.IsNullOrEmpty(search)
                || new[] { a.Title, a.Detail, a.UserName, a.Ip, a.Location, a.Device }.Any(f => f?.Contains(search!, StringComparison.OrdinalIgnoreCase) == true))
            .OrderByDescending(a => a.At)
            .ToList();
    }

    /// <summary>
    /// Formats one CSV field: null or empty becomes empty, and fields containing separators, quotes
    /// or line breaks are quoted with inner quotes doubled.
    /// </summary>
    private static string Cell(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // stop spreadsheet apps from evaluating user-supplied text as a formula
        if (value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            value = "'" + value;
        }

        // For example, a"b becomes "a""b", and =1;2 becomes "'=1;2" once the apostrophe is added.
        return value.IndexOfAny([';', '"', '\n', '\r']) >= 0
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
    }
}
