// Stand-in for Jellyfin's ILibraryManager: only the ItemRemoved event, which the plugin subscribes
// to; every other member of the large interface throws NotSupportedException.
using System.Reflection;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;

namespace JellyfinHost;

public class LibraryManager : DispatchProxy
{
    private EventHandler<ItemChangeEventArgs>? _itemRemoved;

    public static ILibraryManager Create() => Create<ILibraryManager, LibraryManager>();

    /// <summary>Raises ItemRemoved as Jellyfin does after an item was deleted.</summary>
    public static void RemoveItem(ILibraryManager library, BaseItem item) =>
        ((LibraryManager)(object)library)._itemRemoved?.Invoke(library, new ItemChangeEventArgs { Item = item });

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        switch (targetMethod?.Name)
        {
            case "add_ItemRemoved":
                _itemRemoved += (EventHandler<ItemChangeEventArgs>)args![0]!;
                return null;
            case "remove_ItemRemoved":
                _itemRemoved -= (EventHandler<ItemChangeEventArgs>)args![0]!;
                return null;
            case { } name when name.StartsWith("add_", StringComparison.Ordinal) || name.StartsWith("remove_", StringComparison.Ordinal):
                return null;
            default:
                throw new NotSupportedException(targetMethod?.Name);
        }
    }
}
