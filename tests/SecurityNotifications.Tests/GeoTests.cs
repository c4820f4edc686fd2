/*
 * Checks geolocation and threat lists. GeoLocator reads city and ASN databases that MmdbWriter
 * writes into a folder, locates addresses given with or without a port, and classifies local
 * ranges. The source name set by MarkSource is stored in the folder and read back by Load in a new
 * instance. ThreatLists parses and matches CIDR networks. It refreshes its Tor and DROP lists
 * through a stub HTTP handler, keeps the loaded lists when a download fails, and reloads saved
 * lists from its folder.
 */
using System.Net;
using SecurityNotifications.Geo;

namespace SecurityNotifications.Tests;

public class GeoTests
{
    /// <summary>
    /// Shapes a value like the databases' localised names map, with only an English entry.
    /// </summary>
    private static Dictionary<string, object> Names(string en) => new() { ["names"] = new Dictionary<string, object> { ["en"] = en } };

    [Fact]
    public void LocateReadsCityAndAsnDatabases()
    {
        var folder = Temp.Folder();
        var built = new DateTimeOffset(2026, 11, 3, 0, 0, 0, TimeSpan.Zero);
        // The city range is a /24 inside the ASN's /16, so an address can fall in both, in the ASN
        // range only, or in neither.
        new MmdbWriter("GeoLite2-City", built).Add("81.2.69.0/24", new()
        {
            ["city"] = Names("Berlin"),
            ["country"] = new Dictionary<string, object> { ["iso_code"] = "DE", ["names"] = new Dictionary<string, object> { ["en"] = "Germany" } },
            ["location"] = new Dictionary<string, object> { ["latitude"] = 52.52, ["longitude"] = 13.4 },
        }).Write(Path.Combine(folder, "GeoLite2-City.mmdb"));
        new MmdbWriter("GeoLite2-ASN", built).Add("81.2.0.0/16", new()
        {
            ["autonomous_system_number"] = 3320u,
            ["autonomous_system_organization"] = "Telekom",
        }).Write(Path.Combine(folder, "GeoLite2-ASN.mmdb"));

        // Marking on one instance and loading on a fresh one shows that the source name is kept in
        // the folder, not in memory.
        var geo = new GeoLocator(folder);
        geo.MarkSource("dbip");
        geo = new GeoLocator(folder);
        geo.Load();
        // CityBuild is the build time written into the city database's metadata.
        Assert.Equal(("dbip", built), (geo.Source, geo.CityBuild));

        // The port is stripped before lookup.
        var berlin = geo.Locate("81.2.69.160:443");
        Assert.Equal(("DE", "Germany", "Berlin", 52.52, 13.4, 3320L, "Telekom"),
            (berlin.CountryCode, berlin.Country, berlin.City, berlin.Latitude, berlin.Longitude, berlin.Asn, berlin.Organization));
        var asnOnly = geo.Locate("81.2.1.1");
        Assert.Equal((null, 3320L), (asnOnly.CountryCode, asnOnly.Asn));
        // An address found in neither database gets empty fields but is not treated as local.
        var unknown = geo.Locate("8.8.8.8");
        Assert.False(unknown.IsLocal);
        Assert.Null(unknown.Asn);
        // An IPv4-mapped IPv6 address is judged by its IPv4 part, here a 192.168 private address.
        Assert.True(geo.Locate("::ffff:192.168.1.4").IsLocal);

        // A folder without databases loads without error and locates nothing.
        var empty = new GeoLocator(Temp.Folder());
        empty.Load();
        Assert.Equal((null, null, null), (empty.Source, empty.CityBuild, empty.Locate("81.2.69.160").CountryCode));
    }

    /// <summary>
    /// Covers loopback, the private and shared ranges, link-local, unspecified and unique-local
    /// addresses, with neighbours just past each boundary: 172.32 lies outside 172.16/12 and
    /// 100.128 outside 100.64/10. Documentation space 2001:db8:: is not local.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.31.255.255", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.168.0.1", true)]
    [InlineData("100.64.0.1", true)]
    [InlineData("100.128.0.1", false)]
    [InlineData("169.254.1.1", true)]
    [InlineData("0.0.0.0", true)]
    [InlineData("::", true)]
    [InlineData("::1", true)]
    [InlineData("fd00::1", true)]
    [InlineData("fe80::1", true)]
    [InlineData("::ffff:10.0.0.1", true)]
    [InlineData("::ffff:8.8.8.8", false)]
    [InlineData("2001:db8::1", false)]
    [InlineData("8.8.8.8", false)]
    public void IsLocalKnowsThePrivateRanges(string ip, bool local) => Assert.Equal(local, GeoLocator.IsLocal(IPAddress.Parse(ip)));

