/*
 * Tests the notification channels in SecurityNotifications.Core. It checks the body each webhook
 * format builds, the ntfy headers, and the webhook client's local-address switch and its handling
 * of redirects. It also covers Telegram sending and chat detection, and e-mail both through a send
 * delegate and straight over SMTP with TLS on port 465. HTTP tests use a recording fake handler in
 * place of the network. The local-address and SMTP tests run real listeners on loopback.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using SecurityNotifications.Core;

namespace SecurityNotifications.Tests;

public class ChannelTests
{
    /// <summary>
    /// Records each request's URI and body before answering, so a test can check what was sent and
    /// count the tries; the body is read here because the request is gone once the channel returns.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(Uri Uri, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request.RequestUri!, request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken)));
            return answer(request);
        }
    }

    [Theory]
    [InlineData("discord", "\"embeds\":[{\"title\":\"T\",\"description\":\"B \\u0026 \\u003Cx\\u003E\",\"color\":13840175")]
    [InlineData("slack", "{\"text\":\"*T*\\nB \\u0026amp; \\u0026lt;x\\u0026gt;\"}")]
    [InlineData("gotify", "\"priority\":10")]
    [InlineData("unknown", "\"source\":\"security-notifications\",\"server\":\"srv\",\"severity\":\"critical\"")]
    public async Task WebhookBodiesFollowTheFormat(string format, string expected)
    {
        using var request = WebhookChannel.Build(format, "https://example.test/hook", "T", "B & <x>", Severity.Critical, "srv");
        Assert.Contains(expected, await request.Content!.ReadAsStringAsync(), StringComparison.Ordinal);
    }

    [Fact]
    public async Task NtfyCarriesTheTitleAndPriorityInHeaders()
    {
        // "Ș" is not ASCII, so the title header must carry it as a UTF-8 base64 encoded word;
        // Medium is expected as ntfy priority 3, and the body goes as plain text.
        using var request = WebhookChannel.Build("ntfy", "https://ntfy.test/topic", "Ș", "body", Severity.Medium, "srv");
        Assert.Equal("=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Ș")) + "?=", request.Headers.GetValues("Title").Single());
        Assert.Equal("3", request.Headers.GetValues("Priority").Single());
        Assert.Equal("body", await request.Content!.ReadAsStringAsync());
    }

    [Fact]
    public async Task WebhookClientRefusesLocalAddressesUnlessAllowedAndNeverFollowsRedirects()
    {
        // Port 0 lets the system pick a free port. The server accepts one connection only, reads
        // the request and answers a 302 pointing at port 1 on loopback.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[4096]);
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 302 Found\r\nLocation: http://127.0.0.1:1/\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        });

        // The client reads allow through the lambda on every request, so switching it later
        // changes the same client's behaviour.
        var allow = false;
        using var http = SafeHttp.CreateWebhookClient(() => allow, "test/1");
        // The refusal must come before any connection is made. The server accepts only once, so
        // the second request would otherwise find no one to answer it.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync($"http://127.0.0.1:{port}/"));
        Assert.Contains("local network", refused.Message, StringComparison.Ordinal);

        allow = true;
        using var response = await http.GetAsync($"http://127.0.0.1:{port}/");
        // Getting the 302 itself shows the redirect to port 1 was not followed; following it would
        // have failed to connect.
        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        await serve;
    }

    [Fact]
    public async Task TelegramRetriesOnceAfter429AndReportsErrors()
    {
        var settings = new PluginConfiguration { TelegramChatId = "-100123" };
        // The first send uses two answers: 429, then OK after the zero Retry-After. That makes two
        // recorded requests, so one retry. The second send gets 400.
        var answers = new Queue<HttpStatusCode>([HttpStatusCode.TooManyRequests, HttpStatusCode.OK, HttpStatusCode.BadRequest]);
        var handler = new Handler(_ =>
        {
            var response = new HttpResponseMessage(answers.Dequeue()) { Content = new StringContent("{\"ok\":false}") };
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.Zero);
            return response;
        });
        var channel = new TelegramChannel(new HttpClient(handler), () => settings, () => new Secrets { TelegramBotToken = "123:abc_DEF" });

        await channel.SendAsync("Title", "Body", Severity.Medium, CancellationToken.None);
        Assert.Equal(2, handler.Requests.Count);
        // The token goes into the path after "bot"; Medium is expected to send silently
        // (disable_notification true), with title and body joined by a blank line.
        Assert.Equal("https://api.telegram.org/bot123:abc_DEF/sendMessage", handler.Requests[1].Uri.ToString());
        using (var json = JsonDocument.Parse(handler.Requests[1].Body))
        {
            Assert.Equal("-100123", json.RootElement.GetProperty("chat_id").GetString());
            Assert.Equal("Title\n\nBody", json.RootElement.GetProperty("text").GetString());
            Assert.True(json.RootElement.GetProperty("disable_notification").GetBoolean());
        }

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => channel.SendAsync("T", "B", Severity.High, CancellationToken.None));
        Assert.StartsWith("Telegram answered 400", error.Message, StringComparison.Ordinal);
    }

    [Fact]
    public async Task TelegramChatDetectionListsEachChatOnce()
    {
        // Chat 42 comes twice, from message and edited_message, and must be listed once. A person
        // is named from first and last name plus @username, a channel from its title.
        const string updates = """
            {"ok":true,"result":[
              {"message":{"chat":{"id":42,"first_name":"Ana","last_name":"Pop","username":"ana"}}},
              {"edited_message":{"chat":{"id":42,"first_name":"Ana"}}},
              {"channel_post":{"chat":{"id":-1001,"title":"Alerts"}}}]}
            """;
        var handler = new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(updates) });
        // The spaces around the token are expected to be trimmed before it goes into the URL.
        var chats = await TelegramChannel.DetectChatsAsync(new HttpClient(handler), " 123:abc ", CancellationToken.None);
        Assert.Equal([("42", "Ana Pop (@ana)"), ("-1001", "Alerts")], chats);
        Assert.Equal("https://api.telegram.org/bot123:abc/getUpdates?limit=50", handler.Requests.Single().Uri.ToString());

        // A token with a slash is rejected before any request: the handler still holds just the
        // one from before.
        await Assert.ThrowsAsync<InvalidOperationException>(() => TelegramChannel.DetectChatsAsync(new HttpClient(handler), "bad/token", CancellationToken.None));
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task EmailThroughRegistrationSendsToEachRecipientWithACleanSubject()
    {
        // Recipients are split on semicolons, commas and line breaks. "nobody" is not an address
        // and is dropped, leaving two sends.
        var settings = new PluginConfiguration { EmailEnabled = true, EmailTo = "a@x.test; nobody, b@x.test\n" };
        var sent = new List<(string To, string Subject)>();
        var result = true;
        var channel = new EmailChannel(() => settings, () => new Secrets(), (to, subject, _) =>
        {
            sent.Add((to, subject));
            return Task.FromResult(result);
        });

        Assert.True(channel.IsEnabled(settings, new Secrets()));
        // With no send delegate and no SMTP host in these settings the channel counts as disabled.
        Assert.False(new EmailChannel(() => settings, () => new Secrets(), null).IsEnabled(settings, new Secrets()));
        await channel.SendAsync("Alert\r\nBcc: evil@x.test", "body", Severity.High, CancellationToken.None);
        // The CR/LF in the title becomes a space, so it cannot begin a new header line; a
        // 300-character subject is cut to 200.
        Assert.Equal([("a@x.test", "Alert Bcc: evil@x.test"), ("b@x.test", "Alert Bcc: evil@x.test")], sent);
        Assert.Equal(200, EmailChannel.Subject(new string('s', 300)).Length);

        // The delegate now answers false, which the channel must turn into an error.
        result = false;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => channel.SendAsync("T", "B", Severity.High, CancellationToken.None));
        Assert.Contains("Registration did not send", error.Message, StringComparison.Ordinal);
    }

    [Fact]
    public async Task EmailOnPort465IsSentOverTlsFromTheFirstByte()
    {
        // A server on 465 speaks TLS at once; its self-signed certificate is trusted while the test runs.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var trusted = X509CertificateLoader.LoadCertificate(certificate.RawData);
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Add(trusted);
        // The fixed port 465 matters, since that port is what makes the channel start TLS at once;
        // the test fails if the port is taken.
        var listener = new TcpListener(IPAddress.Loopback, 465);
        listener.Start();
        try
        {
            // A minimal SMTP server. It greets with 220 and answers 250 to each command, or 354
            // after DATA. Message lines are recorded unanswered until the "." line, which gets 250
            // and resets data. QUIT ends the loop with 221.
            var server = Task.Run(async () =>
            {
                using var peer = await listener.AcceptTcpClientAsync();
                using var tls = new SslStream(peer.GetStream());
                await tls.AuthenticateAsServerAsync(certificate);
                using var reader = new StreamReader(tls);
                using var writer = new StreamWriter(tls) { NewLine = "\r\n", AutoFlush = true };
                await writer.WriteLineAsync("220 127.0.0.1");
                var lines = new List<string>();
                var data = false;
                while (await reader.ReadLineAsync() is { } line && line != "QUIT")
                {
                    lines.Add(line);
                    if (data && line != ".") continue;
                    data = line == "DATA";
                    await writer.WriteLineAsync(data ? "354 go on" : "250 ok");
                }

                await writer.WriteLineAsync("221 bye");
                return lines;
            });
            var settings = new PluginConfiguration { EmailEnabled = true, EmailTo = "a@x.test", SmtpHost = "127.0.0.1", SmtpPort = 465, SmtpFrom = "jellyfin@x.test" };

            // A null delegate with SmtpHost set makes the channel send by SMTP itself.
            await new EmailChannel(() => settings, () => new Secrets(), null).SendAsync("Alert", "body line", Severity.High, CancellationToken.None);
            var lines = await server;
            Assert.Contains("RCPT TO:<a@x.test>", lines);
            Assert.Contains("body line", lines);
        }
        finally
        {
            // Stops the listener and takes the certificate out of the root store, so it stays
            // trusted only while the test runs.
            listener.Stop();
            roots.Remove(trusted);
        }
    }
}
