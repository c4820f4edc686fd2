/*
 * Drives the rule engine directly through Wiring.Process, which returns alerts without storing or
 * sending them. The tests cover sign-ins, account changes, server events, HTTP requests, the
 * settings diff, the vulnerability list and the plugin folder scan. Each test builds its own
 * Wiring, and settings are changed on the live object the engine reads.
 */
using MediaBrowser.Common.Net;
using SecurityNotifications.Core;
using SecurityNotifications.Jellyfin;

namespace SecurityNotifications.Tests;

public class RuleTests
{
    private static readonly GeoInfo Berlin = new() { Country = "DE", CountryName = "Germany", City = "Berlin", Latitude = 52.52, Longitude = 13.40, Asn = 3320, Organization = "Telekom" };
    private static readonly GeoInfo Paris = new() { Country = "FR", CountryName = "France", City = "Paris", Latitude = 48.86, Longitude = 2.35, Asn = 3215, Organization = "Orange" };

    /// <summary>
    /// Builds a successful sign-in for u1 ("alice") at T0 plus the given hours, on device d1 unless
    /// another is given.
    /// </summary>
    private static SecurityEvent SignIn(string ip, GeoInfo? geo, double hours, bool admin = false, string device = "d1") => new()
    {
        Kind = EventKind.LoginSucceeded, UserId = "u1", UserName = "alice", Ip = ip, Geo = geo, IsAdmin = admin,
        DeviceId = device, DeviceName = "Phone", At = Wiring.T0.AddHours(hours),
    };

    /// <summary>
    /// Reduces each alert to its rule and the part of its subject before the first colon, so an R5
    /// subject starting "travel:" reads "R5:travel".
    /// </summary>
    private static string[] Rules(IEnumerable<Alert> alerts) => alerts.Select(a => a.Rule + ":" + a.Subject.Split(':')[0]).ToArray();

    [Fact]
    public void NewCountryAndImpossibleTravel()
    {
        var w = new Wiring();
        w.Settings.NewCountryDays = 90;
        // The first sign-in only records Germany, so it raises nothing.
        Assert.Empty(w.Process(SignIn("81.2.69.160", Berlin, 0)));
        // Paris one hour after Berlin: about 880 km/h, under the 900 km/h default but a new country.
        Assert.Equal(["R5:country"], Rules(w.Process(SignIn("90.1.1.1", Paris, 1))));
        // Back in Berlin half an hour after Paris: roughly 880 km in 0.5 h is about 1760 km/h, too
        // fast, while Germany is already known.
        Assert.Equal(["R5:travel"], Rules(w.Process(SignIn("81.2.69.161", Berlin, 1.5))));
        // Day 89 in Berlin raises nothing because the country is known and the last hop was long
        // ago. Paris, last seen at hour 1, then returns about 92 days later, past the 90 set
        // above.
        Assert.Empty(w.Process(SignIn("81.2.69.162", Berlin, 24 * 89)));
        // A country silent for longer than NewCountryDays is new again.
        Assert.Equal(["R5:country"], Rules(w.Process(SignIn("90.1.1.2", Paris, 24 * 92))));
    }

    [Fact]
    public void AdministratorDeviceNetworkAndHour()
    {
        var w = new Wiring();
        w.Settings.AdminHoursFrom = 7;
        w.Settings.AdminHoursTo = 23;
        w.Process(SignIn("81.2.69.160", Berlin, 0, admin: true));
        var other = new GeoInfo { Country = "DE", Latitude = 52.52, Longitude = 13.40, Asn = 6805 };
        // The coordinates match, so there is no travel alert. Device d2 and ASN 6805 are both new
        // for this administrator, and each gives one alert.
        Assert.Equal(["R6:admindevice", "R6:adminnet"], Rules(w.Process(SignIn("81.2.69.170", other, 1, admin: true, device: "d2"))));
        w.Hour = 23;
        // The device and network are known now, so only the hour rule fires; with the window set
        // to 7 to 23, hour 23 counts as outside.
        Assert.Equal(["R6:adminhours"], Rules(w.Process(SignIn("81.2.69.170", other, 2, admin: true, device: "d2"))));
        w.Hour = 7;
        var local = SignIn("192.168.1.5", null, 3, admin: true, device: "d3");
        local.IsLocal = true;
        // A local sign-in from a new device with no location raises none of these rules.
        Assert.Empty(w.Process(local));
    }

