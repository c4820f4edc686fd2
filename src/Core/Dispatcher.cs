/*
 * Turns security events into notifications and sends them to the configured channels. HandleAsync
 * runs the rule engine under a lock, passes each resulting alert through DeliverAsync and then
 * stores the alerts in the history. DeliverAsync groups repeats of the same rule and subject,
 * holds non-critical alerts back during quiet hours, and caps non-critical sends per fixed window
 * before SendAllAsync tries each channel. TickAsync runs on a timer: it prunes the engine, sends
 * any pending flood summary and, once a day, sends the digest. Grouping, digest and flood state
 * live in fields shared by both paths, each guarded by its own lock.
 */
using System.Collections.Concurrent;
using System.Net.Mail;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Core;

/// <summary>
/// settings is read again on every call, so a configuration change applies from the next alert;
/// licensed gates HandleAsync and TickAsync but not TestAsync; log receives only failed channel
/// sends.
/// </summary>
public sealed class Dispatcher(RuleEngine engine, Store store, System.Collections.Generic.IReadOnlyList<INotificationChannel> channels,
    Func<PluginConfiguration> settings, Func<bool> licensed, Func<string> server, Action<string> log,
    Func<DateTimeOffset, int>? localHour = null)
{
    public RuleEngine Engine { get; } = engine;
    public Store Store { get; } = store;
    public System.Collections.Generic.IReadOnlyList<INotificationChannel> Channels { get; } = channels;

    /// <summary>
    /// Gives the local clock hour, 0–23, for a moment; by default in the machine's time zone. Quiet
    /// hours and the digest hour are both judged by it.
    /// </summary>
    private readonly Func<DateTimeOffset, int> _localHour = localHour ?? (t => t.ToLocalTime().Hour);

    // Alerta deduplicată: cheie rule+subject → ultima trimitere, cu numărul
    // de repetări suprimate (se afișează la alerta următoare).
    private readonly ConcurrentDictionary<string, (DateTimeOffset At, int Suppressed)> _recent = new(StringComparer.Ordinal);
    /// <summary>
    /// Alerts held for the next daily digest, at most MaxDigest of them; guarded by _digestGate
    /// together with _digestDropped and _lastDigest.
    /// </summary>
    private readonly List<Alert> _digest = [];
    private readonly object _digestGate = new();
    private readonly object _engineGate = new();
    private DateTimeOffset _lastDigest = DateTimeOffset.MinValue;

    public async Task<System.Collections.Generic.List<Alert>> HandleAsync(SecurityEvent e, CancellationToken cancellationToken = default)
    {
        if (!licensed()) {
            return [];
        }

        System.Collections.Generic.List<Alert> alerts;
        // Process and the account save run under one lock, so concurrent events never enter the
        // engine at the same time or save accounts out of order.
        lock (_engineGate) {
            alerts = engine.Process(e);
            if (engine.AccountsDirty) {
                // The flag is cleared before saving, so the next event saves again only if it
                // changes accounts again.
                engine.AccountsDirty = false;
                Store.SaveAccounts(engine.Accounts);
            }
        }

        // Alerts are delivered one after another, so flood slots and grouping are taken in the
        // order the engine returned them.
        foreach (var alert in alerts) {
            await DeliverAsync(alert, cancellationToken).ConfigureAwait(false);
        }

        if (alerts.Count > 0) {
            // Storing happens after every delivery attempt, so each alert's Delivered notes are
            // already written.
            Store.AddAlerts(alerts, settings().HistoryLimit);
        }

        return alerts;
    }

    private async Task DeliverAsync(Alert alert, CancellationToken cancellationToken)
    {
        var config = settings();
        // Alerts sharing both rule and subject group together; the same rule with another subject
        // is tracked apart.
        var key = alert.Rule + "|" + alert.Subject;
        var now = alert.At;
        // A zero or negative RepeatMinutes still gives a one-minute window.
        var repeat = TimeSpan.FromMinutes(Math.Max(1, config.RepeatMinutes));

        if (_recent.TryGetValue(key, out var last) && now - last.At < repeat) {
            // The stored time stays that of the last sent alert, so the window is not extended by
            // repeats. With RepeatMinutes 30: sent at 10:00, repeats at 10:10 and 10:20 are
            // grouped (Suppressed 2), and one at 10:31 is sent again.
            _recent[key] = (last.At, last.Suppressed + 1);
            alert.Delivered.Add(Localizer.T("grupată cu alerta anterioară", "grouped with the previous alert"));
            return;
        }
        // When no entry exists, last is the default tuple with Suppressed 0, giving Count 1; in
        // the example above the 10:31 alert gets Count 3.
        alert.Count = 1 + (last.Suppressed > 0 ? last.Suppressed : 0);
        // Keeps the grouping map bounded; trimming runs before the new key is added.
        if (_recent.Count >= MaxRecent) {
            TrimRecent(now);
        }
        _recent[key] = (now, 0);

        // Orele de liniște amână alertele care nu sunt chiar urgente;
        // critical trece oricum, e scopul lor să nu aștepte ziua.
        if (config.QuietHoursEnabled && alert.Severity < Severity.Critical && InQuietHours(config, now)) {
            AddToDigest(alert);
            alert.Delivered.Add(Localizer.T("ore de liniște: în rezumat", "quiet hours: in the digest"));
            return;
        }

        // With the daily digest on, alerts below High are listed in the digest and are still sent
        // right away below, unlike quiet-hours alerts, which are only held.
        if (config.DailyDigest && alert.Severity < Severity.High) {
            AddToDigest(alert);
        }

        // The previous window's summary is sent before this alert takes a slot, because taking a
        // slot may start a new window and reset _floodStart, which would push the summary back a
        // full window.
        await FlushFloodAsync(now, config, cancellationToken).ConfigureAwait(false);

        // Critical alerts neither need nor use up a flood slot.
        if (alert.Severity < Severity.Critical && !TakeFloodSlot(alert, now)) {
            alert.Delivered.Add(Localizer.T("suprimată: prea multe alerte într-un timp scurt",
                "suppressed: too many alerts in a short time"));
            return;
        }

        var title = Untrusted.Clean($"{AlertText.Icon(alert.Severity)} {alert.Title}", 250);
        var body = Untrusted.CleanText(AlertText.Body(alert, server()), 6000);
        await SendAllAsync(title, body, alert.Severity, config, alert.Delivered, cancellationToken).ConfigureAwait(false);
    }

    private void AddToDigest(Alert alert)
    {
        lock (_digestGate) {
            // Once full, further alerts are only counted, and the digest reports that count.
            if (_digest.Count >= MaxDigest) {
                _digestDropped++;
                return;
            }
            _digest.Add(alert);
        }
    }

    private void TrimRecent(DateTimeOffset now)
    {
        // Mai întâi intrările expirate; dacă nu e de unde, cele mai vechi.
        foreach (var (key, entry) in _recent) {
            // Expiry is judged against the current RepeatMinutes, not the one in force when the
            // entry was made.
            if (now - entry.At > TimeSpan.FromMinutes(Math.Max(1, settings().RepeatMinutes))) {
                _recent.TryRemove(key, out _);
            }
        }
        if (_recent.Count >= MaxRecent) {
            // Removes the oldest entries until 3750 remain: with 5000 entries and none expired,
            // the 1250 oldest go.
            var oldest = _recent.OrderBy(p => p.Value.At).Take(_recent.Count - MaxRecent * 3 / 4).Select(p => p.Key).ToList();
            foreach (var key in oldest) {
                _recent.TryRemove(key, out _);
            }
        }
    }

    private bool TakeFloodSlot(Alert alert, DateTimeOffset now)
    {
        lock (_floodGate) {
            // The window is fixed, not sliding: it starts at the first send after the previous
            // window ended and allows FloodLimit non-critical sends inside it. With 25 alerts in
            // ten minutes, 20 go out and 5 are counted here.
            if (now - _floodStart >= FloodWindow) {
                _floodStart = now;
                _floodSent = 0;
            }
            if (_floodSent < FloodLimit) {
                _floodSent++;
                return true;
            }
            _floodSuppressedTotal++;
            var rule = alert.Rule;
            // Per-rule counts are kept for at most 50 rules; suppressions for further rules show
            // only in the total.
            if (_floodSuppressed.ContainsKey(rule) || _floodSuppressed.Count < 50) {
                _floodSuppressed[rule] = _floodSuppressed.GetValueOrDefault(rule) + 1;
            }
            return false;
        }
    }

    private async Task FlushFloodAsync(DateTimeOffset now, PluginConfiguration settings, CancellationToken cancellationToken)
    {
        int total;
        System.Collections.Generic.List<KeyValuePair<string, int>> byRule;
        lock (_floodGate) {
            // Nothing is sent until the window in which alerts were suppressed has ended, and
            // nothing at all when none were suppressed.
            if (_floodSuppressedTotal == 0 || now - _floodStart < FloodWindow) {
                return;
            }
            total = _floodSuppressedTotal;
            // Counters are copied and cleared under the lock, and the send happens outside it, so
            // a slow channel never blocks TakeFloodSlot.
            byRule = _floodSuppressed.OrderByDescending(p => p.Value).ToList();
            _floodSuppressedTotal = 0;
            _floodSuppressed.Clear();
        }

        var title = "🛡 " + Localizer.T($"Încă {total} alerte suprimate", $"{total} more alerts suppressed");
        var body = Localizer.T(
                $"Prea multe alerte în {FloodWindow.TotalMinutes:0} minute (peste {FloodLimit}): restul au fost păstrate doar în istoricul plugin-ului. Cel mai probabil un atac care schimbă adresele IP. Pe reguli: ",
                $"Too many alerts in {FloodWindow.TotalMinutes:0} minutes (over {FloodLimit}): the rest were kept only in the plugin's history. Most likely an attack rotating IP addresses. By rule: ")
            + string.Join(", ", byRule.Select(p =>
                (RuleCatalog.All().FirstOrDefault(r => r.Id == p.Key)?.Name ?? p.Key) + " (" + p.Key + ") ×" + p.Value))
            + "\n" + Localizer.T("Server: ", "Server: ") + server();
        // Passing null for delivered means results for this summary are recorded nowhere but the
        // log.
        await SendAllAsync(Untrusted.Clean(title, 250), Untrusted.CleanText(body, 6000), Severity.High, settings, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Called every minute: sends a pending flood summary once its window has passed, and once a
    /// day, at DigestHour, the digest of the alerts held back.
    /// </summary>
    public async Task TickAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        if (!licensed()) {
            return;
        }

        var config = settings();
        // The engine's sliding windows are pruned here too, so long-running instances stay small.
        Engine.Prune(now);
        await FlushFloodAsync(now, config, cancellationToken).ConfigureAwait(false);
        // Ticks run every minute, so the digest hour alone would match sixty times; requiring 23
        // hours since the last digest allows one send per day. The first match after start sends
        // at once, because _lastDigest begins at MinValue.
        if (_localHour(now) != Math.Clamp(config.DigestHour, 0, 23) || now - _lastDigest < TimeSpan.FromHours(23)) {
            return;
        }

        System.Collections.Generic.List<Alert> held;
        int dropped;
        lock (_digestGate) {
            // An empty digest leaves _lastDigest unchanged, so a later day's digest hour can still
            // send.
            if (_digest.Count == 0 && _digestDropped == 0) {
                return;
            }
            // The digest is copied and emptied under the lock and then sent outside it, so alerts
            // arriving meanwhile go into the next digest.
            held = [.. _digest];
            dropped = _digestDropped;
            _digest.Clear();
            _digestDropped = 0;
            _lastDigest = now;
        }

        var count = held.Count + dropped;
        var title = "🛡 " + Localizer.T($"Rezumat zilnic: {count} alerte", $"Daily digest: {count} alerts");
        var body = string.Join("\n", held.Select(a => AlertText.Icon(a.Severity) + " " + AlertText.SeverityName(a.Severity) + " · "
            + a.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " · " + a.Title));
        if (dropped > 0) {
            body += "\n" + Localizer.T($"Încă {dropped} alerte nu au încăput în rezumat.", $"{dropped} more alerts did not fit in the digest.");
        }
        body += "\n" + Localizer.T("Server: ", "Server: ") + server();
        // Sent at the highest severity it holds, so each channel's threshold still applies.
        var severity = held.Count > 0 ? held.Max(a => a.Severity) : Severity.Info;
        await SendAllAsync(Untrusted.Clean(title, 250), Untrusted.CleanText(body, 6000), severity, config, null, cancellationToken).ConfigureAwait(false);
    }

    private async Task SendAllAsync(string title, string body, Severity severity, PluginConfiguration settings,
        System.Collections.Generic.List<string>? delivered, CancellationToken cancellationToken)
    {
        foreach (var channel in Channels) {
            // A channel is skipped when it is not enabled with the current secrets or the severity
            // is below its threshold; secrets are loaded again for each channel.
            if (!channel.IsEnabled(settings, Store.LoadSecrets()) || severity < channel.MinSeverity(settings)) {
                continue;
            }

            try {
                await channel.SendAsync(title, body, severity, cancellationToken).ConfigureAwait(false);
                delivered?.Add(channel.Id);
            } catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or SmtpException or FormatException) {
                delivered?.Add(channel.Id + ": " + ex.Message);
                log("Notificari de securitate: canalul " + channel.Id + " nu a trimis alerta: " + ex.Message);
            }
        }
    }

    internal bool InQuietHours(PluginConfiguration settings, DateTimeOffset at)
    {
        var hour = _localHour(at);
        var from = Math.Clamp(settings.QuietFrom, 0, 23);
        var to = Math.Clamp(settings.QuietTo, 0, 24);
        // A start later than the end wraps past midnight: from 22 to 7, hours 22, 23 and 0 through
        // 6 are quiet, and 12 is not.
        if (from > to) {
            return hour >= from || hour < to;
        }
        // Equal bounds give an empty range, so quiet hours never apply; an end of 24 makes the
        // range run through hour 23.
        return hour >= from && hour < to;
    }

    /// <summary>
    /// Returns null on success, otherwise a message for the user. The test ignores licensing,
    /// severity thresholds, quiet hours and flood limits, and is sent as High.
    /// </summary>
    public async Task<string?> TestAsync(string channelId, CancellationToken cancellationToken = default)
    {
        var channel = Channels.FirstOrDefault(c => c.Id == channelId);
        if (channel is null) {
            return Localizer.T("Canal necunoscut.", "Unknown channel.");
        }

        if (!channel.IsEnabled(settings(), Store.LoadSecrets())) {
            return Localizer.T("Canalul nu e pornit sau nu e complet configurat.", "The channel is off or not fully configured.");
        }

        try {
            await channel.SendAsync(
                "🛡 " + Localizer.T("Test: notificări de securitate", "Test: security notifications"),
                Localizer.T("Canalul funcționează. Server: ", "The channel works. Server: ") + server(),
                Severity.High,
                cancellationToken).ConfigureAwait(false);
            return null;
        } catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or SmtpException or FormatException) {
            return ex.Message;
        }
    }

    /// <summary>
    /// Length of each flood window; also shown in the summary text.
    /// </summary>
    internal static readonly TimeSpan FloodWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Non-critical sends allowed per window.
    /// </summary>
    internal const int FloodLimit = 20;

    /// <summary>
    /// Grouping entries allowed before TrimRecent runs.
    /// </summary>
    internal const int MaxRecent = 5000;

    /// <summary>
    /// Capacity of the digest list.
    /// </summary>
    internal const int MaxDigest = 1000;

    private int _floodSent;

    private readonly object _floodGate = new();

    /// <summary>
    /// MinValue makes the first alert always start a new window.
    /// </summary>
    private DateTimeOffset _floodStart = DateTimeOffset.MinValue;

    private readonly System.Collections.Generic.Dictionary<string, int> _floodSuppressed = new(StringComparer.Ordinal);

    private int _floodSuppressedTotal;

    private int _digestDropped;
}
