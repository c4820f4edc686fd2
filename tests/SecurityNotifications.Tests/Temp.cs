/*
 * Turns off parallel test runs in this assembly, and Folder gives each caller a new empty folder
 * under the system temp directory.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecurityNotifications.Tests;

internal static class Temp
{
    public static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "sn-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
