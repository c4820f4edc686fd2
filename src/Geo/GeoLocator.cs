using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using MaxMind.Db;
using MaxMind.GeoIP2;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Geo;

/// <summary>Where an address is, as far as the databases know; empty fields where they do not.</summary>
public sealed class GeoResult
{
    public bool IsLocal { get; init; }

    public string? CountryCode { get; init; }

    public string? Country { get; init; }

    public string? City { get; init; }

    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    public long? Asn { get; init; }

    public string? Organization { get; init; }
}

/// <summary>
/// Geolocația din bazele .mmdb (MaxMind GeoLite2 sau DB-IP Lite, sub aceleași nume de fișier), ținute
/// în folderul plugin-ului și descărcate de el.
/// </summary>
public sealed class GeoLocator(string folder)
{
    private const string CityEdition = "GeoLite2-City";
    private const string AsnEdition = "GeoLite2-ASN";
    private const string SourceFile = "source.txt";

    private static readonly HttpClient Http = CreateHttp();

    private readonly object _gate = new();
    private DatabaseReader? _city;
    private DatabaseReader? _asn;

    /// <summary>"maxmind", "dbip" or null when no source has written the files.</summary>
    public string? Source { get; private set; }

    /// <summary>The City database's build date, null without one.</summary>
    public DateTimeOffset? CityBuild { get; private set; }

    /// <summary>Opens the databases present in the folder and reads which source wrote them.</summary>
    public void Load()
    {
        lock (_gate)
        {
            Open(CityEdition);
            Open(AsnEdition);
            var source = Path.Combine(folder, SourceFile);
            Source = File.Exists(source) ? File.ReadAllText(source).Trim() : null;
        }
    }

