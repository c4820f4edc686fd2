/*
 * Plain data holder for the approximate place and network of an IP address; every field is
 * nullable, so any part may be unknown.
 */
namespace SecurityNotifications.Core;

// Loc aproximativ al unei adrese IP.
public sealed class GeoInfo
{
    public string? Country {
        get; set;
    }

    public string? CountryName {
        get; set;
    }

    public string? City {
        get; set;
    }

    public double? Latitude {
        get; set;
    }

    public double? Longitude {
        get; set;
    }

    public long? Asn {
        get; set;
    }

    public string? Organization {
        get; set;
    }
}
