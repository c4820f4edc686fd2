/*
 * Joins the rule engine, store and dispatcher over a fresh temp folder. Tests can then run events
 * through Process, which uses the engine alone, or Handle, the full dispatch path that also stores
 * alerts and records deliveries in Sent.
 */
using SecurityNotifications.Core;
using SecurityNotifications.Vault;

namespace SecurityNotifications.Tests;

/// <summary>The rule engine, store and dispatcher joined as SecurityHost.StartAsync joins them, licensed.</summary>
internal sealed class Wiring
{
    public Wiring(Func<string, string?>? threatList = null, string? folder = null)
    {
        Folder = folder ?? Temp.Folder();
        Store = new Store(Folder, new SecretStore(Folder, "server-id", "securitynotifications"));
        // Settings and the local hour are read through lambdas, so tests can change them after
        // construction; accounts start from whatever the folder holds.
        Engine = new RuleEngine(() => Settings, threatList, localHour: _ => Hour) { Accounts = Store.LoadAccounts() };
        Dispatcher = new Dispatcher(Engine, Store, [new ActivityLogChannel((t, b, s) => Sent.Add((t, b, s)))],
            () => Settings, () => true, () => "test-server", _ => { }, _ => Hour);
    }

    public string Folder { get; }

    public PluginConfiguration Settings { get; } = new();

    public int Hour { get; set; } = 12;

    public Store Store { get; }

    public RuleEngine Engine { get; }

    public Dispatcher Dispatcher { get; }

    /// <summary>What reached the activity-log channel.</summary>
    public List<(string Title, string Body, Severity Severity)> Sent { get; } = [];

    /// <summary>
    /// A fixed start time keeps event timestamps and time windows reproducible.
    /// </summary>
    public static DateTimeOffset T0 { get; } = new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);

    public Task<List<Alert>> Handle(SecurityEvent e) => Dispatcher.HandleAsync(e);

    public List<Alert> Process(SecurityEvent e) => Engine.Process(e);
}
