/*
 * Checks that untrusted text loses control and invisible characters and is cut to length. It also
 * checks that the localizer picks the text for the server's UI language.
 */
using JellyfinHost;
using SecurityNotifications.Core;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Tests;

public class TextTests
{
    [Fact]
    public void UntrustedTextLosesControlAndInvisibleCharacters()
    {
        Assert.Equal("adminevil.exe", Untrusted.Clean("admin\u202Eevil\u200B.exe", 100));
        Assert.Equal("ab", Untrusted.Clean("a\r\nb", 100));
        // CleanText keeps a line break as a bare newline but drops other control characters, such
        // as the bell.
        Assert.Equal("a\nb", Untrusted.CleanText("a\r\nb\u0007", 100));
        Assert.Equal("abc", Untrusted.Clean("abcdef", 3));
        Assert.Null(Untrusted.Clean(null, 10));

        var e = new SecurityEvent { UserName = "x\ny", DeviceName = null, GrantedRights = ["r\u200Bight"] };
        Untrusted.Sanitize(e);
        Assert.Equal(("xy", null, "right"), (e.UserName, e.DeviceName, e.GrantedRights[0]));
    }

    [Fact]
    public void LocalizerFollowsTheServerUiCulture()
    {
        var configuration = new ConfigurationManager(new ApplicationPaths(Temp.Folder()), new XmlSerializer());
        Localizer.Use(configuration);
        try
        {
            configuration.Configuration.UICulture = "ro-RO";
            Assert.Equal("ro", Localizer.T("ro", "en"));
            configuration.Configuration.UICulture = "ro";
            Assert.Equal("ro", Localizer.T("ro", "en"));
            configuration.Configuration.UICulture = "rof";
            // "rof" is not Romanian, so the language is matched as a whole code and not by prefix.
            Assert.Equal("en", Localizer.T("ro", "en"));
        }
        finally
        {
            // Localizer reads the culture from this configuration at each call, so it is set back
            // to en-US for later tests.
            configuration.Configuration.UICulture = "en-US";
        }
    }
}
