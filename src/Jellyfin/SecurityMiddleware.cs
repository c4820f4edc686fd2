using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using MediaBrowser.Common.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using SecurityNotifications.Core;
using SecurityNotifications.Localization;
using System.Text.RegularExpressions;

namespace SecurityNotifications.Jellyfin
{
    /// <summary>
    /// Observes REST requests (not part of the database audit log). When a request matches a known
    /// exploit signature, any secret in the query string is redacted, so the exploit signature
    /// remains visible in the notification.
    /// </summary>
    public sealed partial class SecurityMiddleware
    {
        private readonly RequestDelegate _next;

        public SecurityMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        // Item/user images, screensavers and backgrounds (Seerr, home screens) fetch these by the thousand.
        [GeneratedRegex(@"/(Items|Users|Persons|Artists|Genres|MusicGenres|Studios)/[^/]+/Images/", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex ItemImage();
        [GeneratedRegex(@"/Users/ForgotPassword(/Pin)?/?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex ForgotPassword();

        [GeneratedRegex(@"/Users/AuthenticateByName/?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex Authenticate();
        [GeneratedRegex("(?<key>Client|Device|DeviceId)=\"(?<value>[^\"]*)\"", RegexOptions.CultureInvariant)]
        private static partial Regex AuthField();

        public async Task InvokeAsync(HttpContext context)
        {
            // The first hop as the connection reports it: treating proxy headers as the client
            // is how the monitor would either miss an attack dressed behind a proxy or blame one
            // of the proxy's own users for everything it forwards.
            var peer = context.Connection.RemoteIpAddress;
            string? forwarded = null;
            string? header = null;
            try
            {
                foreach (var name in new[] { "X-Forwarded-For", "X-Real-IP", "CF-Connecting-IP" })
                {
                    // Header order sets priority: X-Forwarded-For wins over X-Real-IP, which wins
                    // over CF-Connecting-IP. A header that repeats is joined with commas by
                    // ToString.
                    if (context.Request.Headers.TryGetValue(name, out var values) && values.Count > 0)
                    {
                        forwarded = values.ToString();
                        header = name;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            // A failed login is the one request whose exchange is worth reading: Jellyfin only names
            // the account once the password is checked, and a login that fails is how a guessed
            // account shows itself. The body is rewound afterwards, so authentication still reads it.
            var login = HttpMethods.IsPost(context.Request.Method)
                     && Authenticate().IsMatch(context.Request.Path.Value ?? string.Empty);
            if (login)
            {
                // The body is held in memory up to 16 KB, then spilled to disk up to 64 KB. If
                // buffering cannot be enabled, the failed-login read is skipped and the request
                // itself is unaffected.
                try { context.Request.EnableBuffering(bufferThreshold: 16384, bufferLimit: 65536); }
                catch (Exception) { login = false; }
            }

            try
            {
                await _next(context).ConfigureAwait(false);
            }
            finally
            {
                // Runs in finally, so requests that throw further down are still observed; Observe
                // swallows its own errors, so the original exception still propagates.
                Observe(context, peer, header, forwarded);
                // Only the status decides a failure; a login that succeeds, or fails with any
                // other code, posts nothing.
                if (login && context.Response.StatusCode is 401 or 403)
                    await ObserveFailedLoginAsync(context).ConfigureAwait(false);
            }
        }

        private static async Task ObserveFailedLoginAsync(HttpContext context)
        {
            try
            {
                var host = SecurityHost.Instance;
                if (host == null) return;

                string? userName = null;
                // Body.CanSeek holds only when buffering was enabled above; a missing
                // Content-Length counts as 0 and lets the read go ahead.
                if (context.Request.Body.CanSeek && (context.Request.ContentLength ?? 0) <= 64 * 1024)
                {
                    // Authentication has already consumed the body, so the buffered stream is
                    // rewound before it is parsed a second time.
                    context.Request.Body.Position = 0;
                    using var json = await JsonDocument.ParseAsync(context.Request.Body).ConfigureAwait(false);
                    // If more than one property matches "Username" in any letter case, the last
                    // one wins; a non-string value leaves the name null.
                    foreach (var p in json.RootElement.EnumerateObject())
                        if (string.Equals(p.Name, "Username", StringComparison.OrdinalIgnoreCase)
                            && p.Value.ValueKind == JsonValueKind.String)
                            userName = p.Value.GetString();
                }

                var header = context.Request.Headers.Authorization.ToString();
                if (string.IsNullOrEmpty(header)) header = context.Request.Headers["X-Emby-Authorization"].ToString();
                // Only quoted values are captured, and keys match case-sensitively. A repeated key
                // keeps its first value.
                var fields = AuthField().Matches(header).DistinctBy(m => m.Groups["key"].Value, StringComparer.Ordinal)
                    .ToDictionary(m => m.Groups["key"].Value, m => Uri.UnescapeDataString(m.Groups["value"].Value), StringComparer.Ordinal);

                host.Post(new SecurityEvent
                {
                    Kind = EventKind.LoginFailed,
                    UserName = userName,
                    Ip = context.GetNormalizedRemoteIP()?.ToString(),
                    Client = fields.GetValueOrDefault("Client"),
                    DeviceName = fields.GetValueOrDefault("Device"),
                    DeviceId = fields.GetValueOrDefault("DeviceId"),
                });
            }
            catch (Exception)
            {
            }
        }

        private static void Observe(HttpContext context, IPAddress? peer, string? header, string? forwarded)
        {
            try
            {
                var host = SecurityHost.Instance;
                if (host == null) return;

                // The normalized remote address is preferred; the raw connection peer is used only
                // when it is null.
                var ip = context.GetNormalizedRemoteIP()?.ToString() ?? peer?.ToString();
                var path = context.Request.Path.Value ?? string.Empty;
                var status = context.Response.StatusCode;

                if (forwarded != null && peer != null && Spoofed(host, peer, forwarded, context.Request.Headers))
                    host.Post(new SecurityEvent
                    {
                        Kind = EventKind.SpoofedHeaders,
                        Ip = peer.ToString(),
                        Path = path,
                        Detail = header + ": " + Cut(forwarded, 80),
                    });

                if (HttpMethods.IsPost(context.Request.Method) && ForgotPassword().IsMatch(path))
                    host.Post(new SecurityEvent
                    {
                        Kind = EventKind.PasswordResetUsed,
                        Ip = ip,
                        Detail = path.TrimEnd('/').EndsWith("/Pin", StringComparison.OrdinalIgnoreCase)
                            ? Localizer.T("Cineva a introdus un cod de resetare a parolei de la " + ip + ".", "Someone entered a password reset code from " + ip + ".")
                            : Localizer.T("Cerere de resetare a parolei de la " + ip + ".", "Password reset requested from " + ip + "."),
                    });

                bool exploit = RuleEngine.IsExploitPath(path) || RuleEngine.IsExploitPath(context.Request.QueryString.Value);
                // Exploit matches are always reported. Otherwise only probe statuses are reported,
                // except image 404s and any response on the login path, which is handled
                // separately.
                if (!exploit && (!RuleEngine.IsProbeStatus(status)
                    || (status == 404 && ItemImage().IsMatch(path)) || Authenticate().IsMatch(path)))
                    return;

                host.Post(new SecurityEvent
                {
                    Kind = EventKind.HttpRequest,
                    Ip = ip,
                    // The signature, with any secret in the query string stripped.
                    Path = path + (exploit ? Cut(StripTokens(context.Request.QueryString.Value), 120) : string.Empty),
                    StatusCode = status,
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A forwarded header has to be believed only when it could have come from a proxy: loopback
        /// may be forged by anyone (a proxy never writes a loopback source), whereas a configured
        /// proxy or a recognisable CDN is trusted. Cloudflare is recognised by its cf-ray and cdn-loop headers.
        /// </summary>
        internal static bool Spoofed(SecurityHost host, IPAddress peer, string forwarded, IHeaderDictionary headers)
        {
            if (IPAddress.TryParse(forwarded.Split(',')[0].Trim(), out var claimed)
                && IPAddress.IsLoopback(claimed) && !IPAddress.IsLoopback(peer))
                return true;
            if (host.IsKnownProxy(peer))
                return false;
            // With no plugin instance, a default configuration is used, so the BehindOwnProxy
            // setting falls back to its default.
            if ((Plugin.Instance?.Configuration ?? new PluginConfiguration()).BehindOwnProxy
                && Geo.GeoLocator.IsLocal(peer))
                return false;
            // Both headers must be present, and cdn-loop must name cloudflare; any other unknown
            // peer that sends a forwarded header counts as spoofed.
            return !(headers.ContainsKey("cf-ray")
                     && headers.TryGetValue("cdn-loop", out var loop)
                     && loop.ToString().Contains("cloudflare", StringComparison.OrdinalIgnoreCase));
        }

        private static string StripTokens(string? query)
        {
            if (string.IsNullOrEmpty(query)) return string.Empty;
            // Matching is by prefix, so a parameter such as "api_keys=" is also dropped. An empty
            // segment from "&&" is kept.
            var kept = query.TrimStart('?').Split('&')
                .Where(p => !p.StartsWith("api_key", StringComparison.OrdinalIgnoreCase)
                            && !p.StartsWith("ApiKey", StringComparison.OrdinalIgnoreCase)
                            && !p.StartsWith("X-Emby-Token", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // If every parameter was a token, the result is empty rather than a bare "?".
            return kept.Count == 0 ? string.Empty : "?" + string.Join('&', kept);
        }

        /// <summary>
        /// Cuts at max characters and adds an ellipsis, e.g. max 80 on a 100-character value gives
        /// 80 characters plus "…".
        /// </summary>
        private static string Cut(string text, int max) => text.Length <= max ? text : text[..max] + "…";
    }

    /// <summary>
    /// Runs ahead of the rest of the pipeline so that every request is observed, including ones the API rejects.
    /// </summary>
    public sealed class SecurityStartupFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return app =>
            {
                // Added before next(app), so this middleware wraps everything else registered in
                // the pipeline.
                app.UseMiddleware<SecurityMiddleware>();
                next(app);
            };
        }
    }
}
