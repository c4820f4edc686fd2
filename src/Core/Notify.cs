/*
 * Defines the two data shapes the notification path uses: SecurityEvent, the input that rules
 * read, and Alert, the output that Dispatcher groups, holds, sends and stores.
 */
namespace SecurityNotifications.Core;

// Un eveniment așa cum îl văd pluginul și regulile.
public sealed class SecurityEvent
{
    public EventKind Kind {
        get; set;
    }

    /// <summary>
    /// Defaults to the moment the object is built, in UTC.
    /// </summary>
    public DateTimeOffset At {
        get; set;
    } = DateTimeOffset.UtcNow;

    public string? UserId {
        get; set;
    }

    public string? UserName {
        get; set;
    }

    public bool IsAdmin {
        get; set;
    }

    // Contul era administrator înainte de modificare (true→false = retragere).
    public bool WasAdmin {
        get; set;
    }

    public string? Ip {
        get; set;
    }

    public bool IsLocal {
        get; set;
    }

    public GeoInfo? Geo {
        get; set;
    }

    public string? DeviceId {
        get; set;
    }

    public string? DeviceName {
        get; set;
    }

    public string? Client {
        get; set;
    }

    public string? Path {
        get; set;
    }

    public int? StatusCode {
        get; set;
    }

    // Detaliu liber pentru corp.
    public string? Detail {
        get; set;
    }

    // Drepturi de acces primite prin politică.
    public List<string> GrantedRights { get; set; } = [];

    public bool UserDisabled {
        get; set;
    }
}

public sealed class Alert
{
    /// <summary>
    /// A new 32-hex-digit Guid without dashes for each alert.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Dispatcher joins Rule and Subject with "|" as its grouping key, so alerts sharing both are
    /// merged within the repeat window.
    /// </summary>
    public string Rule { get; set; } = string.Empty;

    public string Subject { get; set; } = string.Empty;

    public Severity Severity {
        get; set;
    }

    public string Title { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public string? UserName {
        get; set;
    }

    public string? Ip {
        get; set;
    }

    public string? Location {
        get; set;
    }

    public string? Device {
        get; set;
    }

    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Stays 1 for a lone alert; Dispatcher raises it to 1 plus the repeats grouped since the last
    /// send.
    /// </summary>
    public int Count { get; set; } = 1;

    /// <summary>
    /// Dispatcher appends a channel Id per successful send, "Id: message" per failure, or a note
    /// saying why the alert was held back.
    /// </summary>
    public List<string> Delivered { get; set; } = [];
}
