using System.Net;
using System.Net.Sockets;
using SecurityNotifications.Geo;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Core;

/// <summary>
/// Clientul HTTP al webhook-ului: nu urmează redirectări (ar duce antetele cu credențiale la altă
/// adresă) și, cât timp rețeaua locală nu e permisă, nu se conectează la o adresă locală.
/// </summary>
public static class SafeHttp
{
    public static HttpClient CreateWebhookClient(Func<bool> allowLan, string userAgent)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            // The address is checked after the name is resolved, on the very address connected
            // to, so a name that resolves to the LAN is refused as well.
            ConnectCallback = async (context, cancellationToken) =>
            {
                var addresses = IPAddress.TryParse(context.DnsEndPoint.Host, out var literal)
                    ? [literal]
                    : await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken).ConfigureAwait(false);
                if (!allowLan())
                {
                    addresses = addresses.Where(a => !GeoLocator.IsLocal(a)).ToArray();
                    if (addresses.Length == 0)
                    {
                        throw new HttpRequestException(Localizer.T(
                            "Webhook-ul indică o adresă din rețeaua locală, iar rețeaua locală nu e permisă.",
                            "The webhook points to a local network address, and the local network is not allowed."));
                    }
                }

                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, cancellationToken).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            },
        };
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        return client;
    }
}
