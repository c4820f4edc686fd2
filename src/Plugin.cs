using System;
using System.Collections.Generic;
using System.IO;
using Jellyfin.Data.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SecurityNotifications.Core;
using SecurityNotifications.Localization;

namespace SecurityNotifications;

/// <summary>
/// Plugin entry point: identity, configuration and web pages.
/// </summary>
public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    /// <summary>Plugin unique identifier.</summary>
    public static readonly Guid PluginId = new Guid("92b46cfc-2dfc-422e-87d4-33b16965f7b2");

    /// <summary>Initializes a new instance of the <see cref="Plugin"/> class.</summary>
    /// <param name="applicationPaths">Application paths.</param>
    /// <param name="xmlSerializer">XML serializer.</param>
    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
        // The static instance is set here so code outside dependency injection can reach the
        // configuration; it stays null until the host constructs the plugin.
        Instance = this;
    }

    /// <summary>Raised after the configuration was saved.</summary>
    public static event EventHandler? ConfigurationChanged;

    /// <summary>Gets the running instance.</summary>
    public static Plugin? Instance { get; private set; }

    /// <inheritdoc />
    public override string Name => "Security Notifications by TaldeRo";

    /// <inheritdoc />
    public override string Description => Localizer.T(
        "Află imediat (Telegram, e-mail, webhook, jurnalul de activitate) când ceva anormal se întâmplă pe server: atacuri asupra parolelor, conectări din locuri noi, drepturi de administrator acordate, plugin-uri și setări schimbate, ștergeri în masă, scanări, antete falsificate.",
        "Get notified instantly (Telegram, email, webhook, activity log) when something abnormal happens on the server: password attacks, sign-ins from new places, admin rights granted, plugins and settings changed, mass deletions, scans, spoofed headers.");

    /// <inheritdoc />
    public override Guid Id => PluginId;

    /// <summary>Gets the folder holding the plugin state.</summary>
    public string StoreDirectory => Path.Combine(DataFolderPath, "state");

    /// <summary>Gets the folder holding the geolocation databases.</summary>
    public string GeoDirectory => Path.Combine(DataFolderPath, "geoip");

    /// <inheritdoc />
    public override void UpdateConfiguration(BasePluginConfiguration configuration)
    {
        // The base call saves first, so handlers of ConfigurationChanged always read the settings
        // just stored, never the previous ones.
        base.UpdateConfiguration(configuration);
        // The event is static, so subscribers must unsubscribe themselves; a handler that throws
        // here propagates out of the save.
        ConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public IEnumerable<PluginPageInfo> GetPages()
    {
        // Each page is addressed by its Name, so the HTML page must load its script under
        // "securitynotificationsjs" and the license page under "securitynotificationslicensejs";
        // renaming one breaks the link.
        return
        [
            new PluginPageInfo
            {
                // The two entries without a DisplayName serve only scripts and are never listed in
                // a menu.
                Name = "securitynotifications",
                DisplayName = Localizer.T("Notificări de securitate", "Security Notifications"),
                EmbeddedResourcePath = "SecurityNotifications.Configuration.securitynotifications.html",
                EnableInMainMenu = true,
                MenuIcon = "shield",
            },
            new PluginPageInfo
            {
                Name = "securitynotificationsjs",
                EmbeddedResourcePath = "SecurityNotifications.Configuration.securitynotifications.js",
            },
            new PluginPageInfo
            {
                Name = "securitynotificationslicense",
                DisplayName = Localizer.T("Licență", "License"),
                EmbeddedResourcePath = "SecurityNotifications.Configuration.securitynotificationslicense.html",
                EnableInMainMenu = false,
            },
            new PluginPageInfo
            {
                Name = "securitynotificationslicensejs",
                EmbeddedResourcePath = "SecurityNotifications.Configuration.securitynotificationslicense.js",
            },
        ];
    }
}

/// <summary>
/// Configuration persisted by Jellyfin (Dashboard > Plugins) under the
/// standard configurations directory.
/// </summary>
public class PluginConfiguration : BasePluginConfiguration
{
    /// <summary>Master switch.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Rule identifiers that do not raise findings.</summary>
    public string[] DisabledRules { get; set; } = [];

