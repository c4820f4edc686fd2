/*
 * Checks that every page the plugin lists is an embedded resource, and that each HTML page's
 * data-controller names the page's script. A page named "settings" must declare
 * "__plugin/settingsjs", and that name must itself be a listed page.
 */
using System.Text.RegularExpressions;
using JellyfinHost;

namespace SecurityNotifications.Tests;

public class PagesTests
{
    [Fact]
    public void EveryPageIsEmbeddedAndEachHtmlPageNamesItsScript()
    {
        var plugin = new Plugin(new ApplicationPaths(Temp.Folder()), new XmlSerializer());
        var pages = plugin.GetPages().ToList();
        var names = pages.Select(p => p.Name).ToHashSet();
        foreach (var page in pages)
        {
            using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
            Assert.True(stream is not null, page.EmbeddedResourcePath + " is not embedded");
            if (page.EmbeddedResourcePath.EndsWith(".html", StringComparison.Ordinal))
            {
                var html = new StreamReader(stream!).ReadToEnd();
                // Group 1 is empty when the attribute is absent, which then fails the next assert.
                var controller = Regex.Match(html, "data-controller=\"__plugin/([^\"]+)\"").Groups[1].Value;
                Assert.Equal(page.Name + "js", controller);
                Assert.Contains(controller, names);
            }
        }
    }
}
