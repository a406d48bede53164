/*
 * Builds the two HttpClient setups: one for the backend with its own certificate trust rules, and
 * one for downloads. Each call makes a new handler and client.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
namespace Rallaria.Platform;

public static class HttpClients
{
    public static HttpClient Backend()
    {
        var roots = new X509Certificate2Collection();
        // Trusted roots come only from the PEM bundle embedded in the assembly, so without it no
        // backend client can be built.
        using (var resource = typeof(HttpClients).Assembly.GetManifestResourceStream("Rallaria.Platform.Certificates.webpki-roots-1.0.9.pem") ?? throw new InvalidDataException("Отсутствует хранилище доверенных сертификатов."))
        using (var reader = new StreamReader(resource)) roots.ImportFromPem(reader.ReadToEnd());
        // CustomRootTrust ignores the machine's store, and both revocation checks and fetching of
        // missing intermediates are off.
        var policy = new X509ChainPolicy { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck, DisableCertificateDownloads = true };
        policy.CustomTrustStore.AddRange(roots);
        // The callback also requires an error-free, non-empty chain, and it rejects a chain whose
        // top certificate has the listed SHA-256 thumbprint unless the host name ends in '.tr'.
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.Brotli,
            SslOptions = new SslClientAuthenticationOptions
            {
                CertificateChainPolicy = policy,
                RemoteCertificateValidationCallback = static (sender, _, chain, errors) => errors == SslPolicyErrors.None && chain is not null && chain.ChainElements.Count > 0 && (chain.ChainElements[^1].Certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256) != "46EDC3689046D53A453FB3104AB80DCAEC658B2660EA1629DD7E867990648716" || sender is SslStream stream && stream.TargetHostName.EndsWith(".tr", StringComparison.OrdinalIgnoreCase))
            },
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) };
    }
    /// <summary>
    /// Uses the system trust store, follows redirects and allows five minutes per request.
    /// </summary>
    public static HttpClient Downloads() { var handler = new SocketsHttpHandler { AllowAutoRedirect = true, ConnectTimeout = TimeSpan.FromSeconds(15), AutomaticDecompression = System.Net.DecompressionMethods.All }; return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) }; }
}
