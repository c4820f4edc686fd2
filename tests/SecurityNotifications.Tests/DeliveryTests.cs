/*
 * Drives a Dispatcher through the Wiring helper, with events timed in minutes after Wiring.T0, and
 * checks four delivery rules. Repeats inside the repeat window are grouped and counted into the
 * next send. Quiet hours hold minor alerts for the digest. A flood is capped and later summarised.
 * A channel's minimum severity limits delivery, while history still keeps the alert. Handle
 * returns each alert with its Delivered list, and Sent collects what the channel actually emitted.
 */
using SecurityNotifications.Core;

namespace SecurityNotifications.Tests;

public class DeliveryTests
{
    /// <summary>
    /// Stamps each event a set number of minutes after Wiring.T0, so every test controls elapsed
    /// time without a clock.
    /// </summary>
    private static SecurityEvent Event(EventKind kind, string detail, double minutes) =>
        new() { Kind = kind, Detail = detail, At = Wiring.T0.AddMinutes(minutes) };

    [Fact]
    public async Task RepeatsAreGroupedAndCountedOnTheNextSend()
    {
        var w = new Wiring();
        w.Settings.RepeatMinutes = 30;
        await w.Handle(Event(EventKind.ApiKeyCreated, "app", 0));
        // Minute 10 is inside the 30-minute window, so nothing is sent, and Delivered holds only
        // the grouping note.
        var grouped = Assert.Single(await w.Handle(Event(EventKind.ApiKeyCreated, "app", 10)));
        Assert.Equal(["grouped with the previous alert"], grouped.Delivered);
        // At minute 31 the window has passed, so this alert is sent with Count 2, the grouped
        // repeat plus itself.
        var next = Assert.Single(await w.Handle(Event(EventKind.ApiKeyCreated, "app", 31)));
        Assert.Equal(2, next.Count);
        // The grouped event produced no send, which leaves the first event and this one.
        Assert.Equal(2, w.Sent.Count);
        Assert.Contains("(repeated 2 times since the last notification)", w.Sent[1].Body, StringComparison.Ordinal);
    }

    [Fact]
    public async Task QuietHoursHoldMinorAlertsForTheDigestSentAtDigestHour()
    {
        // Hour 23 lies in the 22-to-7 quiet span, which wraps past midnight.
        var w = new Wiring { Hour = 23 };
        w.Settings.QuietHoursEnabled = true;
        w.Settings.QuietFrom = 22;
        w.Settings.QuietTo = 7;
        w.Settings.DigestHour = 8;
        var held = Assert.Single(await w.Handle(Event(EventKind.ApiKeyCreated, "app", 0)));
        Assert.Equal(["quiet hours: in the digest"], held.Delivered);
        // The backdoor indicator is sent despite quiet hours, and it is the one entry in Sent.
        await w.Handle(Event(EventKind.BackdoorIndicator, "helper.dll", 1));
        Assert.Single(w.Sent);

        // Hour 7 is not the digest hour, so the tick sends nothing.
        w.Hour = 7;
        await w.Dispatcher.TickAsync(Wiring.T0.AddHours(8));
        Assert.Single(w.Sent);
        w.Hour = 8;
        await w.Dispatcher.TickAsync(Wiring.T0.AddHours(9));
        var digest = w.Sent[1];
        Assert.Contains("Daily digest: 1 alerts", digest.Title, StringComparison.Ordinal);
        Assert.Contains("New API key", digest.Body, StringComparison.Ordinal);
        Assert.Equal(Severity.High, digest.Severity);

        // Emptied and recorded: the next tick in the same hour sends nothing.
        await w.Dispatcher.TickAsync(Wiring.T0.AddHours(9).AddMinutes(1));
        Assert.Equal(2, w.Sent.Count);
    }

    [Fact]
    public async Task FloodIsCappedAndSummarisedAfterTheWindow()
    {
        var w = new Wiring();
        // Runs FloodLimit + 1 times at the same minute, so exactly one alert exceeds the cap, and
        // the distinct details keep them from being grouped as repeats.
        for (var i = 0; i <= Dispatcher.FloodLimit; i++)
        {
            await w.Handle(Event(EventKind.ApiKeyCreated, "app" + i, 0));
        }

        Assert.Equal(Dispatcher.FloodLimit, w.Sent.Count);
        // A critical alert still passes the cap.
        var critical = Assert.Single(await w.Handle(Event(EventKind.BackdoorIndicator, "x", 1)));
        Assert.Equal(["activity"], critical.Delivered);

        // The flood window is still open at minute 5, so no summary is sent, but it has closed by
        // minute 11.
        await w.Dispatcher.TickAsync(Wiring.T0.AddMinutes(5));
        Assert.Equal(Dispatcher.FloodLimit + 1, w.Sent.Count);
        await w.Dispatcher.TickAsync(Wiring.T0.AddMinutes(11));
        var summary = w.Sent[^1];
        Assert.Contains("1 more alerts suppressed", summary.Title, StringComparison.Ordinal);
        Assert.Contains("API keys (R10) ×1", summary.Body, StringComparison.Ordinal);
        Assert.Equal(Severity.High, summary.Severity);
    }

    [Fact]
    public async Task ChannelMinimumSeverityApplies()
    {
        var w = new Wiring();
        // The plugin update falls below this floor and is not delivered, while the plugin install
        // reaches it.
        w.Settings.ActivityLogMinSeverity = Severity.High;
        var medium = Assert.Single(await w.Handle(Event(EventKind.PluginUpdated, "p 2.0", 0)));
        Assert.Empty(medium.Delivered);
        Assert.Empty(w.Sent);
        await w.Handle(Event(EventKind.PluginInstalled, "p", 0));
        Assert.Single(w.Sent);
        // History keeps both alerts, delivered or not.
        Assert.Equal(2, w.Store.Snapshot().Count);
    }
}
