/*
 * Turns Jellyfin server events (logins, session starts, user create/update/delete, password
 * changes, lockouts, plugin install/update/uninstall) into SecurityEvent records posted to the
 * shared SecurityHost.Instance. Each consumer first reads that static instance and does nothing
 * when it is null. User ids are converted with SecurityHost.Id before posting. Several handlers
 * route their work through host.Safe, and the plugin consumers call MarkCatalogChange before
 * posting. Every handler finishes its work synchronously and returns an already completed task.
 */
using System;
using System.Threading.Tasks;
using Jellyfin.Data.Events.Users;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Events.Authentication;
using MediaBrowser.Controller.Events.Session;
using MediaBrowser.Controller.Events.Updates;
using SecurityNotifications.Core;

namespace SecurityNotifications.Jellyfin;

public sealed class LoginConsumer : IEventConsumer<AuthenticationResultEventArgs>
{
    public Task OnEvent(AuthenticationResultEventArgs e)
    {
        var user = e.User;
        var info = e.SessionInfo;
        // An event with no User produces nothing; when a user is present, the posted Kind is
        // always LoginSucceeded.
        if (user is null) return Task.CompletedTask;
        // SessionInfo may be null, so every connection field falls back to null, and IsAdmin falls
        // back to false when the user has no Policy.
        SecurityHost.Instance?.Post(new SecurityEvent
        {
            Kind = EventKind.LoginSucceeded,
            UserId = SecurityHost.Id(user.Id), UserName = user.Name,
            IsAdmin = user.Policy?.IsAdministrator ?? false,
            Ip = info?.RemoteEndPoint, DeviceId = info?.DeviceId, DeviceName = info?.DeviceName, Client = info?.Client,
        });
        return Task.CompletedTask;
    }
}

public sealed class SessionStartedConsumer : IEventConsumer<SessionStartedEventArgs>
{
    public Task OnEvent(SessionStartedEventArgs e)
    {
        // The instance is read once into a local, so the check below and the lambda both use the
        // same host.
        var host = SecurityHost.Instance;
        var session = e.Argument;
        // Sessions with an empty UserId are dropped before IsDisabled is consulted, and only
        // sessions of users the host reports as disabled are posted.
        if (host is not null && session is not null && session.UserId != Guid.Empty)
            host.Safe(() =>
            {
                // Sesiune pornită de un utilizator dezactivat — se raportează.
                if (host.IsDisabled(session.UserId))
                    host.Post(new SecurityEvent
                    {
                        Kind = EventKind.SessionStarted,
                        UserId = SecurityHost.Id(session.UserId), UserName = session.UserName,
                        UserDisabled = true,
                        Ip = session.RemoteEndPoint, DeviceId = session.DeviceId,
                        DeviceName = session.DeviceName, Client = session.Client,
                    });
            });
        return Task.CompletedTask;
    }
}

public sealed class UserCreatedConsumer : IEventConsumer<UserCreatedEventArgs>
{
    public Task OnEvent(UserCreatedEventArgs e)
    {
        var host = SecurityHost.Instance;
        // The raw user argument goes to the host, which decides what to record.
        host?.Safe(() => host.OnUserCreated(e.Argument));
        return Task.CompletedTask;
    }
}

public sealed class UserUpdatedConsumer : IEventConsumer<UserUpdatedEventArgs>
{
    public Task OnEvent(UserUpdatedEventArgs e)
    {
        var host = SecurityHost.Instance;
        host?.Safe(() => host.OnUserUpdated(e.Argument));
        return Task.CompletedTask;
    }
}

public sealed class UserDeletedConsumer : IEventConsumer<UserDeletedEventArgs>
{
    public Task OnEvent(UserDeletedEventArgs e)
    {
        var host = SecurityHost.Instance;
        // The event's fields come straight from e.Argument, and Post is called before Forget.
        host?.Post(new SecurityEvent { Kind = EventKind.UserDeleted, UserId = SecurityHost.Id(e.Argument.Id), UserName = e.Argument.Username });
        // Ștergerea e definitivă: utilizatorul e scos și din starea ținută de host.
        host?.Forget(e.Argument.Id);
        return Task.CompletedTask;
    }
}

public sealed class PasswordChangedConsumer : IEventConsumer<UserPasswordChangedEventArgs>
{
    public Task OnEvent(UserPasswordChangedEventArgs e)
    {
        var host = SecurityHost.Instance;
        host?.Safe(() => host.Post(new SecurityEvent
        {
            Kind = EventKind.PasswordChanged,
            UserId = SecurityHost.Id(e.Argument.Id), UserName = e.Argument.Username,
            IsAdmin = host.Policy(e.Argument).IsAdministrator,
        }));
        return Task.CompletedTask;
    }
}

public sealed class LockedOutConsumer : IEventConsumer<UserLockedOutEventArgs>
{
    public Task OnEvent(UserLockedOutEventArgs e)
    {
        var host = SecurityHost.Instance;
        host?.Safe(() => host.Post(new SecurityEvent
        {
            Kind = EventKind.UserLockedOut,
            UserId = SecurityHost.Id(e.Argument.Id), UserName = e.Argument.Username,
            IsAdmin = host.Policy(e.Argument).IsAdministrator,
        }));
        return Task.CompletedTask;
    }
}

/// <summary>
/// Instalarea unui plugin: marchează schimbarea catalogului și trimite alerta.
/// </summary>
public sealed class PluginInstalledConsumer : IEventConsumer<PluginInstalledEventArgs>
{
    public Task OnEvent(PluginInstalledEventArgs e)
    {
        // The catalog change is marked before the alert is posted.
        SecurityHost.Instance?.MarkCatalogChange();
        // Name and version are joined with a space, e.g. "Foo" and "1.2" give "Foo 1.2"; with a
        // null Argument the result is a lone space.
        SecurityHost.Instance?.Post(new SecurityEvent { Kind = EventKind.PluginInstalled, Detail = e.Argument?.Name + " " + e.Argument?.Version });
        return Task.CompletedTask;
    }
}

public sealed class PluginUpdatedConsumer : IEventConsumer<PluginUpdatedEventArgs>
{
    public Task OnEvent(PluginUpdatedEventArgs e)
    {
        SecurityHost.Instance?.MarkCatalogChange();
        SecurityHost.Instance?.Post(new SecurityEvent { Kind = EventKind.PluginUpdated, Detail = e.Argument?.Name + " " + e.Argument?.Version });
        return Task.CompletedTask;
    }
}

public sealed class PluginUninstalledConsumer : IEventConsumer<PluginUninstalledEventArgs>
{
    public Task OnEvent(PluginUninstalledEventArgs e)
    {
        SecurityHost.Instance?.MarkCatalogChange();
        // Only the name is reported; a null Argument leaves Detail null.
        SecurityHost.Instance?.Post(new SecurityEvent { Kind = EventKind.PluginUninstalled, Detail = e.Argument?.Name });
        return Task.CompletedTask;
    }
}
