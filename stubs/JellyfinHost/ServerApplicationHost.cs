// Stand-in for Jellyfin's IServerApplicationHost: the server's id, name and version.
using System.Net;
using MediaBrowser.Common;
using MediaBrowser.Controller;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace JellyfinHost;

public sealed class ServerApplicationHost : IServerApplicationHost
{
    public ServerApplicationHost(ApplicationPaths paths, Version? version)
    {
        // The id is kept in the data folder, so it stays the same across restarts.
        var file = Path.Combine(paths.DataPath, "system.id");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(paths.DataPath);
            File.WriteAllText(file, Guid.NewGuid().ToString("N"));
        }

        SystemId = File.ReadAllText(file).Trim();
        ApplicationVersion = version ?? typeof(IServerApplicationHost).Assembly.GetName().Version!;
    }

    public event EventHandler? HasPendingRestartChanged { add { } remove { } }

    public string SystemId { get; }

    public Version ApplicationVersion { get; }

    public string FriendlyName => "Jellyfin stand-in";

    public string Name => "Jellyfin Server";

    public string ApplicationVersionString => ApplicationVersion.ToString(3);

    public string ApplicationUserAgent => Name + "/" + ApplicationVersionString;

    public string ApplicationUserAgentAddress => "http://localhost";

    /// <summary>
    /// Fixed at true, whereas Jellyfin reports false until its startup has finished.
    /// </summary>
    public bool CoreStartupHasCompleted => true;

    /// <summary>
    /// Fixed ports and no HTTPS here; Jellyfin reads these from its network configuration.
    /// </summary>
    public int HttpPort => 8096;

    public int HttpsPort => 8920;

    public bool ListenWithHttps => false;

    public string RestoreBackupPath { get; set; } = string.Empty;

    public bool HasPendingRestart => false;

    public bool ShouldRestart { get; set; }

    public IServiceProvider ServiceProvider { get; set; } = null!;

    /// <summary>
    /// The URL builders throw NotSupportedException, whereas Jellyfin returns an address for the
    /// request, remote address or host name.
    /// </summary>
    public string GetSmartApiUrl(HttpRequest request) => throw new NotSupportedException();

    public string GetSmartApiUrl(IPAddress remoteAddr) => throw new NotSupportedException();

    public string GetSmartApiUrl(string hostname) => throw new NotSupportedException();

    public string GetApiUrlForLocalAccess(IPAddress? ipAddress = null, bool allowHttps = true) => throw new NotSupportedException();

    public string GetLocalApiUrl(string hostname, string? scheme = null, int? port = null) => throw new NotSupportedException();

    public string ExpandVirtualPath(string path) => path;

    public string ReverseVirtualPath(string path) => path;

    public IEnumerable<System.Reflection.Assembly> GetApiPluginAssemblies() => [typeof(SecurityNotifications.Plugin).Assembly];

    public void NotifyPendingRestart()
    {
    }

    public IReadOnlyCollection<T> GetExports<T>(bool manageLifetime = true) => throw new NotSupportedException();

    public IReadOnlyCollection<T> GetExports<T>(CreationDelegateFactory defaultFunc, bool manageLifetime = true) => throw new NotSupportedException();

    public IEnumerable<Type> GetExportTypes<T>() => throw new NotSupportedException();

    public T Resolve<T>() => ServiceProvider.GetRequiredService<T>();

    public void Init(IServiceCollection serviceCollection) => throw new NotSupportedException();
}
