/*
 * Lists the event categories the plugin distinguishes, from login and account activity through
 * plugin and configuration changes to request-level indicators.
 */
namespace SecurityNotifications.Core;

/// <summary>The kinds of things we understand.</summary>
public enum EventKind
{
    LoginFailed,
    LoginSucceeded,
    UserLockedOut,
    UserCreated,
    UserDeleted,
    PasswordChanged,
    PolicyChanged,
    ApiKeyCreated,
    ApiKeyDeleted,
    PluginInstalled,
    PluginUpdated,
    PluginUninstalled,
    PluginRepositoryAdded,
    ConfigChanged,
    ItemRemoved,
    SessionStarted,
    HttpRequest,
    ServerOutdated,
    BackdoorIndicator,
    SpoofedHeaders,
    PasswordResetUsed,
}
