/*
 * Registers the plugin's services with the host's dependency injection container: two hosted
 * background services, scoped consumers for the Jellyfin authentication, session, user and plugin
 * events the plugin watches, and a transient startup filter. RegisterServices only adds
 * registrations and builds nothing itself.
 */
using MediaBrowser.Controller;
using MediaBrowser.Controller.Events.Authentication;
using MediaBrowser.Controller.Events.Session;
using MediaBrowser.Controller.Events.Updates;
using MediaBrowser.Controller.Plugins;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using SecurityNotifications.Jellyfin;
using SecurityNotifications.Licensing;

namespace SecurityNotifications;

/// <summary>
/// Registers the background services, the event consumers and the startup filter.
/// </summary>
public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
{
    /// <inheritdoc />
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        // The generic host starts hosted services in registration order, so LicenseEntryPoint is
        // started before SecurityHost.
        serviceCollection.AddHostedService<LicenseEntryPoint>();
        serviceCollection.AddHostedService<SecurityHost>();

        // Scoped lifetime gives each resolution scope its own consumer instance, so state kept in
        // a consumer's fields does not outlast that scope.
        serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<AuthenticationResultEventArgs>, LoginConsumer>();
        serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<SessionStartedEventArgs>, SessionStartedConsumer>();
        // The global:: prefix is needed because, inside namespace SecurityNotifications, a bare
        // Jellyfin would resolve to SecurityNotifications.Jellyfin first.
        serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<global::Jellyfin.Data.Events.Users.UserCreatedEventArgs>, UserCreatedConsumer>();
        serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<global::Jellyfin.Data.Events.Users.UserUpdatedEventArgs>, UserUpdatedConsumer>();
        serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<global::Jellyfin.Data.Events.Users.UserDeletedEventArgs>, UserDeletedConsumer>();
        serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<global::Jellyfin.Data.Events.Users.UserPasswordChangedEventArgs>, PasswordChangedConsumer>();
        serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<global::Jellyfin.Data.Events.Users.UserLockedOutEventArgs>, LockedOutConsumer>();
        serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<PluginInstalledEventArgs>, PluginInstalledConsumer>();
        serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<PluginUpdatedEventArgs>, PluginUpdatedConsumer>();
        serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<PluginUninstalledEventArgs>, PluginUninstalledConsumer>();

        // ASP.NET Core applies each registered IStartupFilter when it builds the request pipeline,
        // so this filter can wrap the app's own pipeline setup.
        serviceCollection.AddTransient<IStartupFilter, SecurityStartupFilter>();
    }
}
