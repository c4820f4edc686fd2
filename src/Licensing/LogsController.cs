/*
 * Admin-only HTTP endpoints for the plugin's logs under the SecurityNotifications route. Send and
 * consent go through the LicenseEntryPoint singleton and echo back its current auto-send state.
 * Tail and export locate the newest server log file with CurrentLog, then read it line by line
 * with ReadShared. They either keep only the lines matched against Markers by
 * LicenseSecurity.Select, or, for a full export, redact every line. The export is built fully in
 * memory and returned as a zip or gzip download.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MediaBrowser.Common.Configuration;
using SecurityNotifications.Core;
using SecurityNotifications.Localization;
using SecurityNotifications.Licensing;

namespace SecurityNotifications.Licensing;

/// <summary>
/// LogsController — jurnalele plugin-ului: trimitere manuală, consimțământ pentru trimiterea
/// automată, extrasul ultimelor linii și exportul ca arhivă.
/// </summary>
[ApiController]
[Route("SecurityNotifications")]
[Authorize(Policy = "RequiresElevation")]
public sealed class LogsController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    public LogsController(IApplicationPaths paths) { _paths = paths; }

    internal static FileInfo? CurrentLog(IApplicationPaths paths)
    {
        var dir = new DirectoryInfo(paths.LogDirectoryPath);
        if (!dir.Exists) return null;
        // Both name patterns are merged and the most recently written file wins; null when the
        // directory has no match.
        return dir.GetFiles("embyserver*.txt")
            .Concat(dir.GetFiles("*.log"))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault();
    }

    internal static IEnumerable<string> ReadShared(FileInfo f)
    {
        // Sharing ReadWrite and Delete lets the log be opened while the server is still writing or
        // rotating it.
        using var stream = new FileStream(f.FullName, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Lines are yielded lazily, so the file stays open until enumeration ends or the
        // enumerator is disposed.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (reader.ReadLine() is { } line) yield return line;
    }

    /// <summary>
    /// Markers are the plain plugin name, the same name without spaces, and the Plugin namespace,
    /// falling back to the plain name.
    /// </summary>
    internal static readonly string[] Markers =
    {
        "Security Notifications",
        "Security Notifications".Replace(" ", string.Empty),
        typeof(Plugin).Namespace ?? "Security Notifications",
    };

    static bool IsOurs(string line)
    {
        // A line counts as ours when any marker occurs in it, ignoring case.
        foreach (var m in Markers)
            if (line.Contains(m, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Trimitere manuală a jurnalelor.</summary>
    [HttpPost("License/Logs/Send")]
    public async Task<object> PostPluginLogSend([FromBody] PostPluginLogSend? request)
    {
        request ??= new PostPluginLogSend();
        // Throws with a localized message when licensing has not started.
        var ep = LicenseEntryPoint.Instance ?? throw new InvalidOperationException(Localizer.T("Licențierea nu a pornit.", "Licensing has not started."));
        var status = await ep.SendLogsAsync("manual", request.Note).ConfigureAwait(false);
        return new PluginLogSendResult
        {
            Status = status,
            AutoSendLogs = ep.Client.State.AutoSendLogs,
            LastLogUploadAt = ep.Client.State.LastLogUploadAt,
        };
    }

    /// <summary>Pornește sau oprește trimiterea automată a jurnalelor.</summary>
    [HttpPost("License/Logs/Consent")]
    public object PostPluginLogConsent([FromBody] PostPluginLogConsent? request)
    {
        request ??= new PostPluginLogConsent();
        var ep = LicenseEntryPoint.Instance ?? throw new InvalidOperationException(Localizer.T("Licențierea nu a pornit.", "Licensing has not started."));
        // State is read back after the change, so the response shows the stored value.
        ep.Client.SetAutoSendLogs(request.Enabled);
        return new PluginLogSendResult
        {
            Status = "ok",
            AutoSendLogs = ep.Client.State.AutoSendLogs,
            LastLogUploadAt = ep.Client.State.LastLogUploadAt,
        };
    }

    [HttpGet("License/Logs/Tail")]
    public object GetPluginLogTail([FromQuery] GetPluginLogTail? request)
    {
        request ??= new GetPluginLogTail();
        var file = CurrentLog(_paths);
        // A missing log returns a placeholder result with "—" as the file name instead of an
        // error.
        if (file == null) return new PluginLogTail { File = "—", Text = Localizer.T("Jurnalul Jellyfin nu a fost găsit.", "The Jellyfin log was not found.") };
        // Materialized so the count is known before taking the tail.
        var ours = LicenseSecurity.Select(ReadShared(file), Markers).ToList();
        // Requests are clamped to 20–5000 lines. For example, with 300 matching lines and
        // Lines=100, Skip(200) returns the last 100. With Lines=10, want becomes 20. When fewer
        // lines match than wanted, Skip(0) returns them all.
        var want = Math.Clamp(request.Lines, 20, 5000);
        return new PluginLogTail
        {
            File = file.Name,
            TotalLines = ours.Count,
            Text = string.Join('\n', ours.Skip(Math.Max(0, ours.Count - want))),
        };
    }

    /// <summary>Exportul jurnalului ca arhivă zip sau gzip.</summary>
    [HttpGet("License/Logs/Export")]
    public object GetPluginLogExport([FromQuery] GetPluginLogExport? request)
    {
        request ??= new GetPluginLogExport();
        // Unlike Tail, export fails with FileNotFoundException when no log exists.
        var file = CurrentLog(_paths) ?? throw new FileNotFoundException(Localizer.T("Jurnalul Jellyfin nu a fost găsit.", "The Jellyfin log was not found."));
        // The header records plugin version, log file name, export time and server id; the id is
        // empty when LicenseGate.Client is null.
        var header = $"# {"Security Notifications"} {LicenseConfig.PluginVersion} · Jellyfin log {file.Name} · exportat {DateTimeOffset.UtcNow:u} · server {LicenseGate.Client?.ServerId}\n";
        // Exportul complet: toate liniile, fiecare redactată. Altfel doar liniile plugin-ului.
        var body = request.Full
            ? string.Join('\n', ReadShared(file).Select(LicenseSecurity.Redact))
            : string.Join('\n', LicenseSecurity.Select(ReadShared(file), Markers));
        // Header and body are concatenated and encoded whole in memory before compression.
        var bytes = Encoding.UTF8.GetBytes(header + body);

        var stamp = $"jf-securitynotifications-log-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
        using var ms = new MemoryStream();
        string name, type;
        // Only "gz" (case-insensitive) selects gzip; any other value, including null, produces a
        // zip.
        if (string.Equals(request.Format, "gz", StringComparison.OrdinalIgnoreCase))
        {
            // gzip "simplu" — nu zip-în-gz
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                gz.Write(bytes);
            name = stamp + ".txt.gz";
            type = "application/gzip";
        }
        else
        {
            // leaveOpen keeps ms usable after the archive is disposed at the end of this block,
            // which writes the zip directory.
            using var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true);
            var entry = zip.CreateEntry(stamp + ".txt", CompressionLevel.Optimal);
            // The entry stream is closed before the archive itself is disposed.
            using (var es = entry.Open()) es.Write(bytes);
            name = stamp + ".zip";
            type = "application/zip";
        }
        // Both compressors have been disposed here, so their trailers are in ms before ToArray
        // copies it.
        return File(ms.ToArray(), type, name);
    }
}
