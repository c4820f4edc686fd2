using System;
using System.Collections.Generic;
using System.Linq;

namespace SecurityNotifications.Core;

/// <summary>Istoricul unui cont: tot ce știe pluginul până acum, ca să poată spune "asta nu e normal pentru el".</summary>
public sealed class AccountHistory
{
    /// <summary>țară → ultima oară văzută de la ea.</summary>
    public Dictionary<string, DateTimeOffset> Countries { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string UserId { get; set; } = string.Empty;

    public string? UserName { get; set; }

    public DateTimeOffset? LastAt { get; set; }

    public double? LastLatitude { get; set; }

    public double? LastLongitude { get; set; }

    public string? LastCountry { get; set; }

    public string? LastIp { get; set; }

    public int Logins { get; set; }

    /// <summary>IP-uri văzute în ultimele 24h.</summary>
    public Dictionary<string, DateTimeOffset> RecentIps { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>nume dispozitiv/client → ultima oară văzut de la el.</summary>
    public Dictionary<string, DateTimeOffset> Devices { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>rețea cunoscută → ultima oară văzută de la ea.</summary>
    public Dictionary<string, DateTimeOffset> Networks { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>după un an fără nimic, amintirile despre un cont nu mai înseamnă nimic și se șterg; IP-urile recente după 24h.</summary>
    public void Prune(DateTimeOffset now)
    {
        // Countries, networks and devices are forgotten after 365 days without a sighting; the
        // clock is the caller's now, so a now earlier than the stored times never prunes anything.
        foreach (var memory in new[] { Countries, Networks, Devices })
        {
            // Keys are copied to a list first because removing from a dictionary while enumerating
            // it would throw.
            foreach (string key in memory.Where(p => now - p.Value > TimeSpan.FromDays(365)).Select(p => p.Key).ToList())
            {
                memory.Remove(key);
            }
        }

        // Recent IPs live only 24 hours, so the "recent addresses" set never holds more than one
        // day of logins.
        foreach (string ip in RecentIps.Where(p => now - p.Value > TimeSpan.FromHours(24)).Select(p => p.Key).ToList())
        {
            RecentIps.Remove(ip);
        }
    }

    /// <summary>
    /// Great-circle (haversine) distance on a sphere of radius 6371 km; for example Bucharest to
    /// London comes out near 2100 km.
    /// </summary>
    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        static double Rad(double d) => (d * Math.PI) / 180.0;
        double dLat = Rad(lat2 - lat1), dLon = Rad(lon2 - lon1);
        double a = (Math.Sin(dLat / 2) * Math.Sin(dLat / 2))
                 + (Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2));
        // Min(1, …) clamps rounding that can push sqrt(a) just above 1, where Asin would return
        // NaN for near-antipodal points.
        return 6371.0 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }
}
