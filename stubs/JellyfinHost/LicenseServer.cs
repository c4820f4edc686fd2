// Stand-in for the licence server: every request under /license/ is refused with 403 and a reason.
// It never grants a licence. It listens on a port of its own on this machine, so it answers while
// the host itself is still starting.
namespace JellyfinHost;

public static class LicenseServer
{
    public const string Reason = "This stand-in licence server grants no licence.";

    /// <summary>Starts the server on a free loopback port and returns its base address.</summary>
    public static string Start()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Map("/license/{**rest}", () => Results.Json(new { mode = "Locked", reason = Reason }, statusCode: StatusCodes.Status403Forbidden));
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First() + "/license";
    }
}
