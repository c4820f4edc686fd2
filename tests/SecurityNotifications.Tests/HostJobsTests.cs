using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using JellyfinHost;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Users;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SecurityNotifications.Core;
using SecurityNotifications.Jellyfin;
using SecurityNotifications.Platform;

namespace SecurityNotifications.Tests;

/// <summary>
/// The jobs as the stand-in host runs them, from its routes through the plugin's middleware,
/// consumers and SecurityHost, into a licensed dispatcher wired as SecurityHost wires it.
/// </summary>
public sealed class HostJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Written into the host's Tor list and later sent as a forwarded client address.
    /// </summary>
    private const string TorExit = "185.220.101.7";

    // R7 looks addresses up in the host's own threat lists.
    private readonly Wiring _wiring = new(ip => SecurityHost.Instance?.Threats.Match(ip));
    /// <summary>
    /// Set in InitializeAsync, which runs before each test.
    /// </summary>
    private WebApplication _app = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port, and the bound address is read back from
        // _app.Urls.
        _app = StandInHost.Build(["--urls", "http://127.0.0.1:0", "--data", Temp.Folder()]);
        Directory.CreateDirectory(Plugin.Instance!.GeoDirectory);
        await File.WriteAllTextAsync(Path.Combine(Plugin.Instance.GeoDirectory, "tor-exits.txt"), TorExit + "\n");
        await _app.StartAsync();
        // Tests begin behind the licence check: the host's dispatcher is swapped for a licensed one.
        typeof(SecurityHost).GetProperty(nameof(SecurityHost.Dispatcher))!.SetValue(SecurityHost.Instance, _wiring.Dispatcher);
        _http = new HttpClient { BaseAddress = new Uri(_app.Urls.First()) };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Environment variables are process-wide, so this one is cleared for the tests that
        // follow.
        Environment.SetEnvironmentVariable("SECURITYNOTIFICATIONS_LICENSE_URL", null);
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms intervals, about five seconds, for an alert of the rule whose
    /// title contains the text. On timeout it fails and lists every stored alert.
    /// </summary>
    private async Task<Alert> Expect(string rule, string titlePart)
    {
        for (var i = 0; i < 100; i++)
        {
            if (_wiring.Store.Snapshot().FirstOrDefault(a => a.Rule == rule && a.Title.Contains(titlePart, StringComparison.Ordinal)) is { } found)
            {
                return found;
            }

            await Task.Delay(50);
        }

        throw new Xunit.Sdk.XunitException($"No {rule} alert with \"{titlePart}\"; history: " + string.Join(" | ", _wiring.Store.Snapshot().Select(a => a.Rule + " " + a.Title)));
    }

    private Task<HttpResponseMessage> SignIn(string user, string password, string? forwardedFor = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/Users/AuthenticateByName") { Content = JsonContent.Create(new { Username = user, Pw = password }) };
        // A client that repeats a key in its Authorization header is still counted.
        request.Headers.TryAddWithoutValidation("Authorization", "MediaBrowser Client=\"Bot\", Client=\"Bot 2\", Device=\"Box\", DeviceId=\"dev1\"");
        // When given, the header carries a forwarded client chain, which the host only trusts from
        // a known proxy.
        if (forwardedFor is not null)
        {
            request.Headers.Add("X-Forwarded-For", forwardedFor);
        }

        return _http.SendAsync(request);
    }

    [Fact]
    public async Task SignInAttackIsDetected()
    {
        // With both thresholds at 3, three failures raise R1, and a success after them raises R3.
        _wiring.Settings.BruteForceFailures = 3;
        _wiring.Settings.SuccessAfterFailures = 3;
        for (var i = 0; i < 3; i++)
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await SignIn("admin", "wrong")).StatusCode);
        }

        var r1 = await Expect("R1", "Brute-force attack from 127.0.0.1");
        // The device label joins Device with the first of the repeated Client values.
        Assert.Equal("Box · Bot", r1.Device);
        Assert.Equal(HttpStatusCode.OK, (await SignIn("admin", "admin")).StatusCode);
        await Expect("R3", "after 3 wrong passwords: admin");

        // Three wrong passwords on a new account get it locked, which is reported as R4.
        await _http.PostAsJsonAsync("/Users/New", new { Name = "bob", Password = "pw" });
        for (var i = 0; i < 3; i++)
        {
            await SignIn("bob", "nope");
        }

        await Expect("R4", "Account locked: bob");
    }

    [Fact]
    public async Task AccountsPluginsSettingsDeletionsAndResetsAreReported()
    {
        // The Id from the creation response addresses the policy, password and delete routes.
        var created = await (await _http.PostAsJsonAsync("/Users/New", new { Name = "carol", Password = "pw" })).Content.ReadFromJsonAsync<JsonElement>();
        var id = created.GetProperty("Id").GetString();
        // Granting administrator rights is Critical, and a later password change on that account
        // is High and flags it as an administrator.
        await _http.PostAsJsonAsync($"/Users/{id}/Policy", new { IsAdministrator = true, AuthenticationProviderId = "a", PasswordResetProviderId = "b" });
        Assert.Equal(Severity.Critical, (await Expect("R8", "carol became an administrator")).Severity);
        await _http.PostAsJsonAsync($"/Users/{id}/Password", new { NewPw = "new" });
        Assert.Equal(Severity.High, (await Expect("R9", "Password changed: carol (administrator)")).Severity);
        await _http.DeleteAsync($"/Users/{id}");
        await Expect("R9", "Account deleted: carol");

        // Posting the same package with a newer version is reported as an update, not as a second
        // install.
        await _http.PostAsync("/Packages/Installed/Shady?version=1.0.0", null);
        await Expect("R11", "Plugin installed: Shady 1.0.0");
        await _http.PostAsync("/Packages/Installed/Shady?version=1.1.0", null);
        await Expect("R11", "Plugin updated: Shady 1.1.0");
        await _http.DeleteAsync("/Plugins/Shady");
        await Expect("R11", "Plugin uninstalled: Shady");
        await _http.PostAsJsonAsync("/Repositories", new[] { new { Name = "x", Url = "https://repo.example/manifest.json", Enabled = true } });
        Assert.Contains("https://repo.example/manifest.json", (await Expect("R11", "Plugin repository added")).Detail, StringComparison.Ordinal);

        // The detail shows the old and new value of remote access.
        await _http.PostAsJsonAsync("/System/Configuration/network", new { EnableRemoteAccess = false });
        Assert.Equal("Remote access: on → off", (await Expect("R12", "Security setting changed")).Detail);

        // Lowered so that five single-item deletions reach the mass-deletion threshold.
        _wiring.Settings.MassDeletionItems = 5;
        for (var i = 0; i < 5; i++)
        {
            await _http.DeleteAsync($"/Items?path=/media/movies/Film{i}.mkv");
        }

        Assert.Contains("Film0", (await Expect("R13", "Mass deletion: 5 items")).Detail, StringComparison.Ordinal);

        await _http.PostAsJsonAsync("/Users/ForgotPassword", new { EnteredUsername = "admin" });
        Assert.Contains("Password reset requested from 127.0.0.1", (await Expect("R20", "Forgot password")).Detail, StringComparison.Ordinal);

        var spoofed = new HttpRequestMessage(HttpMethod.Get, "/System/ActivityLogEntries");
        spoofed.Headers.Add("X-Forwarded-For", "127.0.0.1");
        await _http.SendAsync(spoofed);
        await Expect("R19", "Spoofed proxy headers from 127.0.0.1");
    }

    [Fact]
    public async Task PolicySavedWithEmptyProviderIdsKeepsTheServersProviders()
    {
        // Works on the host's user manager directly, without HTTP.
        var users = _app.Services.GetRequiredService<IUserManager>();
        var user = await users.CreateUser("erin", new UserPolicy { AuthenticationProviderId = string.Empty, PasswordResetProviderId = string.Empty });
        var assigned = users.GetUserPolicy(user);
        // Empty provider ids at creation are replaced with the server's providers.
        Assert.False(string.IsNullOrEmpty(assigned.AuthenticationProviderId) || string.IsNullOrEmpty(assigned.PasswordResetProviderId));

        // Saving with empty ids changes the other fields but keeps the assigned providers.
        users.UpdateUserPolicy(user.Id, new UserPolicy { EnableMediaPlayback = false, AuthenticationProviderId = string.Empty, PasswordResetProviderId = string.Empty });
        var saved = users.GetUserPolicy(user);
        Assert.Equal((false, assigned.AuthenticationProviderId, assigned.PasswordResetProviderId), (saved.EnableMediaPlayback, saved.AuthenticationProviderId, saved.PasswordResetProviderId));
    }

    [Fact]
    public async Task ClientsBehindAKnownProxyAreSeenByTheirOwnAddress()
    {
        // Once loopback is a known proxy, the host takes the Tor exit, the first address in the
        // header, as the client instead of 10.0.0.1. That sign-in then raises R7 with the Tor
        // address.
        await _http.PostAsJsonAsync("/System/Configuration/network", new { KnownProxies = new[] { "127.0.0.1" } });
        Assert.Equal(HttpStatusCode.OK, (await SignIn("admin", "admin", TorExit + ", 10.0.0.1")).StatusCode);
        Assert.Equal(TorExit, (await Expect("R7", "Sign-in from Tor: admin")).Ip);

        // A peer that is not a known proxy keeps its own address, and its header is spoofed.
        using var other = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = async (context, token) =>
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
                await socket.ConnectAsync(context.DnsEndPoint, token);
                return new NetworkStream(socket, ownsSocket: true);
            },
        }) { BaseAddress = _http.BaseAddress };
        var spoofed = new HttpRequestMessage(HttpMethod.Post, "/Users/ForgotPassword") { Content = JsonContent.Create(new { EnteredUsername = "admin" }) };
        spoofed.Headers.Add("X-Forwarded-For", TorExit);
        await other.SendAsync(spoofed);
        await Expect("R19", "Spoofed proxy headers from 127.0.0.2");
        // The forgot-password alert also uses the peer address, not the forwarded one.
        Assert.Contains("requested from 127.0.0.2", (await Expect("R20", "Forgot password")).Detail, StringComparison.Ordinal);
    }

    [Fact]
    public async Task SessionResumedByADisabledAccountIsReported()
    {
        // The account signs in and is then disabled, and its earlier token is reused for the
        // capabilities report.
        var created = await (await _http.PostAsJsonAsync("/Users/New", new { Name = "dave", Password = "pw" })).Content.ReadFromJsonAsync<JsonElement>();
        var signedIn = await (await SignIn("dave", "pw")).Content.ReadFromJsonAsync<JsonElement>();
        await _http.PostAsJsonAsync($"/Users/{created.GetProperty("Id").GetString()}/Policy", new { IsDisabled = true, AuthenticationProviderId = "a", PasswordResetProviderId = "b" });

        var report = new HttpRequestMessage(HttpMethod.Post, "/Sessions/Capabilities/Full");
        report.Headers.Add("X-Emby-Token", signedIn.GetProperty("AccessToken").GetString());
        // The host still answers 204, and the plugin reports the disabled account's session.
        Assert.Equal(HttpStatusCode.NoContent, (await _http.SendAsync(report)).StatusCode);
        await Expect("R17", "Session of a disabled account: dave");
    }
}
