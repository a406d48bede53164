/*
 * Checks the two HttpClients factories against a raw loopback TCP server. The server reads one
 * request line per connection and then closes, so its count is the number of requests that
 * arrived. Backend must refuse a self-signed TLS server before any request and must return a 302
 * unchanged. Downloads must follow the redirect over a second connection.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Rallaria.Platform;

public sealed class HttpClientsTests
{
    /// <summary>Accepts connections on loopback and counts the requests received and answered: "/from" redirects to "/to", anything else is 200.</summary>
    private static async Task<int> ServeAsync(TcpListener listener, X509Certificate2? certificate, int connections)
    {
        int answered = 0;
        for (int i = 0; i < connections; i++)
        {
            using TcpClient client = await listener.AcceptTcpClientAsync();
            Stream stream = client.GetStream();
            try
            {
                // With a certificate, the connection is first wrapped in server-side TLS. A client
                // that rejects the certificate ends in the exception caught below, so that
                // connection is not counted.
                if (certificate != null) { var ssl = new SslStream(stream); await ssl.AuthenticateAsServerAsync(certificate); stream = ssl; }
                string request = new StreamReader(stream).ReadLine() ?? throw new IOException("No request.");
                string reply = request.Contains(" /from ") ? "HTTP/1.1 302 Found\r\nLocation: /to\r\n" : "HTTP/1.1 200 OK\r\n";
                // Connection: close forces one request per connection, so following the redirect
                // needs a second accepted connection.
                await stream.WriteAsync(Encoding.ASCII.GetBytes(reply + "Content-Length: 0\r\nConnection: close\r\n\r\n"));
                answered++;
            }
            catch (Exception error) when (error is IOException or System.Security.Authentication.AuthenticationException) { }
        }
        return answered;
    }

    private static (TcpListener listener, string origin) Listen(string scheme)
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint to
        // build the origin.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return (listener, $"{scheme}://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
    }

    [Fact]
    public async Task BackendRefusesASelfSignedServer()
    {
        using var key = ECDsa.Create();
        using var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var (listener, origin) = Listen("https");
        using (listener)
        {
            Task<int> served = ServeAsync(listener, certificate, 1);
            using HttpClient backend = HttpClients.Backend();
            await Assert.ThrowsAsync<HttpRequestException>(() => backend.GetAsync(origin + "/"));
            // Zero answered shows that the handshake was refused before any request line was sent.
            Assert.Equal(0, await served);
        }
    }

    [Fact]
    public async Task BackendDoesNotFollowRedirectsAndDownloadsDoes()
    {
        var (listener, origin) = Listen("http");
        using (listener)
        {
            Task<int> served = ServeAsync(listener, null, 1);
            using (HttpClient backend = HttpClients.Backend())
                Assert.Equal(HttpStatusCode.Found, (await backend.GetAsync(origin + "/from")).StatusCode);
            Assert.Equal(1, await served);

            served = ServeAsync(listener, null, 2);
            using HttpClient downloads = HttpClients.Downloads();
            var response = await downloads.GetAsync(origin + "/from");
            Assert.Equal((HttpStatusCode.OK, "/to", 2), (response.StatusCode, response.RequestMessage!.RequestUri!.AbsolutePath, await served));
        }
    }
}