    [Fact]
    public void ThreatListsAndSharedAccounts()
    {
        var w = new Wiring(ip => ip == "185.220.101.1" ? "Tor" : null);
        w.Settings.SharedAccountIps = 3;
        var tor = Assert.Single(w.Process(SignIn("185.220.101.1", null, 0)));
        Assert.Equal("R7", tor.Rule);
        Assert.Contains("Tor", tor.Title, StringComparison.Ordinal);
        w.Settings.UseThreatLists = false;
        Assert.Empty(w.Process(SignIn("185.220.101.1", null, 1)));
        Assert.Empty(w.Process(SignIn("198.51.100.3", null, 2)));
        Assert.Equal(["R14:shared"], Rules(w.Process(SignIn("198.51.100.4", null, 3))));
    }

    [Fact]
    public void AccountsAndRights()
    {
        var w = new Wiring();
        // A new administrator account is Critical, a non-admin with content deletion is High, and
        // a plain account raises nothing.
        Assert.Equal(Severity.Critical, Assert.Single(w.Process(new SecurityEvent { Kind = EventKind.UserCreated, UserId = "a", IsAdmin = true, GrantedRights = ["x"] })).Severity);
        Assert.Equal(Severity.High, Assert.Single(w.Process(new SecurityEvent { Kind = EventKind.UserCreated, UserId = "b", GrantedRights = ["content deletion"] })).Severity);
        Assert.Empty(w.Process(new SecurityEvent { Kind = EventKind.UserCreated, UserId = "c" }));
        // A policy change alerts only when the account becomes administrator. With WasAdmin true
        // nothing changes, while the default false makes the next change Critical.
        Assert.Empty(w.Process(new SecurityEvent { Kind = EventKind.PolicyChanged, UserId = "a", IsAdmin = true, WasAdmin = true }));
        Assert.Equal(Severity.Critical, Assert.Single(w.Process(new SecurityEvent { Kind = EventKind.PolicyChanged, UserId = "b", IsAdmin = true })).Severity);

        Assert.Equal(Severity.Info, Assert.Single(w.Process(new SecurityEvent { Kind = EventKind.PasswordChanged, UserId = "b", UserName = "bob" })).Severity);
        Assert.Equal(Severity.High, Assert.Single(w.Process(new SecurityEvent { Kind = EventKind.PasswordChanged, UserId = "a", IsAdmin = true })).Severity);
        Assert.Equal("R9", Assert.Single(w.Process(new SecurityEvent { Kind = EventKind.UserDeleted, UserId = "b" })).Rule);
        // A session alert needs the account to be disabled; an ordinary session raises nothing.
        Assert.Equal("R17", Assert.Single(w.Process(new SecurityEvent { Kind = EventKind.SessionStarted, UserId = "b", UserDisabled = true })).Rule);
        Assert.Empty(w.Process(new SecurityEvent { Kind = EventKind.SessionStarted, UserId = "b" }));
    }

    [Fact]
    public void ServerEventsEachRaiseTheirRule()
    {
        var w = new Wiring();
        // One Wiring handles these kinds in sequence, and each must still raise exactly one alert
        // with its rule and severity.
        var cases = new (EventKind Kind, string Rule, Severity Severity)[]
        {
            (EventKind.ApiKeyCreated, "R10", Severity.High),
            (EventKind.PluginInstalled, "R11", Severity.High),
            (EventKind.PluginUpdated, "R11", Severity.Medium),
            (EventKind.PluginRepositoryAdded, "R11", Severity.High),
            (EventKind.ConfigChanged, "R12", Severity.High),
            (EventKind.ServerOutdated, "R16", Severity.High),
            (EventKind.BackdoorIndicator, "R18", Severity.Critical),
            (EventKind.SpoofedHeaders, "R19", Severity.High),
            (EventKind.PasswordResetUsed, "R20", Severity.High),
        };
        foreach (var (kind, rule, severity) in cases)
        {
            var alert = Assert.Single(w.Process(new SecurityEvent { Kind = kind, Detail = "x", Ip = "203.0.113.9" }));
            Assert.Equal((rule, severity), (alert.Rule, alert.Severity));
        }

        // The lowercase entry is expected to silence the ApiKeyDeleted event as part of R10.
        w.Settings.DisabledRules = ["r10"];
        Assert.Empty(w.Process(new SecurityEvent { Kind = EventKind.ApiKeyDeleted, Detail = "x" }));
    }

    [Fact]
    public void SecuritySettingsDiffReportsOnlyChangedValues()
    {
        // Only remote access differs between these snapshots, so the equal proxy lists yield no
        // line.
        var before = SecurityHost.SecuritySettings(new NetworkConfiguration { EnableRemoteAccess = true, KnownProxies = ["10.0.0.1"] });
        var now = SecurityHost.SecuritySettings(new NetworkConfiguration { EnableRemoteAccess = false, KnownProxies = ["10.0.0.1"] });
        Assert.Equal(["Remote access: on → off"], SecurityHost.DiffSettings(before, now).ToArray());
        Assert.Empty(SecurityHost.DiffSettings(before, before));
    }

