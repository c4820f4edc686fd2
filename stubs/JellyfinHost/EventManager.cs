// Stand-in for Jellyfin's IEventManager: publishes to the registered IEventConsumer<T> in a new
// scope, as Jellyfin does.
using MediaBrowser.Controller.Events;
using Microsoft.Extensions.DependencyInjection;

namespace JellyfinHost;

public sealed class EventManager(IServiceProvider services) : IEventManager
{
    public void Publish<T>(T eventArgs)
        where T : EventArgs => PublishAsync(eventArgs).GetAwaiter().GetResult();

    public async Task PublishAsync<T>(T eventArgs)
        where T : EventArgs
    {
        using var scope = services.CreateScope();
        foreach (var consumer in scope.ServiceProvider.GetServices<IEventConsumer<T>>())
        {
            await consumer.OnEvent(eventArgs).ConfigureAwait(false);
        }
    }
}