    [Fact]
    public void TryParseTakesAddressesWithOrWithoutAPort()
    {
        // Accepts a bracketed IPv6 literal with a port and trims surrounding whitespace, but
        // rejects host names and null.
        Assert.True(GeoLocator.TryParse("1.2.3.4", out var a) && a.ToString() == "1.2.3.4");
        Assert.True(GeoLocator.TryParse("1.2.3.4:5555", out var b) && b.ToString() == "1.2.3.4");
        Assert.True(GeoLocator.TryParse("[::1]:8096", out var c) && c.Equals(IPAddress.IPv6Loopback));
        Assert.True(GeoLocator.TryParse(" 2001:db8::5 ", out var d) && d.ToString() == "2001:db8::5");
        Assert.False(GeoLocator.TryParse("example.com", out _));
        Assert.False(GeoLocator.TryParse(null, out _));
    }

    [Fact]
    public void CidrParsingAndMatching()
    {
        // Yields the network bytes and the prefix length: four bytes for IPv4 and sixteen for
        // IPv6.
        Assert.True(ThreatLists.TryParseCidr("10.0.0.0/8", out var v4, out var p4));
        Assert.Equal([10, 0, 0, 0], v4);
        Assert.Equal(8, p4);
        Assert.True(ThreatLists.TryParseCidr("2001:db8::/32", out var v6, out var p6));
        Assert.Equal((16, 32), (v6.Length, p6));
        // A bare address counts as a single host with prefix 32.
        Assert.True(ThreatLists.TryParseCidr("192.0.2.7", out _, out var bare));
        Assert.Equal(32, bare);
        // Rejected cases: prefixes beyond the address width or below zero, short addresses, host
        // names, empty text and a second slash.
        foreach (var bad in new[] { "10.0.0.0/33", "2001:db8::/129", "10.0.0.0/-1", "10.0/8", "host/8", "", "1.2.3.4/8/9" })
        {
            Assert.False(ThreatLists.TryParseCidr(bad, out _, out _), bad);
        }

        Assert.True(ThreatLists.InNetwork([10, 255, 1, 1], v4, 8));
        Assert.False(ThreatLists.InNetwork([11, 0, 0, 0], v4, 8));
        // A /25 compares 25 bits, so the last byte's top bit must be set: 128 has it and matches,
        // 127 does not.
        ThreatLists.TryParseCidr("203.0.113.128/25", out var half, out _);
        Assert.True(ThreatLists.InNetwork([203, 0, 113, 128], half, 25));
        Assert.False(ThreatLists.InNetwork([203, 0, 113, 127], half, 25));
        Assert.True(ThreatLists.InNetwork(IPAddress.Parse("2001:db8:ffff::1").GetAddressBytes(), v6, 32));
        // Prefix 0 compares no bits, so any address matches.
        Assert.True(ThreatLists.InNetwork([1, 2, 3, 4], [9, 9, 9, 9], 0));
    }

    [Fact]
    public async Task RefreshedListsMatchAndSurviveAFailedDownload()
    {
        var fail = false;
        // Serves a Tor list with a trailing blank line and DROP as JSON lines with a metadata
        // record, and null makes the handler answer 503.
        var handler = new ListHandler(uri => fail ? null
            : uri.Host.Contains("torproject", StringComparison.Ordinal) ? "185.220.101.1\n185.220.101.2\n\n"
            : "{\"cidr\":\"203.0.113.0/24\",\"sblid\":\"SBL1\",\"rir\":\"apnic\"}\n{\"cidr\":\"198.51.100.0/25\"}\n{\"type\":\"metadata\",\"records\":2}\n");
        var folder = Temp.Folder();
        var lists = new ThreatLists(folder);
        await lists.RefreshAsync(new HttpClient(handler), CancellationToken.None);

        // Blank lines and the metadata record are not counted, which leaves two entries in each
        // list.
        Assert.Equal((2, 2), (lists.TorCount, lists.DropCount));
        Assert.NotNull(lists.TorUpdated);
        Assert.Equal("Tor", lists.Match("185.220.101.2"));
        // The IPv4-mapped address matches the IPv4 DROP range.
        Assert.Equal("Spamhaus DROP", lists.Match("::ffff:203.0.113.77"));
        Assert.Null(lists.Match("198.51.100.200"));

        // The failed refresh throws, but the loaded lists stay in place.
        fail = true;
        await Assert.ThrowsAsync<HttpRequestException>(() => lists.RefreshAsync(new HttpClient(handler), CancellationToken.None));
        Assert.Equal("Tor", lists.Match("185.220.101.1"));

        // A new instance reads the lists that the earlier refresh saved in the folder.
        var reloaded = new ThreatLists(folder);
        reloaded.Load();
        Assert.Equal((2, 2, "Spamhaus DROP"), (reloaded.TorCount, reloaded.DropCount, reloaded.Match("198.51.100.1")));
    }

    /// <summary>
    /// Answers each request with the delegate's text for its URI, or with 503 when the delegate
    /// returns null.
    /// </summary>
    private sealed class ListHandler(Func<Uri, string?> body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(body(request.RequestUri!) is { } text
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(text) }
                : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
    }
}