    [Fact]
    public void MassDeletionFiresAtTheThresholdInsideTheWindow()
    {
        var w = new Wiring();
        w.Settings.MassDeletionItems = 3;
        w.Settings.MassDeletionWindowMinutes = 10;
        SecurityEvent Removed(int minute) => new() { Kind = EventKind.ItemRemoved, Detail = "Movie " + minute, At = Wiring.T0.AddMinutes(minute) };
        // The threshold is never below 5.
        for (var i = 0; i < 4; i++)
        {
            Assert.Empty(w.Process(Removed(i)));
        }

        // The fifth removal, at minute 4, is the first to alert, even though the setting says 3.
        Assert.Equal(Severity.Critical, Assert.Single(w.Process(Removed(4))).Severity);
        // Minute 30 comes 26 minutes after the last removal, outside the 10-minute window, so
        // there is no new alert.
        Assert.Empty(w.Process(Removed(30)));
    }

    [Fact]
    public void ScansAndExploitPaths()
    {
        var w = new Wiring();
        w.Settings.ProbeErrors = 5;
        SecurityEvent Request(string path, int status, string ip = "203.0.113.20", bool local = false) =>
            new() { Kind = EventKind.HttpRequest, Path = path, StatusCode = status, Ip = ip, IsLocal = local };
        // A remote request for /.env alerts at once as High. The same kind of path from a local
        // client raises nothing.
        Assert.Equal(Severity.High, Assert.Single(w.Process(Request("/.env", 404))).Severity);
        Assert.Empty(w.Process(Request("/.git/config", 404, local: true)));
        for (var i = 0; i < 4; i++)
        {
            Assert.Empty(w.Process(Request("/Items/" + i, 404)));
        }

        Assert.Empty(w.Process(Request("/Items/x", 500)));
        // With ProbeErrors at 5, the probe alert arrives only on the 401, and its subject is keyed
        // by the client address.
        Assert.Equal("probe:203.0.113.20", Assert.Single(w.Process(Request("/Items/5", 401))).Subject);
    }

    [Fact]
    public void OutdatedServerListsTheVulnerabilitiesFixedLater()
    {
        // Older versions match more entries: 10.8.10 gets these two in this order, 10.7.0 gets six
        // and 10.10.7 gets none.
        Assert.Equal(["CVE-2023-49096", "CVE-2025-31499"],
            Vulnerabilities.Affecting(Vulnerabilities.Jellyfin, new Version(10, 8, 10)).Select(v => v.Id).ToArray());
        Assert.Equal(6, Vulnerabilities.Affecting(Vulnerabilities.Jellyfin, new Version(10, 7, 0)).Count);
        Assert.Empty(Vulnerabilities.Affecting(Vulnerabilities.Jellyfin, new Version(10, 10, 7)));
    }

    [Fact]
    public void PluginFolderScanReportsBackdoorsAndFilesCopiedOutsideTheCatalog()
    {
        var plugins = Temp.Folder();
        var state = Temp.Folder();
        File.WriteAllText(Path.Combine(plugins, "Known.dll"), "a");
        // The first scan over an empty state folder raises nothing for the existing Known.dll.
        Assert.Empty(new PluginFolderScan(plugins, state).Scan(_ => false, "10.11.0"));

        // A new instance starts from the saved inventory, as after a restart.
        var scan = new PluginFolderScan(plugins, state);
        Directory.CreateDirectory(Path.Combine(plugins, "Evil"));
        File.WriteAllText(Path.Combine(plugins, "Evil", "helper.dll"), "b");
        // A dll in a new subfolder that the catalog does not claim is reported in two ways. It is
        // a backdoor indicator, named by its path relative to the plugin folder, and it is a
        // plugin copied into the folder.
        var events = scan.Scan(_ => false, "10.11.0");
        Assert.Contains(events, e => e.Kind == EventKind.BackdoorIndicator && e.Detail == Path.Combine("Evil", "helper.dll"));
        Assert.Contains(events, e => e.Kind == EventKind.PluginInstalled && e.Detail!.Contains("copied into the plugin folder", StringComparison.Ordinal));

        File.WriteAllText(Path.Combine(plugins, "FromCatalog.dll"), "c");
        // When the catalog predicate claims the new file, no install event is raised.
        Assert.DoesNotContain(scan.Scan(_ => true, "10.11.0"), e => e.Kind == EventKind.PluginInstalled);
        File.WriteAllText(Path.Combine(plugins, "Upgrade.dll"), "d");
        // When the server version differs from the last scan, a new file is not reported as an
        // install.
        Assert.DoesNotContain(scan.Scan(_ => false, "10.11.1"), e => e.Kind == EventKind.PluginInstalled);
    }
}
