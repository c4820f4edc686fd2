/*
 * Keeps two lists in memory: Tor exit addresses as a set of normalized address strings, and DROP
 * networks as byte-and-prefix pairs. Load fills them from saved files at startup. RefreshAsync
 * downloads, parses, saves and then swaps in each list on its own, so one can update while the
 * other fails. Match reads the current lists, checking Tor before DROP. Each list is replaced as a
 * whole object rather than changed in place, so a reader sees either the old or the new
 * collection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace SecurityNotifications.Geo;

/// <summary>
/// Listele comunității: ieșirile Tor și rețelele Spamhaus DROP, salvate în folder și reîmprospătate
/// de host. O descărcare eșuată păstrează lista pe care o aveam.
/// </summary>
public sealed partial class ThreatLists(string folder)
{
    private const string TorUrl = "https://check.torproject.org/torbulkexitlist";
    private const string DropUrl = "https://www.spamhaus.org/drop/drop_v4.json";
    private const string TorFile = "tor-exits.txt";
    private const string DropFile = "spamhaus-drop.txt";

    /// <summary>
    /// Keys are IPAddress.ToString() output, so ParseTor and Match must both normalize this way for
    /// a lookup to hit.
    /// </summary>
    private volatile HashSet<string> _tor = new(StringComparer.Ordinal);
    /// <summary>
    /// Each entry holds the network's address bytes (4 for IPv4) and its prefix length in bits.
    /// </summary>
    private volatile List<(byte[] Network, int Prefix)> _drop = [];

    public int TorCount => _tor.Count;

    /// <summary>
    /// Set from the saved file's last write time on Load, or to the current time after a successful
    /// refresh.
    /// </summary>
    public DateTimeOffset? TorUpdated { get; private set; }

    public int DropCount => _drop.Count;

    public DateTimeOffset? DropUpdated { get; private set; }

    /// <summary>Reads the saved lists and their update times.</summary>
    public void Load()
    {
        // Read gives null for a missing or unreadable file, which leaves the list empty and its
        // update time null.
        if (Read(TorFile) is { } tor)
        {
            _tor = ParseTor(tor.Lines);
            TorUpdated = tor.Written;
        }

        if (Read(DropFile) is { } drop)
        {
            _drop = ParseDrop(drop.Lines);
            DropUpdated = drop.Written;
        }
    }

    /// <summary>Downloads both lists, saves them and swaps them in; a failed download keeps the old list.</summary>
    public async Task RefreshAsync(HttpClient http, CancellationToken cancellationToken)
    {
        // The first failure is held rather than thrown at once, so the DROP list is still tried
        // when the Tor download fails.
        Exception? failure = null;
        try
        {
            var lines = await DownloadAsync(http, TorUrl, cancellationToken).ConfigureAwait(false);
            var tor = ParseTor(lines);
            // Saving comes before the swap. If Save throws an IOException, the catch runs before
            // the assignment, so the in-memory list and its time stay as they were.
            Save(TorFile, tor);
            _tor = tor;
            TorUpdated = DateTimeOffset.UtcNow;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            failure = ex;
        }

        try
        {
            var lines = await DownloadAsync(http, DropUrl, cancellationToken).ConfigureAwait(false);
            var drop = ParseDrop(lines);
            // Saved as "address/prefix" lines, the form the Cidr pattern finds again when Load
            // re-parses the file.
            Save(DropFile, drop.Select(n => new IPAddress(n.Network) + "/" + n.Prefix));
            _drop = drop;
            DropUpdated = DateTimeOffset.UtcNow;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Keeps the Tor failure when both lists fail, so only the first error is rethrown.
            failure ??= ex;
        }

        if (failure is not null)
        {
            throw failure;
        }
    }

    /// <summary>"Tor" for a Tor exit, "Spamhaus DROP" inside a DROP network, else null.</summary>
    public string? Match(string ip)
    {
        if (!GeoLocator.TryParse(ip, out var address))
        {
            return null;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (_tor.Contains(address.ToString()))
        {
            return "Tor";
        }

        var bytes = address.GetAddressBytes();
        foreach (var (network, prefix) in _drop)
        {
            // Skips networks of the other address family before any bits are compared.
            if (network.Length == bytes.Length && InNetwork(bytes, network, prefix))
            {
                return "Spamhaus DROP";
            }
        }

        return null;
    }

    /// <summary>"a.b.c.d/n", "v6/n", or a bare address (then the full length).</summary>
    public static bool TryParseCidr(string text, out byte[] network, out int prefix)
    {
        network = [];
        prefix = 0;
        var parts = (text ?? string.Empty).Trim().Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var address)
            || (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6))
        {
            return false;
        }

        // IPAddress.TryParse also takes "1" or "1.2"; only the full dotted form counts for IPv4.
        if (address.AddressFamily == AddressFamily.InterNetwork && parts[0].Count(c => c == '.') != 3)
        {
            return false;
        }

        network = address.GetAddressBytes();
        var max = network.Length * 8;
        // A bare address covers itself alone: 32 bits for IPv4, 128 for IPv6.
        if (parts.Length == 1)
        {
            prefix = max;
            return true;
        }

        // NumberStyles.None refuses a sign or spaces, so "-1" and " 8" fail. On any failure the
        // outputs are reset to empty and zero.
        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out prefix)
            || prefix > max)
        {
            network = [];
            prefix = 0;
            return false;
        }

        return true;
    }

    /// <summary>Whether the first <paramref name="prefix"/> bits agree.</summary>
    public static bool InNetwork(byte[] address, byte[] network, int prefix)
    {
        if (address.Length != network.Length || prefix < 0 || prefix > address.Length * 8)
        {
            return false;
        }

        var whole = prefix / 8;
        for (var i = 0; i < whole; i++)
        {
            if (address[i] != network[i])
            {
                return false;
            }
        }

        var rest = prefix % 8;
        if (rest == 0)
        {
            return true;
        }

        var mask = (byte)(0xFF << (8 - rest));
        return (address[whole] & mask) == (network[whole] & mask);
    }

    /// <summary>
    /// Finds a dotted IPv4 "a.b.c.d/n" anywhere in a line, so it fits both downloaded lines and
    /// saved lines. TryParseCidr then checks each match strictly.
    /// </summary>
    [GeneratedRegex(@"\d{1,3}(\.\d{1,3}){3}/\d{1,2}", RegexOptions.CultureInvariant)]
    private static partial Regex Cidr();

    /// <summary>
    /// Trimming also drops the '\r' that DownloadAsync leaves when it splits on '\n'. Blank lines
    /// and '#' comment lines are skipped.
    /// </summary>
    private static HashSet<string> ParseTor(IEnumerable<string> lines) => lines
        .Select(l => l.Trim())
        .Where(l => l.Length > 0 && !l.StartsWith('#') && IPAddress.TryParse(l, out _))
        .Select(l => IPAddress.Parse(l).ToString())
        .ToHashSet(StringComparer.Ordinal);

    private static List<(byte[] Network, int Prefix)> ParseDrop(IEnumerable<string> lines)
    {
        var list = new List<(byte[] Network, int Prefix)>();
        foreach (var line in lines)
        {
            var match = Cidr().Match(line);
            if (match.Success && TryParseCidr(match.Value, out var network, out var prefix))
            {
                list.Add((network, prefix));
            }
        }

        return list;
    }

    private static async Task<string[]> DownloadAsync(HttpClient http, string url, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Splits on '\n' only. Each parser copes with leftover '\r' characters.
        return text.Split('\n');
    }

    private (string[] Lines, DateTimeOffset Written)? Read(string name)
    {
        var path = Path.Combine(folder, name);
        try
        {
            return File.Exists(path) ? (File.ReadAllLines(path), new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void Save(string name, IEnumerable<string> lines)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        // Writing to a temporary file and then moving it means Load finds either the old list or
        // the whole new one.
        File.WriteAllLines(path + ".tmp", lines);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