    /// <summary>Whether the rule is not listed among the disabled ones, ignoring case.</summary>
    /// <param name="rule">Rule identifier.</param>
    /// <returns>True when the rule is enabled.</returns>
    public bool IsRuleEnabled(string rule)
    {
        // Matching ignores case, so "BruteForce" and "bruteforce" both disable the same rule; an
        // empty list leaves every rule enabled.
        return !((ReadOnlySpan<string>)DisabledRules).Contains(rule, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Failed sign-ins from one IP before a brute-force finding is raised.
    /// </summary>
    public int BruteForceFailures { get; set; } = 10;

    /// <summary>Time window for failed sign-in counting, in minutes.</summary>
    public int BruteForceWindowMinutes { get; set; } = 10;

    /// <summary>Distinct accounts attempted by one IP before a spraying finding is raised.</summary>
    public int SprayingAccounts { get; set; } = 4;

    /// <summary>Time window for account spraying detection, in minutes.</summary>
    public int SprayingWindowMinutes { get; set; } = 30;

    /// <summary>Failed sign-ins for one account after which a success is reported.</summary>
    public int SuccessAfterFailures { get; set; } = 5;

    /// <summary>Speed above which two sign-ins are impossible travel, in km/h.</summary>
    public int ImpossibleTravelKmh { get; set; } = 900;

    /// <summary>Days of absence from a country after which a return counts as new.</summary>
    public int NewCountryDays { get; set; } = 90;

    /// <summary>Start of normal administration hours, 0-23.</summary>
    public int AdminHoursFrom { get; set; } = 7;

    /// <summary>End of normal administration hours, 0-24.</summary>
    public int AdminHoursTo { get; set; } = 24;

    /// <summary>Item removals from one account before mass deletion is reported.</summary>
    public int MassDeletionItems { get; set; } = 50;

    /// <summary>Time window for mass deletion counting, in minutes.</summary>
    public int MassDeletionWindowMinutes { get; set; } = 10;

    /// <summary>Distinct public addresses using one account before sharing is reported.</summary>
    public int SharedAccountIps { get; set; } = 5;

    /// <summary>Not-found responses from one IP before a scanning report.</summary>
    public int ProbeErrors { get; set; } = 30;

    /// <summary>Time window for scan detection, in minutes.</summary>
    public int ProbeWindowMinutes { get; set; } = 5;

    /// <summary>Trusted networks.</summary>
    public string TrustedNetworks { get; set; } = string.Empty;

    /// <summary>Whether community address lists are used.</summary>
    public bool UseThreatLists { get; set; } = true;

    /// <summary>Geolocation source: "dbip" or "maxmind".</summary>
    public string GeoSource { get; set; } = "dbip";

    /// <summary>MaxMind account id, when that source is used.</summary>
    public string MaxMindAccountId { get; set; } = string.Empty;

    /// <summary>Minutes during which an identical finding is not repeated.</summary>
    public int RepeatMinutes { get; set; } = 60;

    /// <summary>Whether the quiet window is observed.</summary>
    public bool QuietHoursEnabled { get; set; }

    /// <summary>Start of the quiet window, hour 0-23.</summary>
    public int QuietFrom { get; set; } = 23;

    /// <summary>End of the quiet window; lower than the start when the window crosses midnight.</summary>
    public int QuietTo { get; set; } = 7;

    /// <summary>Local time, hour 0-23, at which the daily digest of recent findings is sent.</summary>
    public int DigestHour { get; set; } = 8;

    /// <summary>Whether the daily digest is sent.</summary>
    public bool DailyDigest { get; set; }

    /// <summary>Telegram chat identifier.</summary>
    public string TelegramChatId { get; set; } = string.Empty;

    /// <summary>Whether findings are sent to Telegram.</summary>
    public bool TelegramEnabled { get; set; }

    /// <summary>Lowest severity sent to Telegram.</summary>
    public Severity TelegramMinSeverity { get; set; } = Severity.Medium;

    /// <summary>Whether findings are sent by e-mail.</summary>
    public bool EmailEnabled { get; set; }

    /// <summary>Whether the registered e-mail settings are used instead of the settings below.</summary>
    public bool EmailUseRegistration { get; set; } = true;

    /// <summary>E-mail recipient addresses, comma separated.</summary>
    public string EmailTo { get; set; } = string.Empty;

    /// <summary>SMTP server host.</summary>
    public string SmtpHost { get; set; } = string.Empty;

    /// <summary>SMTP server port.</summary>
    public int SmtpPort { get; set; } = 587;

    /// <summary>SMTP account user name.</summary>
    public string SmtpUser { get; set; } = string.Empty;

    /// <summary>True to connect with STARTTLS.</summary>
    public bool SmtpStartTls { get; set; } = true;

    /// <summary>Sender address shown in the e-mail.</summary>
    public string SmtpFrom { get; set; } = string.Empty;

    /// <summary>Lowest severity sent by e-mail.</summary>
    public Severity EmailMinSeverity { get; set; } = Severity.High;

    /// <summary>Whether findings are written to the built-in activity log.</summary>
    public bool ActivityLogEnabled { get; set; } = true;

    /// <summary>Lowest severity recorded in the activity log.</summary>
    public Severity ActivityLogMinSeverity { get; set; } = Severity.Medium;

    /// <summary>Whether findings are sent to a URL.</summary>
    public bool WebhookEnabled { get; set; }

    /// <summary>Whether the URL may point into the local network.</summary>
    public bool WebhookAllowLan { get; set; }

    /// <summary>Destination format: "discord", "slack" or "generic".</summary>
    public string WebhookFormat { get; set; } = "discord";

    /// <summary>Lowest severity sent to the URL.</summary>
    public Severity WebhookMinSeverity { get; set; } = Severity.Medium;

    /// <summary>Largest number of findings kept in the history.</summary>
    public int HistoryLimit { get; set; } = 5000;

    /// <summary>True when the server sits behind its own proxy.</summary>
    public bool BehindOwnProxy { get; set; }
}
