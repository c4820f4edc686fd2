// Stand-in for Jellyfin's IServerConfigurationManager: the server configuration and the "network"
// configuration, saved as XML in the data folder, raising the update events when saved.
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Configuration;

namespace JellyfinHost;

public sealed class ConfigurationManager : IServerConfigurationManager
{
    private const string NetworkKey = "network";

    private readonly ApplicationPaths _paths;
    private readonly XmlSerializer _xml;
    private NetworkConfiguration _network;

    public ConfigurationManager(ApplicationPaths paths, XmlSerializer xml)
    {
        _paths = paths;
        _xml = xml;
        Configuration = Read<ServerConfiguration>(paths.SystemConfigurationFilePath) ?? new ServerConfiguration();
        _network = Read<NetworkConfiguration>(NetworkFile) ?? new NetworkConfiguration();
    }

    public event EventHandler<EventArgs>? ConfigurationUpdated;

    public event EventHandler<ConfigurationUpdateEventArgs>? NamedConfigurationUpdating;

    public event EventHandler<ConfigurationUpdateEventArgs>? NamedConfigurationUpdated;

    public ServerConfiguration Configuration { get; private set; }

    public IServerApplicationPaths ApplicationPaths => throw new NotSupportedException();

    public IApplicationPaths CommonApplicationPaths => _paths;

    public BaseApplicationConfiguration CommonConfiguration => Configuration;

    private string NetworkFile => Path.Combine(_paths.ConfigurationDirectoryPath, NetworkKey + ".xml");

    public void SaveConfiguration()
    {
        _xml.SerializeToFile(Configuration, _paths.SystemConfigurationFilePath);
        ConfigurationUpdated?.Invoke(this, EventArgs.Empty);
    }

    public void ReplaceConfiguration(BaseApplicationConfiguration newConfiguration)
    {
        Configuration = (ServerConfiguration)newConfiguration;
        SaveConfiguration();
    }

    /// <summary>
    /// Only the "network" key is known; any other key throws, whereas Jellyfin resolves every
    /// registered named configuration.
    /// </summary>
    public object GetConfiguration(string key) => key.Equals(NetworkKey, StringComparison.OrdinalIgnoreCase)
        ? _network
        : throw new NotSupportedException("No configuration named " + key);

    public Type GetConfigurationType(string key) => GetConfiguration(key).GetType();

    /// <summary>
    /// The key is ignored, and any object is saved as the network configuration with events naming
    /// "network". An object of another type throws InvalidCastException, whereas Jellyfin saves it
    /// under its key.
    /// </summary>
    public void SaveConfiguration(string key, object configuration)
    {
        var network = (NetworkConfiguration)configuration;
        NamedConfigurationUpdating?.Invoke(this, new ConfigurationUpdateEventArgs(NetworkKey, network));
        _xml.SerializeToFile(network, NetworkFile);
        _network = network;
        NamedConfigurationUpdated?.Invoke(this, new ConfigurationUpdateEventArgs(NetworkKey, network));
    }

    public void RegisterConfiguration<T>()
        where T : IConfigurationFactory => throw new NotSupportedException();

    public ConfigurationStore[] GetConfigurationStores() => throw new NotSupportedException();

    public void AddParts(IEnumerable<IConfigurationFactory> factories) => throw new NotSupportedException();

    private T? Read<T>(string file)
        where T : class => File.Exists(file) ? _xml.DeserializeFromFile(typeof(T), file) as T : null;
}
