/*
 * Checks the licence client and gate, log redaction, and the log tail and export. A LicenseClient
 * starts Pending. CheckAsync asks the check path under SECURITYNOTIFICATIONS_LICENSE_URL and locks
 * on a refusal, and without a URL it moves to None with no request. LicenseGate.Client is static
 * and the variable is process-wide, so Dispose clears the variable after each test. The log tests
 * build a folder of mixed lines and check that only the plugin's lines are kept, redacted, unless
 * the full export is requested.
 */
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Text;
using JellyfinHost;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using SecurityNotifications.Api;
using SecurityNotifications.Core;
using SecurityNotifications.Licensing;

namespace SecurityNotifications.Tests;

public sealed class LicenseTests : IDisposable
{
    private const string Variable = "SECURITYNOTIFICATIONS_LICENSE_URL";

    public void Dispose() => Environment.SetEnvironmentVariable(Variable, null);

    /// <summary>
    /// Records each requested path and refuses every request with 403 and a JSON reason.
    /// </summary>
    private sealed class Refusing : HttpMessageHandler
    {
        public List<string> Paths { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("{\"reason\":\"No subscription for this server.\"}") });
        }
    }

    [Fact]
    public async Task ARefusalLocksAndTheGateRefusesFullUse()
    {
        Environment.SetEnvironmentVariable(Variable, "https://licence.test/api/");
        var handler = new Refusing();
        var client = new LicenseClient(Temp.Folder(), "server-1", new HttpClient(handler));
        Assert.Equal(LicenseMode.Pending, client.State.Mode);
        await client.CheckAsync();

        // The check goes to "check" under the base URL's path.
        Assert.Equal(["/api/check"], handler.Paths);
        Assert.Equal((LicenseMode.Locked, "No subscription for this server."), (client.State.Mode, client.State.Reason));
        LicenseGate.Client = client;
        Assert.False(LicenseGate.AllowsFull);
        // Require throws a SecurityException that carries the refusal reason.
        Assert.Contains("No subscription for this server.", Assert.Throws<SecurityException>(LicenseGate.Require).Message, StringComparison.Ordinal);

        // With no URL the check sets None without a request, so the handler still holds a single
        // path.
        Environment.SetEnvironmentVariable(Variable, null);
        await client.CheckAsync();
        Assert.Equal(LicenseMode.None, client.State.Mode);
        Assert.Single(handler.Paths);
    }

    [Fact]
    public async Task WithoutFullUseTheDispatcherSendsNothingAndAlertPagesAreEmpty()
    {
        LicenseGate.Client = new LicenseClient(Temp.Folder(), "server-1", new HttpClient(new Refusing()));
        await LicenseGate.Client.CheckAsync();
        var w = new Wiring();
        // Full use reads LicenseGate.AllowsFull, which is false after the refusal. Because of
        // that, HandleAsync returns nothing, the tick sends nothing and nothing is stored.
        var dispatcher = new Dispatcher(w.Engine, w.Store, [new ActivityLogChannel((t, b, s) => w.Sent.Add((t, b, s)))],
            () => w.Settings, () => LicenseGate.AllowsFull, () => "srv", _ => { });

        Assert.Empty(await dispatcher.HandleAsync(new SecurityEvent { Kind = EventKind.BackdoorIndicator, Detail = "helper.dll" }));
        await dispatcher.TickAsync(DateTimeOffset.UtcNow);
        Assert.Empty(w.Sent);
        Assert.Empty(w.Store.Snapshot());
        var page = Assert.IsType<AlertPage>(new SecurityController().GetAlerts());
        Assert.Equal(0, page.Total);
    }

    [Fact]
    public void TheConsentSurvivesANewClientButTheModeDoesNot()
    {
        var folder = Temp.Folder();
        var client = new LicenseClient(folder, "server-1", new HttpClient(new Refusing()));
        // The consent is saved and read back by a new client on the same folder, but Active mode
        // set in memory is not, so that client starts Pending.
        client.SetAutoSendLogs(true);
        client.State.Mode = LicenseMode.Active;

        var again = new LicenseClient(folder, "server-1", new HttpClient(new Refusing()));
        Assert.True(again.State.AutoSendLogs);
        Assert.Equal(LicenseMode.Pending, again.State.Mode);
    }

    [Fact]
    public async Task SendingLogsToARefusingServerReportsTheFailure()
    {
        // The URL that LicenseServer.Start returns is set before the entry point starts, so its
        // first check ends Locked.
        Environment.SetEnvironmentVariable(Variable, LicenseServer.Start());
        var paths = new ApplicationPaths(Temp.Folder());
        paths.MakeSanityCheckOrThrow();
        File.WriteAllText(Path.Combine(paths.LogDirectoryPath, "log_20260302.log"), "[INF] SecurityNotifications.Jellyfin.SecurityHost: started\n");
        var entry = new LicenseEntryPoint(paths, new ServerApplicationHost(paths, null), NullLogger<LicenseEntryPoint>.Instance);
        await entry.StartAsync(CancellationToken.None);
        try
        {
            Assert.Equal(LicenseMode.Locked, entry.Client.State.Mode);
            // The status text starts with the HTTP code, includes the reason, and leaves
            // LastLogUploadAt unset.
            var status = await entry.SendLogsAsync("manual", "note");
            Assert.StartsWith("failed: HTTP 403", status, StringComparison.Ordinal);
            Assert.Contains(LicenseServer.Reason, status, StringComparison.Ordinal);
            Assert.Null(entry.Client.State.LastLogUploadAt);
        }
        finally
        {
            await entry.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public void RedactMasksSecretsAddressesAndKeepsTheRest()
    {
        // Holds query secrets, IPv4 and IPv6 addresses, header and scheme tokens, a bot token and
        // a mail address.
        var line = "[18:10:00] GET /Items?api_key=abc123&x=1&password=hunter2 from 203.0.113.9 and 2001:db8::7 "
            + "X-Emby-Token: tok42 MediaBrowser Token=\"tok43\" bot 123456789:AAAemKbkGY6dMWEqsAhoeDUi6Q2UMVOmfs0 mail ana@example.com";
        var redacted = LicenseSecurity.Redact(line);
        foreach (var secret in new[] { "abc123", "hunter2", "203.0.113.9", "2001:db8::7", "tok42", "tok43", "AAAemKbkGY6dMWEqsAhoeDUi6Q2UMVOmfs0", "ana@example.com" })
        {
            Assert.DoesNotContain(secret, redacted, StringComparison.Ordinal);
        }

        // Only the values are masked, while parameter names and other parameters stay.
        Assert.StartsWith("[18:10:00] GET /Items?api_key=***&x=1&password=***", redacted, StringComparison.Ordinal);
        // Select keeps lines that contain a marker, matched without case, and redacts them.
        Assert.Equal(["ours 1 x.x.x.x"], LicenseSecurity.Select(["ours 1 10.0.0.1", "other", "ignored"], ["OURS"]).ToArray());
    }

    [Fact]
    public void LogTailKeepsThePluginLinesWithinLimits()
    {
        var controller = new LogsController(LogFolder());
        // A count of 0 falls back to 20 lines. The tail comes from the current log, not the
        // backdated one, and only its 30 plugin lines are counted.
        var tail = Assert.IsType<PluginLogTail>(controller.GetPluginLogTail(new GetPluginLogTail { Lines = 0 }));
        Assert.Equal(("log_20260302.log", 30), (tail.File, tail.TotalLines));
        var lines = tail.Text.Split('\n');
        Assert.Equal(20, lines.Length);
        Assert.EndsWith("line 29 from x.x.x.x", lines[^1], StringComparison.Ordinal);
        // A huge count returns all 30 plugin lines.
        Assert.Equal(30, ((PluginLogTail)controller.GetPluginLogTail(new GetPluginLogTail { Lines = 100000 })).Text.Split('\n').Length);
    }

    [Fact]
    public void LogExportOpensAsZipOrGzipWithHeaderAndLines()
    {
        var controller = new LogsController(LogFolder());
        // GZ yields gzip content.
        var gz = Assert.IsType<FileContentResult>(controller.GetPluginLogExport(new GetPluginLogExport { Format = "GZ" }));
        Assert.Equal("application/gzip", gz.ContentType);
        using (var reader = new StreamReader(new GZipStream(new MemoryStream(gz.FileContents), CompressionMode.Decompress)))
        {
            var text = reader.ReadToEnd();
            // The gzip text starts with a header and leaves out the other service's lines.
            Assert.StartsWith("# Security Notifications ", text, StringComparison.Ordinal);
            Assert.Contains("line 29", text, StringComparison.Ordinal);
            Assert.DoesNotContain("other service", text, StringComparison.Ordinal);
        }

        // The full export is a zip with one entry that holds every line, other services included,
        // still redacted.
        var zip = Assert.IsType<FileContentResult>(controller.GetPluginLogExport(new GetPluginLogExport { Full = true }));
        using var archive = new ZipArchive(new MemoryStream(zip.FileContents));
        var full = new StreamReader(Assert.Single(archive.Entries).Open()).ReadToEnd();
        Assert.Contains("other service at x.x.x.x", full, StringComparison.Ordinal);
        Assert.Contains("line 0 from", full, StringComparison.Ordinal);
    }

    /// <summary>
    /// Interleaves 30 plugin lines with 30 from another service in one log and adds a second log
    /// backdated by a day.
    /// </summary>
    private static ApplicationPaths LogFolder()
    {
        var paths = new ApplicationPaths(Temp.Folder());
        paths.MakeSanityCheckOrThrow();
        var text = new StringBuilder();
        for (var i = 0; i < 30; i++)
        {
            text.Append("[INF] SecurityNotifications.Jellyfin.SecurityHost: line ").Append(i).Append(" from 198.51.100.").Append(i).Append('\n');
            text.Append("[INF] other service at 10.0.0.").Append(i).Append('\n');
        }

        File.WriteAllText(Path.Combine(paths.LogDirectoryPath, "log_20260302.log"), text.ToString());
        File.WriteAllText(Path.Combine(paths.LogDirectoryPath, "log_20260301.log"), "SecurityNotifications old");
        File.SetLastWriteTimeUtc(Path.Combine(paths.LogDirectoryPath, "log_20260301.log"), DateTime.UtcNow.AddDays(-1));
        return paths;
    }
}