    /// <summary>Records the source in the folder, so it survives a restart.</summary>
    public void MarkSource(string name)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, SourceFile), name);
        Source = name;
    }

    /// <summary>MaxMind's download of the edition, with the account id and licence key.</summary>
    public async Task DownloadAsync(string edition, string accountId, string licenseKey, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"https://download.maxmind.com/geoip/databases/{Uri.EscapeDataString(edition)}/download?suffix=tar.gz");
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(accountId.Trim() + ":" + licenseKey.Trim())));
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(Localizer.T("MaxMind a răspuns HTTP ", "MaxMind answered HTTP ") + (int)response.StatusCode
                + " (" + edition + ")", null, response.StatusCode);
        }

        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var gzip = new GZipStream(body, CompressionMode.Decompress);
        using var tar = new TarReader(gzip);
        while (await tar.GetNextEntryAsync(cancellationToken: cancellationToken).ConfigureAwait(false) is { } entry)
        {
            if (entry.DataStream is not null && Path.GetFileName(entry.Name) == edition + ".mmdb")
            {
                await ReplaceAsync(edition, entry.DataStream, cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        throw new InvalidDataException(Localizer.T("Arhiva MaxMind nu conține ", "The MaxMind archive holds no ") + edition + ".mmdb");
    }

    /// <summary>
    /// The free DB-IP Lite database standing in for the edition, stored under the edition's name;
    /// the previous month's when this month's is not out yet.
    /// </summary>
    public async Task DownloadDbIpAsync(string edition, CancellationToken cancellationToken)
    {
        var name = edition == AsnEdition ? "dbip-asn-lite" : "dbip-city-lite";
        var month = DateTime.UtcNow;
        HttpResponseMessage? response = null;
        foreach (var when in new[] { month, month.AddMonths(-1) })
        {
            response?.Dispose();
            response = await Http.GetAsync(
                $"https://download.db-ip.com/free/{name}-{when:yyyy-MM}.mmdb.gz", HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.NotFound)
            {
                break;
            }
        }

        using (response)
        {
            if (!response!.IsSuccessStatusCode)
            {
                throw new HttpRequestException(Localizer.T("DB-IP a răspuns HTTP ", "DB-IP answered HTTP ") + (int)response.StatusCode
                    + " (" + name + ")", null, response.StatusCode);
            }

            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var gzip = new GZipStream(body, CompressionMode.Decompress);
            await ReplaceAsync(edition, gzip, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Where the address is; IsLocal for a local address, empty fields where a database lacks it.</summary>
    public GeoResult Locate(string ip)
    {
        if (!TryParse(ip, out var address))
        {
            return new GeoResult();
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IsLocal(address))
        {
            return new GeoResult { IsLocal = true };
        }

        lock (_gate)
        {
            MaxMind.GeoIP2.Responses.CityResponse? city = null;
            MaxMind.GeoIP2.Responses.AsnResponse? asn = null;
            try { _city?.TryCity(address, out city); }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDatabaseException) { city = null; }
            try { _asn?.TryAsn(address, out asn); }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDatabaseException) { asn = null; }
            return new GeoResult
            {
                CountryCode = city?.Country.IsoCode,
                Country = city?.Country.Name,
                City = city?.City.Name,
                Latitude = city?.Location.Latitude,
                Longitude = city?.Location.Longitude,
                Asn = asn?.AutonomousSystemNumber,
                Organization = asn?.AutonomousSystemOrganization,
            };
        }
    }

    /// <summary>An address with or without a port: "1.2.3.4", "1.2.3.4:5555", "[::1]:8096".</summary>
    public static bool TryParse(string? text, out IPAddress address)
    {
        address = IPAddress.None;
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        if (IPAddress.TryParse(text, out var plain))
        {
            address = plain;
            return true;
        }

        if (IPEndPoint.TryParse(text, out var endPoint))
        {
            address = endPoint.Address;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Loopback, private, carrier-grade NAT, link-local, IPv6 unique-local and link-local, unspecified;
    /// an IPv4-mapped IPv6 address is judged as IPv4.
    /// </summary>
    public static bool IsLocal(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
        {
            return true;
        }

        var b = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return b[0] == 10
                || (b[0] == 172 && (b[1] & 0xF0) == 16)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 100 && (b[1] & 0xC0) == 64)
                || (b[0] == 169 && b[1] == 254);
        }

        // fc00::/7 unique-local, fe80::/10 link-local.
        return (b[0] & 0xFE) == 0xFC || (b[0] == 0xFE && (b[1] & 0xC0) == 0x80);
    }

    private void Open(string edition)
    {
        var path = Path.Combine(folder, edition + ".mmdb");
        DatabaseReader? reader = null;
        try
        {
            if (File.Exists(path))
            {
                reader = new DatabaseReader(path, FileAccessMode.Memory);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDatabaseException or UnauthorizedAccessException)
        {
            reader = null;
        }

        if (edition == CityEdition)
        {
            _city?.Dispose();
            _city = reader;
            CityBuild = reader is null ? null : new DateTimeOffset(DateTime.SpecifyKind(reader.Metadata.BuildDate, DateTimeKind.Utc));
        }
        else
        {
            _asn?.Dispose();
            _asn = reader;
        }
    }

    /// <summary>Writes a temporary file, moves it over the database and reopens it.</summary>
    private async Task ReplaceAsync(string edition, Stream data, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, edition + ".mmdb");
        var temp = path + ".tmp";
        try
        {
            await using (var file = File.Create(temp))
            {
                await data.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }

            // A download that is no database is refused before it replaces a working one.
            new DatabaseReader(temp, FileAccessMode.Memory).Dispose();
        }
        catch (InvalidDatabaseException ex)
        {
            File.Delete(temp);
            throw new InvalidDataException(ex.Message, ex);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }

        lock (_gate)
        {
            File.Move(temp, path, overwrite: true);
            Open(edition);
        }
    }

    private static HttpClient CreateHttp()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            "SecurityNotifications/" + typeof(GeoLocator).Assembly.GetName().Version);
        return client;
    }
}
