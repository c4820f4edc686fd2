using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using JellyfinHost;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Events.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SecurityNotifications.Jellyfin;
using SecurityNotifications.Licensing;

namespace SecurityNotifications.Tests;

public class HostStartTests
{
    [Fact]
    public async Task PluginStartsInTheStandInHostBehindTheRefusedLicence()
    {
        // The variable is process-wide and other tests set it, so it is cleared before the start
        // and again in finally.
        Environment.SetEnvironmentVariable("SECURITYNOTIFICATIONS_LICENSE_URL", null);
        var data = Temp.Folder();
        await using var app = StandInHost.Build(["--urls", "http://127.0.0.1:0", "--data", data]);
        await app.StartAsync();
        try
        {
            var hosted = app.Services.GetServices<IHostedService>().ToList();
            Assert.Contains(hosted, s => s is LicenseEntryPoint);
            Assert.Contains(hosted, s => s is SecurityHost);
            // The consumer is resolved from a new scope.
            Assert.NotNull(app.Services.CreateScope().ServiceProvider.GetService<IEventConsumer<AuthenticationResultEventArgs>>());
            Assert.NotNull(SecurityHost.Instance);

            using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
            var status = await http.GetFromJsonAsync<JsonElement>("/SecurityNotifications/Status");
            Assert.False(status.GetProperty("Licensed").GetBoolean());
            Assert.Contains(LicenseServer.Reason, status.GetProperty("LicenseReason").GetString());

            // A test send needs full use, so it is refused while the licence is refused.
            var test = await http.PostAsJsonAsync("/SecurityNotifications/Test", new { Channel = "activity" });
            Assert.Equal(HttpStatusCode.Forbidden, test.StatusCode);
            Assert.Contains(LicenseServer.Reason, await test.Content.ReadAsStringAsync());
        }
        finally
        {
            await app.StopAsync();
            Environment.SetEnvironmentVariable("SECURITYNOTIFICATIONS_LICENSE_URL", null);
        }
    }
}
