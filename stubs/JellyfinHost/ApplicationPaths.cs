// Stand-in for Jellyfin's IApplicationPaths: every folder under one data folder.
using MediaBrowser.Common.Configuration;

namespace JellyfinHost;

public sealed class ApplicationPaths(string data) : IApplicationPaths
{
    public string ProgramDataPath { get; } = Path.GetFullPath(data);

    public string WebPath => Path.Combine(AppContext.BaseDirectory, "web");

    public string ProgramSystemPath => AppContext.BaseDirectory;

    public string DataPath => Path.Combine(ProgramDataPath, "data");

    public string ImageCachePath => Path.Combine(CachePath, "images");

    public string PluginsPath => Path.Combine(ProgramDataPath, "plugins");

    public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");

    public string LogDirectoryPath => Path.Combine(ProgramDataPath, "log");

    public string ConfigurationDirectoryPath => Path.Combine(ProgramDataPath, "config");

    public string SystemConfigurationFilePath => Path.Combine(ConfigurationDirectoryPath, "system.xml");

    public string CachePath => Path.Combine(ProgramDataPath, "cache");

    public string TempDirectory => Path.Combine(CachePath, "temp");

    public string VirtualDataPath => "%AppDataPath%";

    public string TrickplayPath => Path.Combine(DataPath, "trickplay");

    public string BackupPath => Path.Combine(DataPath, "backups");

    public void MakeSanityCheckOrThrow()
    {
        foreach (var path in new[] { DataPath, PluginConfigurationsPath, LogDirectoryPath, ConfigurationDirectoryPath, CachePath })
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Only creates the folder; markerName and recursive are ignored, so no marker file is written
    /// or checked as Jellyfin does.
    /// </summary>
    public void CreateAndCheckMarker(string path, string markerName, bool recursive = false) => Directory.CreateDirectory(path);
}
