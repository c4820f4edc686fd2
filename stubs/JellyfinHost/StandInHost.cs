// Stand-in for the Jellyfin server's start: builds the web host, creates the plugin, registers its
// services, and serves the routes whose traffic and events the plugin watches, with Jellyfin's
// JSON and error conventions.
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Authentication;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Events.Authentication;
using MediaBrowser.Controller.Events.Session;
using MediaBrowser.Controller.Events.Updates;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Security;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Updates;
using MediaBrowser.Model.Users;
using Microsoft.Extensions.Logging.Abstractions;
using SecurityNotifications;
using Serilog;

namespace JellyfinHost;

public static partial class StandInHost
{
    public sealed record Credentials(string? Username, string? Pw);

    public sealed record NewUser(string Name, string? Password);

    public sealed record NewPassword(string? NewPw);

    public sealed record ForgotPassword(string EnteredUsername);

    public sealed record ForgotPasswordPin(string Pin);

    [GeneratedRegex("(?<key>Client|Device|DeviceId|Token)=\"(?<value>[^\"]*)\"", RegexOptions.CultureInvariant)]
    private static partial Regex AuthField();

    /// <summary>Builds the host: --data (default ./jellyfin-data), --version, --admin name:password, --urls.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var data = builder.Configuration["data"] ?? "./jellyfin-data";
        var paths = new ApplicationPaths(data);
        paths.MakeSanityCheckOrThrow();

        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.Console(outputTemplate: LogTemplate)
            .WriteTo.File(Path.Combine(paths.LogDirectoryPath, "log_.log"), rollingInterval: RollingInterval.Day, shared: true, outputTemplate: LogTemplate)
            .CreateLogger(), dispose: true);

        // Without an address of its own the plugin asks the stand-in licence server, which refuses.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SECURITYNOTIFICATIONS_LICENSE_URL")))
        {
            Environment.SetEnvironmentVariable("SECURITYNOTIFICATIONS_LICENSE_URL", LicenseServer.Start());
        }

        var version = builder.Configuration["version"] is { } v ? Version.Parse(v) : null;
        var xml = new XmlSerializer();
        var serverHost = new ServerApplicationHost(paths, version);
        var configuration = new ConfigurationManager(paths, xml);

        // As Jellyfin's plugin manager does: construct the plugin, then give it its files.
        var plugin = new Plugin(paths, xml);
        plugin.SetAttributes(typeof(Plugin).Assembly.Location, Path.Combine(paths.PluginConfigurationsPath, "SecurityNotifications"), typeof(Plugin).Assembly.GetName().Version!);

        // The Registration plugin is loaded beside this one; its bridge writes mail to a pickup folder.
        Registration.Integration.RegistrationBridge.PickupDirectory = Path.Combine(paths.ProgramDataPath, "mail");

        var services = builder.Services;
        services.AddSingleton(paths);
        services.AddSingleton<IApplicationPaths>(paths);
        services.AddSingleton<IXmlSerializer>(xml);
        services.AddSingleton<IServerApplicationHost>(serverHost);
        services.AddSingleton<IServerConfigurationManager>(configuration);
        services.AddSingleton<MediaBrowser.Common.Configuration.IConfigurationManager>(configuration);
        services.AddSingleton<IEventManager, EventManager>();
        services.AddSingleton<UserManager>();
        services.AddSingleton<IUserManager>(sp => sp.GetRequiredService<UserManager>());
        services.AddSingleton(LibraryManager.Create());
        services.AddSingleton<IAuthenticationManager, AuthenticationManager>();
        services.AddSingleton<IActivityManager, ActivityManager>();
        new PluginServiceRegistrator().RegisterServices(services, serverHost);

        services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly).AddJsonOptions(o => Json(o.JsonSerializerOptions));
        services.ConfigureHttpJsonOptions(o => Json(o.SerializerOptions));
        // Sign-in is not rebuilt: the elevation policy lets every caller through.
        services.AddAuthorization(o => o.AddPolicy("RequiresElevation", p => p.RequireAssertion(_ => true)));

        var app = builder.Build();
        serverHost.ServiceProvider = app.Services;
        // Unlike Jellyfin, whose first user comes from its startup wizard, an administrator is
        // added at every start from --admin, with admin:admin as the default. Splitting at the
        // first colon only lets the password hold colons, and a value with no colon gives an empty
        // password.
        var admin = (builder.Configuration["admin"] ?? "admin:admin").Split(':', 2);
        app.Services.GetRequiredService<UserManager>().Add(admin[0], admin.Length > 1 ? admin[1] : string.Empty, admin: true);

        app.Use(MapErrorsAsync);
        app.Use((context, next) => ForwardedClientAsync(context, next, configuration));
        app.MapControllers();
        MapPages(app, plugin);
        MapUsers(app);
        MapServer(app, configuration);
        return app;
    }

    private const string LogTemplate = "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz}] [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";

    private static void Json(JsonSerializerOptions options)
    {
        options.PropertyNamingPolicy = null;
        options.PropertyNameCaseInsensitive = true;
        options.Converters.Add(new JsonStringEnumConverter());
    }

    /// <summary>Jellyfin's mapping: ArgumentException 400, SecurityException 403, not found 404, else 500.</summary>
    private static async Task MapErrorsAsync(HttpContext context, RequestDelegate next)
    {
        try
        {
            await next(context).ConfigureAwait(false);
        }
        catch (Exception ex) when (!context.Response.HasStarted)
        {
            context.Response.StatusCode = ex switch
            {
                ArgumentException => StatusCodes.Status400BadRequest,
                SecurityException => StatusCodes.Status403Forbidden,
                FileNotFoundException or ResourceNotFoundException => StatusCodes.Status404NotFound,
                _ => StatusCodes.Status500InternalServerError,
            };
            if (context.Response.StatusCode == StatusCodes.Status500InternalServerError)
            {
                context.RequestServices.GetRequiredService<ILogger<WebApplication>>().LogError(ex, "Error processing request");
            }

            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync(ex.Message).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Jellyfin's forwarded headers: only when the peer is one of the network configuration's
    /// KnownProxies, the first address of X-Forwarded-For (else X-Real-IP) becomes the client.
    /// </summary>
    private static Task ForwardedClientAsync(HttpContext context, RequestDelegate next, ConfigurationManager configuration)
    {
        var peer = context.GetNormalizedRemoteIP();
        var forwarded = context.Request.Headers["X-Forwarded-For"].ToString();
        if (forwarded.Length == 0)
        {
            forwarded = context.Request.Headers["X-Real-IP"].ToString();
        }

        if ((configuration.GetNetworkConfiguration().KnownProxies ?? []).Any(p => IPAddress.TryParse(p, out var proxy)
                ? proxy.Equals(peer)
                : IPNetwork.TryParse(p, out var network) && network.Contains(peer))
            && IPAddress.TryParse(forwarded.Split(',')[0].Trim(), out var client))
        {
            context.Connection.RemoteIpAddress = client;
        }

        return next(context);
    }

    /// <summary>The quoted Client, Device, DeviceId and Token of the Authorization header; a repeated key keeps its first value.</summary>
    private static Dictionary<string, string> AuthFields(HttpContext context) =>
        AuthField().Matches(context.Request.Headers.Authorization.ToString()).DistinctBy(m => m.Groups["key"].Value)
            .ToDictionary(m => m.Groups["key"].Value, m => Uri.UnescapeDataString(m.Groups["value"].Value));

    private static SessionStartedEventArgs SessionStarted(SessionInfoDto session, string ip) => new(new SessionInfo(null!, NullLogger.Instance)
    {
        Id = session.Id,
        UserId = session.UserId,
        UserName = session.UserName,
        RemoteEndPoint = ip,
        Client = session.Client,
        DeviceName = session.DeviceName,
        DeviceId = session.DeviceId,
    });

    private static void MapPages(WebApplication app, Plugin plugin)
    {
        app.MapGet("/Plugins/{id}/Configuration", (Guid id) => id == plugin.Id ? Results.Json(plugin.Configuration) : Results.NotFound());
        app.MapPost("/Plugins/{id}/Configuration", (Guid id, PluginConfiguration configuration) =>
        {
            if (id != plugin.Id)
            {
                return Results.NotFound();
            }

            plugin.UpdateConfiguration(configuration);
            return Results.NoContent();
        });
        app.MapGet("/web/ConfigurationPage", (string name) =>
        {
            var page = plugin.GetPages().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            var stream = page is null ? null : plugin.GetType().Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
            return stream is null
                ? Results.NotFound()
                : Results.Stream(stream, page!.EmbeddedResourcePath.EndsWith(".js", StringComparison.Ordinal) ? "text/javascript" : "text/html");
        });
        app.MapGet("/web/index.html", () => Results.File(Path.Combine(AppContext.BaseDirectory, "web", "index.html"), "text/html"));
    }

    private static void MapUsers(WebApplication app)
    {
        // Each access token handed out, with the sign-in's user, client and device.
        var sessions = new ConcurrentDictionary<string, SessionInfoDto>(StringComparer.Ordinal);
        app.MapPost("/Users/AuthenticateByName", async (HttpContext context, Credentials body, UserManager users, IEventManager events) =>
        {
            var ip = context.GetNormalizedRemoteIP().ToString();
            var user = await users.AuthenticateUser(body.Username ?? string.Empty, body.Pw ?? string.Empty, ip, true).ConfigureAwait(false);
            if (user is null)
            {
                return Results.Text("Invalid username or password entered.", statusCode: StatusCodes.Status401Unauthorized);
            }

            var fields = AuthFields(context);
            var session = new SessionInfoDto
            {
                Id = Guid.NewGuid().ToString("N"),
                UserId = user.Id,
                UserName = user.Username,
                RemoteEndPoint = ip,
                Client = fields.GetValueOrDefault("Client"),
                DeviceName = fields.GetValueOrDefault("Device"),
                DeviceId = fields.GetValueOrDefault("DeviceId"),
            };
            var result = new AuthenticationResult
            {
                User = users.GetUserDto(user, ip),
                SessionInfo = session,
                AccessToken = Guid.NewGuid().ToString("N"),
                ServerId = context.RequestServices.GetRequiredService<IServerApplicationHost>().SystemId,
            };
            sessions[result.AccessToken] = session;
            await events.PublishAsync(new AuthenticationResultEventArgs(result)).ConfigureAwait(false);
            await events.PublishAsync(SessionStarted(session, ip)).ConfigureAwait(false);
            return Results.Json(result);
        });
        // A client that holds a token reports in: its session starts, whatever the account's state is now.
        app.MapPost("/Sessions/Capabilities/Full", async (HttpContext context, IEventManager events) =>
        {
            var token = AuthFields(context).GetValueOrDefault("Token") ?? context.Request.Headers["X-Emby-Token"].ToString();
            if (!sessions.TryGetValue(token, out var session))
            {
                return Results.Unauthorized();
            }

            await events.PublishAsync(SessionStarted(session, context.GetNormalizedRemoteIP().ToString())).ConfigureAwait(false);
            return Results.NoContent();
        });
        app.MapPost("/Users/New", async (NewUser body, UserManager users) =>
        {
            var user = await users.CreateUserAsync(body.Name).ConfigureAwait(false);
            users.SetPassword(user.Id, body.Password);
            return Results.Json(users.GetUserDto(user));
        });
        app.MapPost("/Users/{id}/Policy", async (Guid id, UserPolicy policy, IUserManager users) =>
        {
            await users.UpdatePolicyAsync(id, policy).ConfigureAwait(false);
            return Results.NoContent();
        });
        app.MapPost("/Users/{id}/Password", async (Guid id, NewPassword body, IUserManager users) =>
        {
            await users.ChangePassword(id, body.NewPw ?? string.Empty).ConfigureAwait(false);
            return Results.NoContent();
        });
        app.MapDelete("/Users/{id}", async (Guid id, IUserManager users) =>
        {
            await users.DeleteUserAsync(id).ConfigureAwait(false);
            return Results.NoContent();
        });
        // Only a loopback caller counts as inside the network here, whereas Jellyfin asks its
        // network manager whether the address is local.
        app.MapPost("/Users/ForgotPassword", async (HttpContext context, ForgotPassword body, IUserManager users) =>
            Results.Json(await users.StartForgotPasswordProcess(body.EnteredUsername,
                IPAddress.IsLoopback(context.GetNormalizedRemoteIP())).ConfigureAwait(false)));
        app.MapPost("/Users/ForgotPassword/Pin", async (ForgotPasswordPin body, IUserManager users) =>
            Results.Json(await users.RedeemPasswordResetPin(body.Pin).ConfigureAwait(false)));
    }

    private static void MapServer(WebApplication app, ConfigurationManager configuration)
    {
        app.MapPost("/Auth/Keys", async (string app, IAuthenticationManager keys) =>
        {
            await keys.CreateApiKey(app).ConfigureAwait(false);
            return Results.NoContent();
        });
        app.MapDelete("/Auth/Keys/{key}", async (string key, IAuthenticationManager keys) =>
        {
            await keys.DeleteApiKey(key).ConfigureAwait(false);
            return Results.NoContent();
        });
        // Only the network configuration can be saved, whereas Jellyfin's route takes any
        // configuration key.
        app.MapPost("/System/Configuration/network", (NetworkConfiguration network) =>
        {
            configuration.SaveConfiguration("network", network);
            return Results.NoContent();
        });
        app.MapPost("/Repositories", (RepositoryInfo[] repositories) =>
        {
            configuration.Configuration.PluginRepositories = repositories;
            configuration.SaveConfiguration();
            return Results.NoContent();
        });

        var installed = new Dictionary<string, Version>(StringComparer.OrdinalIgnoreCase);
        // Installs nothing: it only records the name and raises PluginInstalled, or PluginUpdated
        // for a name seen before. Jellyfin downloads and installs the package first.
        app.MapPost("/Packages/Installed/{name}", async (string name, string? version, IEventManager events) =>
        {
            var info = new InstallationInfo { Id = Guid.NewGuid(), Name = name, Version = Version.Parse(version ?? "1.0.0.0") };
            bool update;
            lock (installed)
            {
                update = installed.ContainsKey(name);
                installed[name] = info.Version;
            }

            await (update
                ? events.PublishAsync(new PluginUpdatedEventArgs(info))
                : events.PublishAsync(new PluginInstalledEventArgs(info))).ConfigureAwait(false);
            return Results.NoContent();
        });
        // Takes a name where Jellyfin takes the plugin's id. It raises PluginUninstalled even for
        // a name never installed, and then uses version 1.0 and a fresh id.
        app.MapDelete("/Plugins/{name}", async (string name, IEventManager events) =>
        {
            Version? version;
            lock (installed)
            {
                installed.Remove(name, out version);
            }

            await events.PublishAsync(new PluginUninstalledEventArgs(
                new PluginInfo(name, version ?? new Version(1, 0), string.Empty, Guid.NewGuid(), true))).ConfigureAwait(false);
            return Results.NoContent();
        });
        // Takes a path where Jellyfin takes item ids, and deletes nothing: it only raises
        // ItemRemoved for a Movie built from the path.
        app.MapDelete("/Items", (string path, ILibraryManager library) =>
        {
            LibraryManager.RemoveItem(library, new Movie { Id = Guid.NewGuid(), Path = path, Name = Path.GetFileNameWithoutExtension(path) });
            return Results.NoContent();
        });
        // Only startIndex and limit reach the query; Jellyfin's minDate and hasUserId filters are
        // not read.
        app.MapGet("/System/ActivityLogEntries", async (int? startIndex, int? limit, IActivityManager activity) =>
            Results.Json(await activity.GetPagedResultAsync(new Jellyfin.Data.Queries.ActivityLogQuery { Skip = startIndex, Limit = limit }).ConfigureAwait(false)));
    }
}
