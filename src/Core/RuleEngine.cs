/*
 * Classifies each incoming security event and returns the alerts it raises. Process reads one
 * snapshot of settings, sanitizes the event, then under a single lock switches on its kind. Some
 * kinds become an alert directly; others go to handlers that consult sliding windows of recent
 * failures, deletions and HTTP errors, or the persisted per-account history. Every alert goes
 * through Add, which drops it when its rule is switched off and fills in location and device text
 * from the event. Windows are measured against the event's own timestamp and kept small by Bound,
 * MaxPerKey and Prune, and sign-in handling sets AccountsDirty after updating history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Core;

/// <summary>
/// Turns a history of security events into alerts.
///
/// Everything in here is a pure function of its input plus a small in-memory state, so the
/// rules can be tested without a running Jellyfin. The state is a sliding window of recent
/// events per user and per IP; it is not persisted and is lost on restart.
/// </summary>
public sealed partial class RuleEngine
{
    /// <summary>
    /// Invoked once per Process call, so all rules for one event see the same configuration even if
    /// settings change meanwhile.
    /// </summary>
    private readonly Func<PluginConfiguration> _settings;
    /// <summary>
    /// Maps an IP to the name of a threat list containing it, or null; the default never matches,
    /// so R7 cannot fire unless a lookup is supplied.
    /// </summary>
    private readonly Func<string, string?> _threatList;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<DateTimeOffset, int> _localHour;

    /// <summary>
    /// Only the settings source is required; the other three fall back to a list that never
    /// matches, the current UTC time and the host's local hour.
    /// </summary>
    public RuleEngine(
        Func<PluginConfiguration> settings,
        Func<string, string?>? threatList = null,
        Func<DateTimeOffset>? clock = null,
        Func<DateTimeOffset, int>? localHour = null)
    {
        _settings = settings;
        _threatList = threatList ?? (_ => null);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The default converts to the host's time zone; passing a function makes the admin-hours
        // rule independent of where it runs.
        _localHour = localHour ?? (t => t.ToLocalTime().Hour);
    }

    /// <summary>Per-account history, keyed by user id. This is the only thing persisted.</summary>
    public Dictionary<string, AccountHistory> Accounts { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Accounts changed since the last save; the service writes the file only then.</summary>
    public bool AccountsDirty { get; set; }

    /// <summary>
    /// Every read and write of the sliding windows and of Accounts made by Process, Prune and
    /// TrackedKeys happens under this one lock.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Bounds the in-memory sliding windows. Each tracked key keeps a timestamp per recent
    /// event, so without a cap a flood from many distinct sources would grow the maps without
    /// limit. Keys are pruned against their own window every time they are touched.
    /// </summary>
    internal const int MaxTrackedKeys = 5000;

    /// <summary>
    /// Per key per window. A single busy source can produce hundreds of entries inside one
    /// window, which no threshold above a few dozen distinguishes from an attack; the cap
    /// keeps one host from growing its list without limit.
    /// </summary>
    internal const int MaxPerKey = 500;
    /// <summary>
    /// Per IP, each failure's time and attempted user name, which may be null or empty; both the
    /// brute-force and spraying rules read this same list, kept to one hour.
    /// </summary>
    private readonly Dictionary<string, List<(DateTimeOffset At, string User)>> _failuresByIp = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per user name, failure times from the last hour, counted by R3 when that user later signs
    /// in.
    /// </summary>
    private readonly Dictionary<string, List<DateTimeOffset>> _failuresByUser = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One list shared by all users and items, trimmed only to the mass-deletion window and not
    /// subject to MaxPerKey or Bound.
    /// </summary>
    private readonly List<(DateTimeOffset At, string Name)> _deletions = new();
    /// <summary>
    /// Per IP, the times of 401, 403 and 404 responses inside the probe window.
    /// </summary>
    private readonly Dictionary<string, List<DateTimeOffset>> _httpErrors = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Credential stuffing would otherwise add one window entry per username attempted,
    /// so the per-user map could grow and stay. A user is only consulted inside the
    /// following hour, so anything silent since then is inert and goes first.
    /// </summary>
    private static void Bound<T>(Dictionary<string, List<T>> map, DateTimeOffset now,
        Func<List<T>, DateTimeOffset, bool> idleSince)
    {
        // Bound is called only just before a new key is inserted, and does nothing until the map
        // has reached the cap.
        if (map.Count < MaxTrackedKeys) { return; }

        // Keys are collected into a list first because removing from a Dictionary while
        // enumerating it throws.
        foreach (var key in map.Where(p => idleSince(p.Value, now - TimeSpan.FromHours(1))).Select(p => p.Key).ToList())
        {
            map.Remove(key);
        }

        if (map.Count < MaxTrackedKeys) { return; }

        // Still full: drop keys quiet for a minute first and, failing that, any keys,
        // down to three quarters of the cap.
        var cutoff = now - TimeSpan.FromMinutes(1);
        // The target is three quarters of the cap: with 5000 keys, up to 1250 keys idle for a
        // minute are taken. If fewer are idle, only those go and the map may stay above 3750.
        var quiet = map.Where(p => idleSince(p.Value, cutoff)).Select(p => p.Key).Take(map.Count - (MaxTrackedKeys * 3 / 4)).ToList();
        if (quiet.Count == 0)
        {
            // When no key has been quiet for a minute, the first keys in dictionary enumeration
            // order are dropped, active ones included, until the count is 3750.
            quiet = map.Keys.Take(map.Count - (MaxTrackedKeys * 3 / 4)).ToList();
        }
        foreach (var key in quiet)
        {
            map.Remove(key);
        }
    }

    /// <summary>
    /// Returns the live list for the key after pruning it, so the caller appends the new timestamp
    /// directly; creating a new key is what triggers Bound.
    /// </summary>
    private static List<DateTimeOffset> Window(Dictionary<string, List<DateTimeOffset>> map,
        string key, DateTimeOffset now, TimeSpan window)
    {
        if (!map.TryGetValue(key, out var list))
        {
            // A key counts as idle when its list is empty or its newest timestamp is older than
            // the cutoff Bound passes in.
            Bound(map, now, (l, t) => l.Count == 0 || l.Max() < t);
            map[key] = list = new();
        }
        // Age is measured from the event's time; an entry exactly one window old is kept.
        list.RemoveAll(t => now - t > window);
        // Trims the oldest entries so the caller's Add leaves at most MaxPerKey: at 500 entries
        // one is removed, 499 remain and the new one makes 500. This relies on entries being
        // appended in arrival order.
        if (list.Count >= MaxPerKey) { list.RemoveRange(0, list.Count - MaxPerKey + 1); }
        return list;
    }

    /// <summary>Processes one event and returns the alerts it raises (possibly none).</summary>
    public List<Alert> Process(SecurityEvent e)
    {
        // Settings are read once here and passed down to every handler and to Add.
        var settings = _settings();
        var alerts = new List<Alert>();
        // A disabled engine records nothing, so failures during that time do not count towards
        // later alerts.
        if (!settings.Enabled) { return alerts; }

        // Event fields are printed verbatim into the alerts below, so clean them first.
        Untrusted.Sanitize(e);

        // Sanitizing happens before the lock; everything that touches shared state happens inside
        // it.
        lock (_gate)
        {
            // Kinds without a case fall through and yield an empty list.
            switch (e.Kind)
            {
                case EventKind.LoginFailed:
                    OnLoginFailed(e, settings, alerts);
                    break;

                case EventKind.LoginSucceeded:
                    OnLoginSucceeded(e, settings, alerts);
                    break;

                case EventKind.UserLockedOut:
                    // The subject combines a rule-specific prefix with the user id, so each
                    // account gets its own subject.
                    Add(alerts, settings, "R4", Severity.Medium, "locked:" + e.UserId, e,
                        Localizer.T("Cont blocat: " + e.UserName, "Account locked: " + e.UserName),
                        Localizer.T("Contul a fost blocat după prea multe parole greșite. Dacă nu era chiar utilizatorul, cineva îi ghicește parola.",
                            "The account was locked after too many wrong passwords. If it was not the user, someone is guessing the password."));
                    break;

                case EventKind.UserCreated:
                    // Admin creation takes precedence: an admin account that also has granted
                    // rights raises only the Critical alert.
                    if (e.IsAdmin)
                    {
                        Add(alerts, settings, "R8", Severity.Critical, "admin:" + e.UserId, e,
                            Localizer.T("Administrator nou: " + e.UserName, "New administrator: " + e.UserName),
                            Localizer.T("A fost creat un cont cu drepturi de administrator. Verifică dacă tu l-ai creat.",
                                "An account with administrator rights was created. Check that you created it."));
                    }
                    else if (e.GrantedRights.Count > 0)
                    {
                        Add(alerts, settings, "R8", Severity.High, "rights:" + e.UserId, e,
                            Localizer.T("Cont nou cu drepturi sensibile: " + e.UserName,"New account with sensitive rights: " + e.UserName),
                            Localizer.T("Drepturi: ", "Rights: ") + string.Join(", ", e.GrantedRights));
                    }
                    break;

                case EventKind.PolicyChanged:
                    // Only a change into admin is Critical; an account that was already admin and
                    // gains rights falls to the rights branch.
                    if (e.IsAdmin && !e.WasAdmin)
                    {
                        Add(alerts, settings, "R8", Severity.Critical, "admin:" + e.UserId, e,
                            Localizer.T(e.UserName + " a devenit administrator", e.UserName + " became an administrator"),
                            Localizer.T("Contul a primit drepturi de administrator. Verifică dacă schimbarea e a ta.",
                                "The account was granted administrator rights. Check that the change is yours."));
                    }
                    else if (e.GrantedRights.Count > 0)
                    {
                        Add(alerts, settings, "R8", Severity.High, "rights:" + e.UserId, e,
                            Localizer.T("Drepturi sensibile acordate: " + e.UserName, "Sensitive rights granted: " + e.UserName),
                            Localizer.T("Drepturi noi: ", "New rights: ") + string.Join(", ", e.GrantedRights));
                    }
                    break;

                case EventKind.PasswordChanged:
                    // The same rule is High for administrators and Info for everyone else.
                    Add(alerts, settings, "R9", e.IsAdmin ? Severity.High : Severity.Info, "password:" + e.UserId, e,
                        Localizer.T("Parolă schimbată: " + e.UserName,"Password changed: " + e.UserName) + (e.IsAdmin ? Localizer.T(" (administrator)", " (administrator)") : string.Empty),
                        Localizer.T("Dacă schimbarea nu e făcută de titularul contului, contul poate fi compromis.",
                            "If the account owner did not make this change, the account may be compromised."));
                    break;

                case EventKind.UserDeleted:
                    Add(alerts, settings, "R9", Severity.Medium, "deleted:" + e.UserId, e,
                        Localizer.T("Cont șters: " + e.UserName, "Account deleted: " + e.UserName),
                        Localizer.T("Un cont a fost șters de pe server.", "An account was deleted from the server."));
                    break;

                case EventKind.ApiKeyCreated:
                case EventKind.ApiKeyDeleted:
                    // The subject is keyed on Detail, which is also printed as the app name.
                    Add(alerts, settings, "R10", Severity.High, "apikey:" + e.Detail, e,
                        e.Kind == EventKind.ApiKeyCreated ? Localizer.T("Cheie API nouă", "New API key") : Localizer.T("Cheie API ștearsă", "API key deleted"),
                        Localizer.T("Aplicația: ", "App: ") + e.Detail + Localizer.T(". O cheie API dă acces complet la server fără parolă.", ". An API key gives full access to the server without a password."));
                    break;

                case EventKind.PluginInstalled:
                case EventKind.PluginUpdated:
                case EventKind.PluginUninstalled:
                case EventKind.PluginRepositoryAdded:
                    OnPlugin(e, settings, alerts);
                    break;

                case EventKind.ConfigChanged:
                    Add(alerts, settings, "R12", Severity.High, "config:" + e.Detail, e,
                        Localizer.T("Setare de securitate schimbată", "Security setting changed"), e.Detail ?? string.Empty);
                    break;

                case EventKind.ItemRemoved:
                    OnItemRemoved(e, settings, alerts);
                    break;

                case EventKind.HttpRequest:
                    OnHttp(e, settings, alerts);
                    break;

                case EventKind.SessionStarted:
                    if (e.UserDisabled)
                    {
                        Add(alerts, settings, "R17", Severity.High, "disabled:" + e.UserId, e,
                            Localizer.T("Sesiune a unui cont dezactivat: " + e.UserName, "Session of a disabled account: " + e.UserName),
                            Localizer.T("Un cont dezactivat are o sesiune activă (token vechi). Deconectează-i sesiunile.",
                                "A disabled account has an active session (old token). Sign out its sessions."));
                    }
                    break;

                case EventKind.BackdoorIndicator:
                    Add(alerts, settings, "R18", Severity.Critical, "backdoor:" + e.Detail, e,
                        Localizer.T("Posibil plugin backdoor pe server", "Possible backdoor plugin on the server"),
                        Localizer.T("Fișier suspect: ", "Suspicious file: ") + e.Detail
                        + Localizer.T(". În 2023, servere Emby expuse au primit astfel de plugin-uri care furau parolele la fiecare conectare. " +
                              "Oprește accesul din internet, șterge fișierul, repornește serverul și schimbă toate parolele.",
                              ". In 2023, exposed Emby servers got plugins like this that stole passwords on every sign-in. " +
                              "Cut internet access, delete the file, restart the server and change all passwords."));
                    break;

                case EventKind.SpoofedHeaders:
                    Add(alerts, settings, "R19", Severity.High, "spoof:" + e.Ip, e,
                        Localizer.T("Antete de proxy falsificate de la " + e.Ip, "Spoofed proxy headers from " + e.Ip),
                        Localizer.T("O cerere directă (nu prin proxy-ul de încredere) a trimis X-Forwarded-For / X-Real-IP", "A direct request (not through the trusted proxy) sent X-Forwarded-For / X-Real-IP") + (string.IsNullOrEmpty(e.Detail) ? string.Empty : " (" + e.Detail + ")") + Localizer.T(". Așa se dau drept rețea locală atacurile cunoscute (CVE-2023-33193).",". Known attacks pretend to be the local network this way (CVE-2023-33193)."));
                    break;

                case EventKind.PasswordResetUsed:
                    // With no user name, the subject falls back to the IP address.
                    Add(alerts, settings, "R20", Severity.High, "reset:" + (e.UserName ?? e.Ip), e,
                        Localizer.T("„Am uitat parola” folosit", "“Forgot password” used"),
                        (e.Detail ?? string.Empty) + Localizer.T(" Dacă nu ai cerut tu, cineva încearcă să preia un cont (CVE-2025-64113 pe Emby vechi).", " If it was not you, someone is trying to take over an account (CVE-2025-64113 on old Emby)."));
                    break;

                case EventKind.ServerOutdated:
                    Add(alerts, settings, "R16", Severity.High, "outdated:" + e.Detail, e,
                        Localizer.T("Server cu vulnerabilități cunoscute", "Server with known vulnerabilities"), e.Detail ?? string.Empty);
                    break;
            }
        }

        return alerts;
    }

    // --- event handlers ---------------------------------------------------------------

    private void OnLoginFailed(SecurityEvent e, PluginConfiguration settings, List<Alert> alerts)
    {
        // The event's time is used rather than the injected clock, so events are judged by when
        // they happened.
        var now = e.At;

        if (!string.IsNullOrEmpty(e.UserName))
        {
            // The per-user window is recorded even when the address is missing, so R3 can still
            // fire for the account.
            Window(_failuresByUser, e.UserName, now, TimeSpan.FromHours(1)).Add(now);
        }
        // Without an address there is no per-IP tracking, so R1 and R2 cannot fire.
        if (string.IsNullOrEmpty(e.Ip)) { return; }

        // Same create-and-bound pattern as Window, written out because this map holds tuples
        // rather than bare timestamps.
        if (!_failuresByIp.TryGetValue(e.Ip, out var ipList))
        {
            Bound(_failuresByIp, now, (l, t) => l.Count == 0 || l.Max(x => x.At) < t);
            _failuresByIp[e.Ip] = ipList = new();
        }
        ipList.RemoveAll(x => now - x.At > TimeSpan.FromHours(1));
        ipList.Add((now, e.UserName));
        // Unlike Window, this trims after adding: 501 entries become 500.
        if (ipList.Count > MaxPerKey) { ipList.RemoveRange(0, ipList.Count - MaxPerKey); }

        // ipList holds only the last hour, so a brute-force or spraying window set above 60
        // minutes still sees at most an hour of failures.
        var bruteWindow = TimeSpan.FromMinutes(Math.Max(1, settings.BruteForceWindowMinutes));
        var recent = ipList.Where(x => now - x.At <= bruteWindow).ToList();
        // The current failure is included. With BruteForceFailures 5 and a 10-minute window, four
        // earlier failures plus this one raise R1; settings below 2 act as 2. Each further failure
        // while the count stays at or above it raises R1 again with the same subject.
        if (recent.Count >= Math.Max(2, settings.BruteForceFailures))
        {
            // Up to five distinct attempted names, compared case-insensitively, are listed in the
            // detail.
            var users = recent.Select(x => x.User).Where(u => !string.IsNullOrEmpty(u))
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToList();
            Add(alerts, settings, "R1", Severity.High, "brute:" + e.Ip, e,
                Localizer.T("Atac de forță brută de la " + e.Ip, "Brute-force attack from " + e.Ip),
                Localizer.T($"{recent.Count} parole greșite în {bruteWindow.TotalMinutes:0} minute",
                    $"{recent.Count} wrong passwords in {bruteWindow.TotalMinutes:0} minutes")
                + (users.Count > 0 ? Localizer.T(", pentru: ", ", for: ") + string.Join(", ", users) : string.Empty)
                + Localizer.T(". Blochează IP-ul în firewall sau la proxy.",". Block the IP in the firewall or at the proxy."));
        }

        // Password spraying: several distinct accounts from one address, a few tries each.
        var sprayWindow = TimeSpan.FromMinutes(Math.Max(1, settings.SprayingWindowMinutes));
        // Spraying counts distinct names, not attempts: three failures each on two names give 2
        // accounts.
        var accounts = ipList.Where(x => now - x.At <= sprayWindow && !string.IsNullOrEmpty(x.User))
            .Select(x => x.User).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (accounts.Count >= Math.Max(2, settings.SprayingAccounts))
        {
            Add(alerts, settings, "R2", Severity.High, "spray:" + e.Ip, e,
                Localizer.T("Conturi încercate pe rând de la " + e.Ip, "Accounts tried one after another from " + e.Ip),
                Localizer.T($"{accounts.Count} conturi diferite: ", $"{accounts.Count} different accounts: ")
                + string.Join(", ", accounts.Take(8)) + Localizer.T(". Tipic pentru liste de parole furate (password spraying).", ". Typical of stolen password lists (password spraying)."));
        }
    }

    /// <summary>
    /// All checks read the account's history before the updates at the end, so this sign-in is
    /// compared only with earlier ones.
    /// </summary>
    private void OnLoginSucceeded(SecurityEvent e, PluginConfiguration settings, List<Alert> alerts)
    {
        var now = e.At;
        // A setting of 0 or less acts as 1.
        var threshold = Math.Max(1, settings.SuccessAfterFailures);

        // Failures in the last hour, for the account and for the address.
        int failures = !string.IsNullOrEmpty(e.UserName)
            && _failuresByUser.TryGetValue(e.UserName, out var byUser)
            ? byUser.Count(t => now - t <= TimeSpan.FromHours(1))
            : 0;
        // Counted over the whole stored hour, not the brute-force window.
        int ipFailures = !string.IsNullOrEmpty(e.Ip) && _failuresByIp.TryGetValue(e.Ip, out var byIp)
            ? byIp.Count(x => now - x.At <= TimeSpan.FromHours(1))
            : 0;

        // The address count only applies to non-local sign-ins. Failure lists are not cleared on
        // success, so another sign-in within the hour raises R3 again. With threshold 3, two user
        // failures and four remote address failures raise an alert reporting 4.
        if (failures >= threshold || (ipFailures >= threshold && !e.IsLocal))
        {
            Add(alerts, settings, "R3", Severity.Critical, "afterfail:" + e.UserId, e,
                Localizer.T($"Conectare reușită după {Math.Max(failures, ipFailures)} parole greșite: {e.UserName}",
                    $"Successful sign-in after {Math.Max(failures, ipFailures)} wrong passwords: {e.UserName}"),
                Localizer.T("Cineva poate să fi ghicit parola. Dacă nu era titularul, schimbă parola și deconectează sesiunile contului.",
                    "Someone may have guessed the password. If it was not the owner, change the password and sign out the account's sessions."));
        }

        // Threat lists are consulted only for remote sign-ins with an address and when enabled in
        // settings.
        if (!string.IsNullOrEmpty(e.Ip) && !e.IsLocal && settings.UseThreatLists)
        {
            var list = _threatList(e.Ip);
            if (list != null)
            {
                Add(alerts, settings, "R7", Severity.High, "threat:" + e.UserId + ":" + e.Ip, e,
                    Localizer.T("Conectare din " + list + ": " + e.UserName, "Sign-in from " + list + ": " + e.UserName),
                    Localizer.T($"Adresa {e.Ip} apare în lista „{list}”.", $"The address {e.Ip} is in the list “{list}”."));
            }
        }

        // The rules above still run without a user id; only the history-based rules below need
        // one.
        if (string.IsNullOrEmpty(e.UserId)) { return; }
        // A new history is stored right away, so even the first sign-in is saved.
        if (!Accounts.TryGetValue(e.UserId, out var history)) { Accounts[e.UserId] = history = new AccountHistory { UserId = e.UserId }; }
        history.UserName = e.UserName ?? history.UserName;
        // Pruned before anything reads the history's counts and maps.
        history.Prune(now);

        // Logins counts only sign-ins recorded by this method, so an account's first sign-in never
        // raises R5 or R6.
        bool seenBefore = history.Logins > 0;
        var country = e.Geo?.Country;
        var network = e.Geo?.Asn?.ToString(System.Globalization.CultureInfo.InvariantCulture);

        if (!e.IsLocal && seenBefore && !string.IsNullOrEmpty(country))
        {
            // The stored time is overwritten on every remote sign-in from that country at the end
            // of this method, so this compares with the last sign-in from there: with
            // NewCountryDays 30, a country last used 45 days ago alerts again.
            if (!history.Countries.TryGetValue(country, out var firstSeen)
                || now - firstSeen > TimeSpan.FromDays(Math.Max(1, settings.NewCountryDays)))
            {
                Add(alerts, settings, "R5", Severity.High, "country:" + e.UserId + ":" + country, e,
                    Localizer.T(e.UserName + ": conectare dintr-o țară nouă (" + (e.Geo!.CountryName ?? country) + ")",e.UserName + ": sign-in from a new country (" + (e.Geo!.CountryName ?? country) + ")"),
                    Localizer.T("Contul nu s-a mai conectat de acolo. Țări obișnuite: ", "The account has not signed in from there before. Usual countries: ")
                    + string.Join(", ", history.Countries.Keys.Take(6)));
            }

            // Needs both the previous remote position and coordinates for this sign-in; otherwise
            // travel is not checked.
            if (history.LastAt is { } lastAt && history.LastLatitude is { } lastLat && history.LastLongitude is { } lastLon
                && e.Geo?.Latitude is { } lat && e.Geo.Longitude is { } lon)
            {
                var km = AccountHistory.DistanceKm(lastLat, lastLon, lat, lon);
                // With the one-minute floor, 600 km between sign-ins 10 seconds apart gives 600 /
                // (1/60) = 36000 km/h instead of dividing by nearly zero.
                var hours = Math.Max((now - lastAt).TotalHours, 1.0 / 60); // at least a minute
                // Both conditions must hold: more than 500 km, and a speed above the setting with
                // a floor of 100. 1000 km in 2 hours is 500 km/h, which alerts at a setting of 400
                // but not at 800.
                if (km > 500 && km / hours > Math.Max(100, settings.ImpossibleTravelKmh))
                {
                    Add(alerts, settings, "R5", Severity.High, "travel:" + e.UserId, e,
                        Localizer.T(e.UserName + ": călătorie imposibilă", e.UserName + ": impossible travel"),
                        Localizer.T($"{km:0} km față de conectarea de acum {FormatSpan(now - lastAt)} ({history.LastCountry} → {country}). Contul e folosit din două locuri: parolă împrumutată sau furată.",
                            $"{km:0} km from the sign-in {FormatSpan(now - lastAt)} ago ({history.LastCountry} → {country}). The account is used from two places: shared or stolen password."));
                }
            }
        }

        // New device, new network or an odd hour, only for accounts that can administer
        // the server, and only once the account has been seen before: on a fresh account
        // every one of these would fire.
        if (e.IsAdmin && seenBefore)
        {
            // A device first seen on the local network is not flagged here but is still recorded
            // below, so later remote use of it is not new.
            if (!e.IsLocal && !string.IsNullOrEmpty(e.DeviceId) && !history.Devices.ContainsKey(e.DeviceId))
            {
                Add(alerts, settings, "R6", Severity.High, "admindevice:" + e.UserId + ":" + e.DeviceId, e,
                    Localizer.T("Administrator conectat de pe un dispozitiv nou: " + e.UserName,"Administrator signed in from a new device: " + e.UserName),
                    Localizer.T("Dispozitiv: ", "Device: ") + Device(e));
            }
            if (!e.IsLocal && !string.IsNullOrEmpty(network) && !history.Networks.ContainsKey(network))
            {
                Add(alerts, settings, "R6", Severity.High, "adminnet:" + e.UserId + ":" + network, e,
                    Localizer.T("Administrator conectat dintr-o rețea nouă: " + e.UserName,"Administrator signed in from a new network: " + e.UserName),
                    Localizer.T("Rețea: AS", "Network: AS") + network + (e.Geo?.Organization != null ? " " + e.Geo.Organization : string.Empty));
            }
            int hour = _localHour(now);
            int from = Math.Clamp(settings.AdminHoursFrom, 0, 24);
            int to = Math.Clamp(settings.AdminHoursTo, 0, 24);
            // Usual hours are the half-open range from..to. With 8 and 20, hour 20 is unusual;
            // with 22 and 6 the range wraps, so 23 and 3 are usual and 12 is not. Equal bounds
            // make no hour usual.
            bool usual = from <= to ? hour >= from && hour < to : hour >= from || hour < to;
            if (!usual)
            {
                Add(alerts, settings, "R6", Severity.Medium, "adminhours:" + e.UserId, e,
                    Localizer.T($"Administrator conectat la o oră neobișnuită ({hour}:00): {e.UserName}",
                        $"Administrator signed in at an unusual hour ({hour}:00): {e.UserName}"),
                    Localizer.T($"Ore obișnuite: {from}-{to}.", $"Usual hours: {from}-{to}."));
            }
        }

        // Shared accounts: the same account used from many addresses.
        if (!e.IsLocal && !string.IsNullOrEmpty(e.Ip))
        {
            // Keyed by IP with the time last seen; a repeat address updates its time instead of
            // adding an entry.
            history.RecentIps[e.Ip] = now;
            // Counts the addresses still stored after the prune above; settings below 2 act as 2.
            if (history.RecentIps.Count >= Math.Max(2, settings.SharedAccountIps))
            {
                Add(alerts, settings, "R14", Severity.Medium, "shared:" + e.UserId, e,
                    Localizer.T($"{e.UserName}: folosit din {history.RecentIps.Count} locuri în 24 de ore",
                        $"{e.UserName}: used from {history.RecentIps.Count} places in 24 hours"),
                    Localizer.T("Contul pare împărțit cu alte persoane. IP-uri: ", "The account seems to be shared. IPs: ")
                    + string.Join(", ", history.RecentIps.Keys.Take(8)));
            }
        }

        // History is written only after all checks, so this sign-in cannot suppress its own
        // alerts; local sign-ins do not record country or network.
        if (!string.IsNullOrEmpty(country) && !e.IsLocal) { history.Countries[country] = now; }
        if (!string.IsNullOrEmpty(network) && !e.IsLocal) { history.Networks[network] = now; }
        if (!string.IsNullOrEmpty(e.DeviceId)) { history.Devices[e.DeviceId] = now; }
        // The last position comes only from remote, geolocated sign-ins, and travel is measured
        // against the latest of those.
        if (e.Geo?.Latitude is not null && e.Geo.Longitude is not null && !e.IsLocal)
        {
            history.LastAt = now;
            history.LastLatitude = e.Geo.Latitude;
            history.LastLongitude = e.Geo.Longitude;
            history.LastCountry = country;
            history.LastIp = e.Ip;
        }
        // Counts every sign-in, local ones included, and marks accounts dirty even when nothing
        // else changed.
        history.Logins++;
        AccountsDirty = true;
    }

    private void OnPlugin(SecurityEvent e, PluginConfiguration settings, List<Alert> alerts)
    {
        // The default arm covers PluginUpdated, the only other kind Process routes here.
        var (severity, title, detail) = e.Kind switch
        {
            EventKind.PluginInstalled => (Severity.High, Localizer.T("Plugin instalat: " + e.Detail, "Plugin installed: " + e.Detail),
                Localizer.T("Un plugin rulează cu toate drepturile serverului. Verifică dacă tu l-ai instalat și de unde provine.", "A plugin runs with all of the server's rights. Check that you installed it and where it comes from.")),
            EventKind.PluginUninstalled => (Severity.High, Localizer.T("Plugin dezinstalat: " + e.Detail, "Plugin uninstalled: " + e.Detail),
                Localizer.T("Verifică dacă tu l-ai dezinstalat.", "Check that you uninstalled it.")),
            EventKind.PluginRepositoryAdded => (Severity.High, Localizer.T("Depozit de plugin-uri adăugat", "Plugin repository added"),
                (e.Detail ?? string.Empty) + Localizer.T(". Plugin-urile de acolo pot rula orice cod pe server.", ". Plugins from there can run any code on the server.")),
            _ => (Severity.Medium, Localizer.T("Plugin actualizat: " + e.Detail, "Plugin updated: " + e.Detail),
                Localizer.T("Versiune nouă instalată.", "A new version was installed.")),
        };
        // The kind is part of the subject, so installing and uninstalling the same plugin give
        // different subjects.
        Add(alerts, settings, "R11", severity, "plugin:" + e.Kind + ":" + e.Detail, e, title, detail);
    }

    private void OnItemRemoved(SecurityEvent e, PluginConfiguration settings, List<Alert> alerts)
    {
        var now = e.At;
        var window = TimeSpan.FromMinutes(Math.Max(1, settings.MassDeletionWindowMinutes));
        // Older removals are dropped before this one is added, so the count covers exactly the
        // current window.
        _deletions.RemoveAll(x => now - x.At > window);
        _deletions.Add((now, e.Detail ?? string.Empty));

        // Settings below 5 act as 5. With MassDeletionItems 20 and a 5-minute window, the 20th
        // removal inside 5 minutes alerts, and each further removal while 20 or more remain alerts
        // again.
        if (_deletions.Count >= Math.Max(5, settings.MassDeletionItems))
        {
            // One fixed subject, because the list spans all users and items.
            Add(alerts, settings, "R13", Severity.Critical, "deletion", e,
                Localizer.T($"Ștergere în masă: {_deletions.Count} elemente în {window.TotalMinutes:0} minute",
                    $"Mass deletion: {_deletions.Count} items in {window.TotalMinutes:0} minutes"),
                Localizer.T("Exemple: ", "Examples: ") + string.Join(", ", _deletions.Select(x => x.Name).Where(n => !string.IsNullOrEmpty(n)).Distinct().Take(5))
                + Localizer.T(". Verifică discurile și conturile cu drept de ștergere.", ". Check the disks and the accounts allowed to delete."));
        }
    }

    private void OnHttp(SecurityEvent e, PluginConfiguration settings, List<Alert> alerts)
    {
        // Requests without an address or from the local network are ignored by both the exploit
        // and the probe checks.
        if (string.IsNullOrEmpty(e.Ip) || e.IsLocal) { return; }

        // A matching path alerts and returns, so it is not also added to the error window.
        if (!string.IsNullOrEmpty(e.Path) && ExploitPath().IsMatch(e.Path))
        {
            Add(alerts, settings, "R15", Severity.High, "exploit:" + e.Ip, e,
                Localizer.T("Încercare de exploatare de la " + e.Ip, "Exploit attempt from " + e.Ip),
                Localizer.T("Cerere: ", "Request: ") + Trim(e.Path, 120) + Localizer.T(". Un robot caută vulnerabilități cunoscute; blochează IP-ul.",". A bot is looking for known vulnerabilities; block the IP."));
            return;
        }

        if (e.StatusCode is not (401 or 403 or 404))
        {
            return;
        }

        var window = TimeSpan.FromMinutes(Math.Max(1, settings.ProbeWindowMinutes));
        // The window is pruned against this request's time before it is appended.
        var list = Window(_httpErrors, e.Ip, e.At, window);
        list.Add(e.At);
        // Settings below 5 act as 5.
        if (list.Count >= Math.Max(5, settings.ProbeErrors))
        {
            Add(alerts, settings, "R15", Severity.Medium, "probe:" + e.Ip, e,
                Localizer.T("Scanare de la " + e.Ip, "Scan from " + e.Ip),
                Localizer.T($"{list.Count} cereri refuzate sau inexistente în {window.TotalMinutes:0} minute.",
                    $"{list.Count} refused or missing requests in {window.TotalMinutes:0} minutes."));
        }
    }

    // --- housekeeping -----------------------------------------------------------------

    /// <summary>Discards stale windows so long-running instances do not grow without bound.</summary>
    public void Prune(DateTimeOffset now)
    {
        lock (_gate)
        {
            // All returns true for an empty list, so empty lists are removed too. The cutoff is a
            // fixed hour for all three maps; the deletion list and Accounts are not touched here.
            foreach (var key in _failuresByIp.Where(p => p.Value.All(x => now - x.At > TimeSpan.FromHours(1))).Select(p => p.Key).ToList())
            {
                _failuresByIp.Remove(key);
            }
            foreach (var key in _failuresByUser.Where(p => p.Value.All(t => now - t > TimeSpan.FromHours(1))).Select(p => p.Key).ToList())
            {
                _failuresByUser.Remove(key);
            }
            foreach (var key in _httpErrors.Where(p => p.Value.All(t => now - t > TimeSpan.FromHours(1))).Select(p => p.Key).ToList())
            {
                _httpErrors.Remove(key);
            }
        }
    }

    internal int TrackedKeys
    {
        // Total keys across the three per-key maps, read under the lock so the sum is consistent.
        get { lock (_gate) { return _failuresByIp.Count + _failuresByUser.Count + _httpErrors.Count; } }
    }

    private static void Add(List<Alert> alerts, PluginConfiguration settings, string rule, Severity severity,
                            string subject, SecurityEvent e, string title, string detail)
    {
        // A rule switched off in settings yields no alert, while the windows and history it reads
        // are still updated.
        if (!settings.IsRuleEnabled(rule)) { return; }

        alerts.Add(new Alert
        {
            Rule = rule,
            Severity = severity,
            Subject = subject,
            Title = title,
            Detail = detail,
            At = e.At,
            UserName = e.UserName,
            Ip = e.Ip,
            Location = Location(e),
            Device = Device(e),
        });
    }

    internal static string? Location(SecurityEvent e)
    {
        // Local sign-ins get a fixed label and skip geolocation entirely.
        if (e.IsLocal) { return Localizer.T("rețeaua locală", "local network"); }
        var geo = e.Geo;
        if (geo is null) { return null; }
        // The ASN is shown only together with an organization: city "X", no country name, country
        // code "Y", ASN 7 and organization "Z" give "X, Y, AS7 Z".
        var parts = new[] { geo.City, geo.CountryName ?? geo.Country, geo.Organization != null ? (geo.Asn.HasValue ? "AS" + geo.Asn + " " : string.Empty) + geo.Organization : null }
            .Where(p => !string.IsNullOrWhiteSpace(p));
        var joined = string.Join(", ", parts);
        // Returns null rather than an empty string when no part is present.
        return joined.Length == 0 ? null : joined;
    }

    internal static string? Device(SecurityEvent e)
    {
        // Joins device name and client with a middle dot, skipping blank ones; with neither
        // present the result is null.
        var parts = new[] { e.DeviceName, e.Client }.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// 90 minutes prints as 1.5 hours; 20 seconds prints as 1 minute because of the floor.
    /// </summary>
    private static string FormatSpan(TimeSpan span) => span.TotalHours >= 1
        ? Localizer.T($"{span.TotalHours:0.#} ore", $"{span.TotalHours:0.#} hours")
        : Localizer.T($"{Math.Max(1, span.TotalMinutes):0} minute", $"{Math.Max(1, span.TotalMinutes):0} minutes");

    /// <summary>
    /// A cut string is max characters plus the ellipsis, so 121 characters for the 120 used above.
    /// </summary>
    private static string Trim(string text, int max) => text.Length <= max ? text : text[..max] + "…";

    /// <summary>
    /// Paths that no legitimate client requests. Scanners hit these to find unpatched
    /// installations or leaked configuration; a single match is worth a look, a burst of
    /// them from one address is a scan.
    /// </summary>
    [GeneratedRegex(@"(/\.env|/\.git/|/wp-(login|admin|content)|/phpmyadmin|/cgi-bin/|/actuator|/vendor/phpunit|/boaform|\.php(\?|$)|\.\./|%2e%2e|/etc/passwd|/server-status|/\.aws/|/\.ssh/)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExploitPath();

    /// <summary>
    /// Same test as the exploit check in OnHttp, returning false for a null or empty path.
    /// </summary>
    public static bool IsExploitPath(string path) => !string.IsNullOrEmpty(path) && ExploitPath().IsMatch(path);

    /// <summary>
    /// Same status set that OnHttp counts towards probe alerts.
    /// </summary>
    public static bool IsProbeStatus(int status) => status is 401 or 403 or 404;
}
