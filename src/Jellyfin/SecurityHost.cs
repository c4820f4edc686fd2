using System.Globalization;
using System.Reflection;
using System.Threading.Channels;
using SecurityNotifications.Core;
using SecurityNotifications.Geo;
using SecurityNotifications.Licensing;
using SecurityNotifications.Vault;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.Security;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Updates;
using MediaBrowser.Model.Users;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SecurityNotifications.Jellyfin;

/// <summary>
/// The single place that listens to Jellyfin: events of interest are posted onto a
/// channel, a background loop drains it into the dispatcher, and a timer covers what
/// has no event — version, geolocation, reset files, API keys.
/// </summary>
public sealed class SecurityHost : IHostedService, IDisposable
{
    /// <summary>
    /// The live host, for pages that have no constructor of their own. The plugin is
    /// loaded once per server, so this is set at start and never cleared.
    /// </summary>
    public static SecurityHost? Instance { get; private set; }

    public Dispatcher Dispatcher { get; private set; } = null!;

    public GeoLocator Geo { get; private set; } = null!;

    public ThreatLists Threats { get; private set; } = null!;

    /// <summary>Last geolocation refresh error, if any.</summary>
    public string? GeoError { get; private set; }

    private readonly IUserManager _users;
    private readonly IServerConfigurationManager _configuration;
    private readonly ILibraryManager _library;
    private readonly IAuthenticationManager _authentication;
    private readonly IActivityManager _activity;
    private readonly IServerApplicationHost _host;
    private readonly IApplicationPaths _paths;
    private readonly ILogger<SecurityHost> _logger;
    private Dictionary<string, string>? _securitySettings;
    private HashSet<string>? _repositories;
    private Dictionary<string, string>? _apiKeys;
    private bool _resetFilesKnown;
    /// <summary>
    /// The queue holds at most 20,000 events. When it is full, the oldest event is dropped to make
    /// room, so TryWrite in Post never fails or blocks; under a flood, the earliest alerts are the
    /// ones lost. SingleReader holds because ConsumeAsync is the only loop that reads it.
    /// </summary>
    private readonly Channel<SecurityEvent> _queue = Channel.CreateBounded<SecurityEvent>(new BoundedChannelOptions(20_000)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true
    });
    private readonly CancellationTokenSource _stop = new();
    private Timer? _timer;
    private Task? _consumer;
    private readonly Dictionary<Guid, (bool Admin, HashSet<string> Rights)> _policies = [];
    private readonly object _policyGate = new();
    private PluginFolderScan? _pluginScan;
    private DateTimeOffset _lastCatalogChange = DateTimeOffset.MinValue;
    private Dictionary<string, DateTime> _resetFiles = new(StringComparer.Ordinal);
    private DateTimeOffset _lastHourly = DateTimeOffset.MinValue;
    private DateTimeOffset _lastDaily = DateTimeOffset.MinValue;
    private DateTimeOffset _lastScan = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _maintaining = new(1, 1);

    public SecurityHost(IUserManager users, IServerConfigurationManager configuration,
        ILibraryManager library, IAuthenticationManager authentication, IActivityManager activity,
        IServerApplicationHost host, IApplicationPaths paths, ILogger<SecurityHost> logger)
    {
        Localization.Localizer.Use(configuration);
        _users = users;
        _configuration = configuration;
        _library = library;
        _authentication = authentication;
        _activity = activity;
        _host = host;
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// Loads the state, builds the channels and the dispatcher, subscribes to the
    /// server's events and starts the pump and the timer.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        var plugin = Plugin.Instance
            ?? throw new InvalidOperationException("Security Notifications: plugin not loaded");
        var store = new Store(plugin.StoreDirectory,
            new SecretStore(plugin.StoreDirectory, _host.SystemId, "securitynotifications"));
        Geo = new GeoLocator(plugin.GeoDirectory);
        Geo.Load();
        Threats = new ThreatLists(plugin.GeoDirectory);
        Threats.Load();
        var rules = new RuleEngine(() => Settings, ip => Threats.Match(ip))
        {
            Accounts = store.LoadAccounts()
        };
        var channels = new INotificationChannel[]
        {
            new TelegramChannel(Http, () => Settings, store.LoadSecrets),
            new EmailChannel(() => Settings, store.LoadSecrets,
                RegistrationEmail() is null ? null : (to, subject, body) => SendViaRegistrationAsync(to, subject, body)),
            new WebhookChannel(WebhookHttp, () => Settings, store.LoadSecrets, () => ServerName),
            new ActivityLogChannel(WriteActivity)
        };
        Dispatcher = new Dispatcher(rules, store, channels, () => Settings,
            () => LicenseGate.AllowsFull && Settings.Enabled, () => ServerName,
            m => _logger.LogWarning("{Message}", m));
        // Instance and the baselines are set before any subscription, so the first events already
        // find a dispatcher and a baseline.
        Instance = this;
        SnapshotPolicies();
        _securitySettings = SecuritySettings(_configuration.GetNetworkConfiguration());
        _repositories = Repositories(_configuration.Configuration);
        // Baseline before the first tick: every key already there would otherwise
        // read as freshly created.
        _ = CheckApiKeysAsync();
        _configuration.NamedConfigurationUpdated += OnNamedConfigurationUpdated;
        _configuration.ConfigurationUpdated += OnServerConfigurationUpdated;
        _library.ItemRemoved += OnItemRemoved;
        _consumer = Task.Run(() => ConsumeAsync(_stop.Token));
        // The first run comes 20 seconds after start and then one every minute. The task is not
        // awaited, so a run that outlasts a minute overlaps the next tick; the semaphore in
        // MaintainAsync makes that tick skip rather than run twice.
        _timer = new Timer(_ => _ = MaintainAsync(), null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Completing the writer first lets the pump send what is queued before Dispose cancels it;
        // the host's stop token bounds the wait.
        _queue.Writer.TryComplete();
        await Task.WhenAny(_consumer ?? Task.CompletedTask, Task.Delay(Timeout.Infinite, cancellationToken)).ConfigureAwait(false);
        Dispose();
    }

    public void Dispose()
    {
        _configuration.NamedConfigurationUpdated -= OnNamedConfigurationUpdated;
        _configuration.ConfigurationUpdated -= OnServerConfigurationUpdated;
        _library.ItemRemoved -= OnItemRemoved;
        _timer?.Dispose();
        _timer = null;
        _stop.Cancel();
        // Completing the writer ends the pump, if StopAsync has not already. Post after this
        // point is silently refused.
        _queue.Writer.TryComplete();
    }

    private static readonly HttpClient Http = CreateHttp();

    // Its own client: a custom webhook announces credentials in a header, and a
    // redirect would carry them to the URL it points.
    private static readonly HttpClient WebhookHttp = Core.SafeHttp.CreateWebhookClient(
        () => Settings.WebhookAllowLan,
        "SecurityNotifications/" + typeof(SecurityHost).Assembly.GetName().Version);

    /// <summary>
    /// Before the plugin is loaded, and after it is gone, the settings read as a fresh
    /// PluginConfiguration with its defaults.
    /// </summary>
    private static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new PluginConfiguration();

    public string ServerName
    {
        get
        {
            // An empty name, or a host that throws while reading it, yields "Jellyfin" so alerts
            // always carry a server name.
            try { return string.IsNullOrWhiteSpace(_host.FriendlyName) ? "Jellyfin" : _host.FriendlyName!; }
            catch (Exception) { return "Jellyfin"; }
        }
    }

    /// <summary>
    /// Whether the Registration plugin's email bridge can be used: "ok", "old" when the
    /// plugin is loaded without the bridge, or "missing".
    /// </summary>
    public string RegistrationState
    {
        get
        {
            if (RegistrationEmail() is not null) return "ok";
            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => a.GetName().Name == "Registration");
            return loaded ? "old" : "missing";
        }
    }

    public void Post(SecurityEvent e) => _queue.Writer.TryWrite(e);

    /// <summary>A local install or repository change just placed files in the plugins
    /// folder — a grace window keeps the scan from flagging the result.</summary>
    public void MarkCatalogChange() => _lastCatalogChange = DateTimeOffset.UtcNow;

    internal static string Id(Guid id) => id.ToString("N");

    internal UserPolicy Policy(User user) => Platform.JellyfinUserCompat.GetUserPolicy(_users, user);

    /// <summary>
    /// An account turned administrator or granted a right is, alongside account
    /// creation and deletion, as security-relevant an event as a log line makes:
    /// nobody has to touch any file for somebody to become administrator.
    /// </summary>
    internal void OnUserUpdated(User user)
    {
        var policy = Policy(user);
        (bool Admin, HashSet<string> Rights) before;
        lock (_policyGate)
        {
            // Without a baseline — created while the plugin had not started yet — what
            // the account holds right now is the baseline, not an event: otherwise the
            // first edit to every existing account would report each right as a grant.
            before = _policies.TryGetValue(user.Id, out var known)
                ? known
                : (policy.IsAdministrator, Rights(policy).ToHashSet());
        }
        var added = Rights(policy).Where(r => !before.Rights.Contains(r)).ToList();
        // Only gains are reported, that is, becoming administrator or a new right. Losing
        // administrator or a right posts nothing, but Remember still records it, so a later
        // re-grant reports again.
        if ((policy.IsAdministrator && !before.Admin) || added.Count > 0)
            Post(new SecurityEvent
            {
                Kind = EventKind.PolicyChanged,
                UserId = Id(user.Id),
                UserName = user.Username,
                IsAdmin = policy.IsAdministrator,
                WasAdmin = before.Admin,
                GrantedRights = added
            });
        // Remember runs outside the first lock. Two edits of one account on different threads can
        // therefore both compare against the same older baseline.
        Remember(user, policy); // what the account holds after this edit, for the next one
    }

    /// <summary>Account creation feeds the same rules as token creation: an
    /// administrator created while the plugin watches nothing is otherwise invisible.</summary>
    internal void OnUserCreated(User user)
    {
        var policy = Policy(user);
        Post(new SecurityEvent
        {
            Kind = EventKind.UserCreated,
            UserId = Id(user.Id),
            UserName = user.Username,
            IsAdmin = policy.IsAdministrator,
            // Without this the configured-rights rule could never evaluate a created
            // account: the facts are in the key precisely so every rule sees the same
            // shape, and creation is no exception.
            GrantedRights = Rights(policy).ToList()
        });
        Remember(user, policy); // no earlier rights for 'gained any' to compare against
    }

    /// <summary>Drops the remembered rights of an account, so it carries no baseline
    /// any more.</summary>
    internal void Forget(Guid id)
    {
        lock (_policyGate) _policies.Remove(id);
    }

    /// <summary>
    /// These names are localized and are also what the rights sets compare. If Localizer.T starts
    /// returning the other language between a snapshot and an edit, every held right reads as newly
    /// granted.
    /// </summary>
    internal static IEnumerable<string> Rights(UserPolicy policy)
    {
        if (policy.EnableContentDeletion) yield return Localization.Localizer.T("ștergere conținut", "content deletion");
        if (policy.EnableRemoteControlOfOtherUsers) yield return Localization.Localizer.T("control de la distanță al altor utilizatori", "remote control of other users");
        if (policy.EnableSubtitleManagement) yield return Localization.Localizer.T("gestionare subtitrări", "subtitle management");
        if (policy.EnableCollectionManagement) yield return Localization.Localizer.T("gestionare colecții", "collection management");
    }

    private void Remember(User user, UserPolicy policy)
    {
        lock (_policyGate)
            _policies[user.Id] = (policy.IsAdministrator, Rights(policy).ToHashSet());
    }

    private void SnapshotPolicies()
    {
        try
        {
            foreach (var user in _users.GetUsers()) Remember(user, Policy(user));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Notificari de securitate: drepturile conturilor nu au putut fi citite");
        }
    }

    /// <summary>A disabled account that still holds a token is the hole the "disabled
    /// user authenticated" rule looks for.</summary>
    internal bool IsDisabled(Guid userId)
    {
        // Guid.Empty never looks up a user and reads as not disabled, as does an id with no
        // account.
        var user = userId == Guid.Empty ? null : _users.GetUserById(userId);
        return user is not null && Policy(user).IsDisabled;
    }

    private void OnNamedConfigurationUpdated(object? sender, ConfigurationUpdateEventArgs e)
    {
        if (!string.Equals(e.Key, "network", StringComparison.OrdinalIgnoreCase)
            || e.NewConfiguration is not NetworkConfiguration network)
            return;
        Safe(() =>
        {
            var now = SecuritySettings(network);
            var before = _securitySettings;
            _securitySettings = now;
            // The first network update only sets the baseline. It is null only when
            // SecuritySettings did not run in StartAsync.
            if (before is null) return;
            // Known proxies decide whether a forwarded header is believed — a
            // configuration change is exactly how that surface moves.
            foreach (var change in DiffSettings(before, now))
                Post(new SecurityEvent { Kind = EventKind.ConfigChanged, Detail = change });
        });
    }

    /// <summary>Settings present before and after whose value changed.</summary>
    internal static IEnumerable<string> DiffSettings(Dictionary<string, string> before, Dictionary<string, string> now)
    {
        // Only names present in both maps are compared. A name that is new or gone, which is also
        // what a language switch does to every localized key, yields no line.
        foreach (var (name, value) in now)
            if (before.TryGetValue(name, out var old) && old != value)
                yield return name + ": " + Show(old) + " → " + Show(value);
    }

    /// <summary>A subnet list longer than this would print as a wall in a subtitle.</summary>
    private static string Show(string value) =>
        value.Length == 0 ? "—" : value.Length <= 120 ? value : value[..120] + "…";

    private static string OnOff(bool value) => value ? Localization.Localizer.T("pornit", "on") : Localization.Localizer.T("oprit", "off");

    internal static Dictionary<string, string> SecuritySettings(NetworkConfiguration c) => new(StringComparer.Ordinal)
    {
        [Localization.Localizer.T("Acces de la distanță", "Remote access")] = OnOff(c.EnableRemoteAccess),
        ["HTTPS"] = OnOff(c.EnableHttps),
        [Localization.Localizer.T("HTTPS obligatoriu", "Require HTTPS")] = OnOff(c.RequireHttps),
        [Localization.Localizer.T("Certificat", "Certificate")] = c.CertificatePath ?? string.Empty,
        [Localization.Localizer.T("Port HTTP", "HTTP port")] = c.InternalHttpPort.ToString(CultureInfo.InvariantCulture),
        [Localization.Localizer.T("Port HTTPS", "HTTPS port")] = c.InternalHttpsPort.ToString(CultureInfo.InvariantCulture),
        [Localization.Localizer.T("Port public", "Public port")] = c.PublicHttpPort.ToString(CultureInfo.InvariantCulture),
        [Localization.Localizer.T("Port HTTPS public", "Public HTTPS port")] = c.PublicHttpsPort.ToString(CultureInfo.InvariantCulture),
        [Localization.Localizer.T("Rețele locale", "Local networks")] = string.Join(", ", c.LocalNetworkSubnets ?? []),
        [Localization.Localizer.T("Proxy-uri de încredere", "Known proxies")] = string.Join(", ", c.KnownProxies ?? []),
        [Localization.Localizer.T("Filtru IP de la distanță", "Remote IP filter")] =
            string.Join(", ", c.RemoteIPFilter ?? []) + (c.IsRemoteIPFilterBlacklist ? " (blacklist)" : string.Empty)
    };

    /// <summary>A proxy the server declares trusted is the only source from which a
    /// forwarded-protocol (HTTPS) or forwarded-IP header is believed — the peer is
    /// checked against the server's known proxies.</summary>
    internal bool IsKnownProxy(System.Net.IPAddress peer)
    {
        // An IPv4-mapped IPv6 peer is reduced to its 4 bytes so it matches IPv4 proxy entries. An
        // entry whose address length differs from the peer's is skipped rather than matched.
        var bytes = (peer.IsIPv4MappedToIPv6 ? peer.MapToIPv4() : peer).GetAddressBytes();
        foreach (var cidr in _configuration.GetNetworkConfiguration().KnownProxies ?? [])
        {
            if (ThreatLists.TryParseCidr(cidr, out var network, out var prefix)
                && network.Length == bytes.Length && ThreatLists.InNetwork(bytes, network, prefix))
                return true;
        }
        return false;
    }

    private void OnServerConfigurationUpdated(object? sender, EventArgs e)
    {
        Safe(() =>
        {
            var now = Repositories(_configuration.Configuration);
            var before = _repositories;
            _repositories = now;
            if (before is null) return; // the first one sets the baseline, it is not news
            foreach (var added in now.Where(u => !before.Contains(u)))
                Post(new SecurityEvent { Kind = EventKind.PluginRepositoryAdded, Detail = added });
        });
    }

    /// <summary>The enabled repository URLs, trimmed and compared case-insensitively.</summary>
    private static HashSet<string> Repositories(ServerConfiguration c) =>
        (c.PluginRepositories ?? [])
        .Where(r => r.Enabled && !string.IsNullOrWhiteSpace(r.Url))
        .Select(r => r.Url!.Trim())
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private void OnItemRemoved(object? sender, ItemChangeEventArgs e)
    {
        var item = e.Item;
        // Folders, live TV programmes and channels are not files a user deleted. Removing them
        // happens routinely during library and guide refreshes.
        if (item is null or Folder or LiveTvProgram or LiveTvChannel) return;
        // Only items with a rooted path on disk count. Items without a path, or with a relative or
        // remote one, are ignored.
        if (string.IsNullOrEmpty(item.Path) || !Path.IsPathRooted(item.Path)) return;
        Post(new SecurityEvent { Kind = EventKind.ItemRemoved, Detail = item.Name });
    }

    private async Task ConsumeAsync(CancellationToken cancellationToken)
    {
        try
        {
            // One event that throws is logged and the loop moves on. Only cancellation, from _stop
            // or from TryComplete ending the reader, finishes the pump.
            await foreach (var e in _queue.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    Enrich(e);
                    await Dispatcher.HandleAsync(e, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Notificari de securitate: evenimentul {Kind} nu a putut fi procesat", e.Kind);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Enrich(SecurityEvent e)
    {
        if (string.IsNullOrEmpty(e.Ip) || !GeoLocator.TryParse(e.Ip, out var address)) return;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        e.Ip = address.ToString();
        // A trusted or local address is marked local and never geolocated, whatever the geo
        // source.
        if (IsTrusted(address)) { e.IsLocal = true; return; }
        // Request events are not geolocated: one page view makes a handful of
        // requests at the same address.
        if (e.Kind is EventKind.HttpRequest or EventKind.SpoofedHeaders || Settings.GeoSource == "off") return;
        var geo = Geo.Locate(e.Ip);
        if (geo.IsLocal) { e.IsLocal = true; return; }
        e.Geo = new GeoInfo
        {
            Country = geo.CountryCode,
            CountryName = geo.Country,
            City = geo.City,
            Latitude = geo.Latitude,
            Longitude = geo.Longitude,
            Asn = geo.Asn,
            Organization = geo.Organization
        };
    }

    // Jellyfin's own Local networks list is consulted on purpose: every VPN address
    // space typically needs an entry there for LAN discovery to work, so folding it in
    // here costs nothing and makes this setting the only one to keep current.
    private bool IsTrusted(System.Net.IPAddress address)
    {
        if (GeoLocator.IsLocal(address)) return true;
        var bytes = address.GetAddressBytes();
        // Entries may be separated by commas, semicolons, spaces or newlines, and empty pieces are
        // dropped. Entries that do not parse as CIDR are silently skipped in the loop.
        var networks = (Settings.TrustedNetworks ?? string.Empty)
            .Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Concat(_configuration.GetNetworkConfiguration().LocalNetworkSubnets ?? []);
        foreach (var cidr in networks)
        {
            if (ThreatLists.TryParseCidr(cidr, out var network, out var prefix)
                && network.Length == bytes.Length && ThreatLists.InNetwork(bytes, network, prefix))
                return true;
        }
        return false;
    }

    /// <summary>Periodic work: the dispatcher's tick, reset files and API keys every
    /// time, the plugin folder scan, threat lists hourly, version and geolocation
    /// daily. A call while another one runs is skipped; a forced one waits for it.</summary>
    public async Task MaintainAsync(bool force = false)
    {
        // A zero timeout returns false at once when another run holds the semaphore, so a timer
        // tick simply skips. A forced call waits with an infinite timeout and always runs. Release
        // sits in finally, so it happens only after a successful wait; the early return before try
        // never releases.
        if (!await _maintaining.WaitAsync(force ? System.Threading.Timeout.Infinite : 0).ConfigureAwait(false)) return;
        try
        {
        var now = DateTimeOffset.UtcNow;
        await Dispatcher.TickAsync(now, _stop.Token).ConfigureAwait(false);
        // The dispatcher's tick runs even while the plugin is disabled or the licence does not
        // allow full use. Everything below it stops in that state, and the baselines it keeps go
        // stale until it resumes.
        if (!LicenseGate.AllowsFull || !Settings.Enabled) return;
        CheckPasswordResetFiles();
        await CheckApiKeysAsync().ConfigureAwait(false);
        // The plugin folder scan runs every five minutes at most.
        if (force || now - _lastScan > TimeSpan.FromMinutes(5))
        {
            // The timestamp is set before the work, so a scan that throws is not retried every
            // minute but waits out its interval, five minutes here.
            _lastScan = now;
            ScanPluginFolder();
        }
        if (force || now - _lastHourly > TimeSpan.FromHours(1))
        {
            // The stamp moves even when threat lists are off, so turning them on can take up to an
            // hour to show, unless a forced run comes first.
            _lastHourly = now;
            if (Settings.UseThreatLists)
                await Try("liste IP", () => Threats.RefreshAsync(Http, _stop.Token)).ConfigureAwait(false);
        }
        if (force || now - _lastDaily > TimeSpan.FromHours(24))
        {
            // Set before the work: a failed geolocation download is retried a day later, not on
            // the next tick.
            _lastDaily = now;
            CheckVersion();
            await RefreshGeoAsync().ConfigureAwait(false);
        }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Notificari de securitate: verificarea periodica a esuat");
        }
        finally { _maintaining.Release(); }
    }

    /// <summary>
    /// The files Jellyfin leaves in its data directory while somebody is resetting a
    /// password. The one signal a file exists has to be taken here, while it is still
    /// on disk. New or rewritten files report; on the first pass only recent ones do.
    /// </summary>
    private void CheckPasswordResetFiles()
    {
        var now = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        try
        {
            // Only files directly in the data directory that match the pattern are seen. If the
            // directory cannot be read, the pass ends without touching _resetFiles, so the next
            // pass compares against the older state.
            foreach (var file in Directory.EnumerateFiles(_paths.ProgramDataPath, "passwordreset*.json"))
                now[file] = File.GetLastWriteTimeUtc(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }
        foreach (var (file, written) in now)
        {
            // A PIN is overwritten every time Jellyfin gives another to a retry, so a
            // known file written again is reported as well.
            if (_resetFiles.TryGetValue(file, out var known) && known == written) continue;
            // On the first pass only files written within the last fifteen minutes
            // are reported.
            if (!_resetFilesKnown && DateTime.UtcNow - written >= TimeSpan.FromMinutes(15)) continue;
            Post(new SecurityEvent
            {
                Kind = EventKind.PasswordResetUsed,
                Detail = Localization.Localizer.T("Jellyfin a creat un cod de resetare a parolei (" + Path.GetFileName(file) + "). Codul dă acces la cont oricui îl citește.",
                    "Jellyfin created a password reset code (" + Path.GetFileName(file) + "). The code gives account access to whoever reads it.")
            });
        }
        // The map is replaced, not merged, so a file that vanished is forgotten. If it reappears,
        // even with the old write time, it reports again.
        _resetFiles = now;
        _resetFilesKnown = true;
    }

    /// <summary>
    /// API keys are compared by their access token; a key without an application
    /// name is shown by its id.
    /// </summary>
    private async Task CheckApiKeysAsync()
    {
        Dictionary<string, string> now;
        try
        {
            var keys = await _authentication.GetApiKeys().ConfigureAwait(false);
            // Keys are keyed by access token, so renaming an application is neither an addition
            // nor a deletion. Duplicate tokens make ToDictionary throw; the catch then leaves the
            // previous baseline in place.
            now = keys.ToDictionary(k => k.AccessToken, k =>
                string.IsNullOrWhiteSpace(k.AppName) ? "#" + k.Id : k.AppName!, StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Notificari de securitate: cheile API nu pot fi citite");
            return;
        }
        var before = _apiKeys;
        _apiKeys = now;
        // The first successful read, normally the one started in StartAsync, only records the
        // baseline.
        if (before is null) return;
        // A key created and deleted between two one-minute passes is never seen.
        foreach (var added in now.Where(k => !before.ContainsKey(k.Key)))
            Post(new SecurityEvent { Kind = EventKind.ApiKeyCreated, Detail = added.Value });
        foreach (var removed in before.Where(k => !now.ContainsKey(k.Key)))
            Post(new SecurityEvent { Kind = EventKind.ApiKeyDeleted, Detail = removed.Value });
    }

    /// <summary>
    /// Scans the plugins folder and posts what the scan reports.
    /// </summary>
    private void ScanPluginFolder()
    {
        // Within thirty minutes of a catalog change the new files are expected.
        foreach (var e in (_pluginScan ??= new PluginFolderScan(_paths.PluginsPath, Plugin.Instance!.StoreDirectory)).Scan(
            _ => DateTimeOffset.UtcNow - _lastCatalogChange < TimeSpan.FromMinutes(30),
            _host.ApplicationVersion.ToString()))
            Post(e);
    }

    private void CheckVersion()
    {
        var version = _host.ApplicationVersion;
        var known = Vulnerabilities.Affecting(Vulnerabilities.Jellyfin, version);
        if (known.Count > 0)
            Post(new SecurityEvent
            {
                Kind = EventKind.ServerOutdated,
                Detail = "Jellyfin " + version + ": " + string.Join("; ", known.Select(v =>
                    v.Id + " (" + v.Impact + Localization.Localizer.T(", reparat în ", ", fixed in ") + v.FixedIn + ")")) + Localization.Localizer.T(". Actualizează serverul.", ". Update the server.")
            });
    }

    /// <summary>
    /// Refreshes the geolocation databases from the configured source: MaxMind after a
    /// week, DB-IP after 35 days, or when the source changed.
    /// </summary>
    private async Task RefreshGeoAsync()
    {
        var c = Settings;
        try
        {
            switch (c.GeoSource)
            {
                case "maxmind":
                    var key = Dispatcher.Store.LoadSecrets().MaxMindLicenseKey;
                    if (string.IsNullOrWhiteSpace(c.MaxMindAccountId) || string.IsNullOrWhiteSpace(key))
                    {
                        // The error is kept for display; returning skips the clearing below, so
                        // the message stays until a later run succeeds.
                        GeoError = Localization.Localizer.T("Lipsesc contul sau cheia MaxMind.", "The MaxMind account or key is missing.");
                        return;
                    }
                    // MaxMind data is downloaded again when the source differs, when there is no
                    // build date, or when the build is older than 7 days. Otherwise nothing is
                    // fetched.
                    if (this.Geo.Source != "maxmind" || this.Geo.CityBuild is null || DateTimeOffset.UtcNow - this.Geo.CityBuild > TimeSpan.FromDays(7))
                    {
                        await this.Geo.DownloadAsync("GeoLite2-City", c.MaxMindAccountId!, key!, _stop.Token).ConfigureAwait(false);
                        await this.Geo.DownloadAsync("GeoLite2-ASN", c.MaxMindAccountId!, key!, _stop.Token).ConfigureAwait(false);
                        // The source is marked only after both downloads finish. A failure between
                        // them leaves the old source recorded, so the next daily run retries both.
                        this.Geo.MarkSource("maxmind");
                    }
                    break;
                case "dbip":
                    // DB-IP data is kept while it is from this source and at most 35 days old. A
                    // switch of source always downloads.
                    if (this.Geo.Source == "dbip" && this.Geo.CityBuild is not null && DateTimeOffset.UtcNow - this.Geo.CityBuild <= TimeSpan.FromDays(35)) break;
                    await this.Geo.DownloadDbIpAsync("GeoLite2-City", _stop.Token).ConfigureAwait(false);
                    await this.Geo.DownloadDbIpAsync("GeoLite2-ASN", _stop.Token).ConfigureAwait(false);
                    this.Geo.MarkSource("dbip");
                    break;
            }
            // A source other than "maxmind" or "dbip", "off" included, falls through here and
            // clears any earlier error.
            GeoError = null;
        }
    catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or InvalidDataException or IOException or TaskCanceledException)
    {
        GeoError = ex.Message;
        _logger.LogWarning("Notificari de securitate: geolocatia nu s-a actualizat: {Message}", ex.Message);
    }
}

    /// <summary>
    /// RegistrationBridge lives in Registration and nowhere else — reached through
    /// reflection because that plugin may not be installed, and because a reference
    /// would make this one fail to load without it.
    /// </summary>
    private static MethodInfo? RegistrationEmail() => AppDomain.CurrentDomain.GetAssemblies()
        .FirstOrDefault(a => a.GetName().Name == "Registration")
        ?.GetType("Registration.Integration.RegistrationBridge", false)
        ?.GetMethod("SendEmailAsync", BindingFlags.Public | BindingFlags.Static, [typeof(string), typeof(string), typeof(string)]);

    private static async Task<bool> SendViaRegistrationAsync(string to, string subject, string body)
    {
        // If the bridge is absent or its result is not a Task<bool>, the method reports false
        // instead of throwing.
        var task = RegistrationEmail()?.Invoke(null, [to, subject, body]) as Task<bool>;
        return task is not null && await task.ConfigureAwait(false);
    }

    private void WriteActivity(string title, string body, Severity severity)
    {
        // The short overview is the first line of the body, cut to 200 characters plus "…". The
        // full body goes into Overview.
        var overview = body.Split('\n', 2)[0];
        // The write is awaited synchronously, so the caller's thread blocks until the activity log
        // accepts the entry.
        _activity.CreateAsync(new ActivityLog(title, "SecurityNotifications", Guid.Empty)
        {
            Overview = body,
            ShortOverview = overview.Length > 200 ? overview[..200] + "…" : overview,
            LogSeverity = severity switch
            {
                Severity.High => LogLevel.Warning,
                Severity.Critical => LogLevel.Error,
                _ => LogLevel.Information
            }
        }).GetAwaiter().GetResult();
    }

    internal void Safe(Action action)
    {
        try { action(); }
        catch (Exception ex) { _logger.LogError(ex, "Notificari de securitate: eroare la tratarea unui eveniment"); }
    }

    private async Task Try(string what, Func<Task> action)
    {
        try { await action().ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or InvalidOperationException)
        {
            _logger.LogWarning("Notificari de securitate: {What}: {Message}", what, ex.Message);
        }
    }

    /// <summary>One shared client for the plugin's outgoing requests, identified by
    /// the plugin's name and version.</summary>
    private static HttpClient CreateHttp()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            "SecurityNotifications/" + typeof(SecurityHost).Assembly.GetName().Version);
        return client;
    }
}
