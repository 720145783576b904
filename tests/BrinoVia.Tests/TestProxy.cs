using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BrinoVia.Tests;

/// <summary>
/// Points HOME and XDG_CONFIG_HOME at a temp folder before any test runs, so the certificate store
/// and settings.json stay out of the real home. A class of its own, so that no static constructor
/// runs before it.
/// </summary>
internal static class TestHome
{
    [ModuleInitializer]
    internal static void UseTempHome()
    {
        var home = Directory.CreateTempSubdirectory("brinovia-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(home, true);
    }
}

/// <summary>
/// Stands in for the services' fixed https hosts without changing them: HttpClient.DefaultProxy
/// points at a proxy on 127.0.0.1 that answers CONNECT, then serves TLS for the asked host with a
/// certificate from a CA made here and trusted for the current user, and answers each GET with
/// the page handed to <see cref="Serve"/> (404 for any other).
/// </summary>
internal static class TestProxy
{
    private static readonly ConcurrentDictionary<string, string> Pages = new();
    private static readonly ConcurrentDictionary<string, X509Certificate2> HostCertificates = new();
    private static readonly X509Certificate2 Ca = CreateCa();

    static TestProxy()
    {
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(X509CertificateLoader.LoadCertificate(Ca.RawData));
        }
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true) _ = HandleAsync(await listener.AcceptTcpClientAsync());
        });
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
    }

    /// <summary>Serves body at url (host, path and query); null takes the page away.</summary>
    public static void Serve(string url, string? body)
    {
        var uri = new Uri(url);
        if (body is null) Pages.TryRemove(uri.Host + uri.PathAndQuery, out _);
        else Pages[uri.Host + uri.PathAndQuery] = body;
    }

    /// <summary>One request a connection, closed after the answer.</summary>
    private static async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var network = client.GetStream();
                var host = (await ReadRequestLineAsync(network)).Split(' ')[1].Split(':')[0];
                await network.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
                using var tls = new SslStream(network);
                await tls.AuthenticateAsServerAsync(HostCertificates.GetOrAdd(host, CreateHostCertificate));
                var path = (await ReadRequestLineAsync(tls)).Split(' ')[1];
                var found = Pages.TryGetValue(host + path, out var body);
                var content = Encoding.UTF8.GetBytes(body ?? "");
                var head = $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\n" +
                           $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n";
                await tls.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(content).ToArray());
            }
            catch (IOException) { /* the client gave up */ }
        }
    }

    /// <summary>Reads a request head byte by byte up to its blank line, so nothing after it is taken.</summary>
    private static async Task<string> ReadRequestLineAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
        return head.ToString().Split("\r\n")[0];
    }

    private static X509Certificate2 CreateCa()
    {
        var request = new CertificateRequest("CN=BrinoVia Test CA", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    private static X509Certificate2 CreateHostCertificate(string host)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.Create(Ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7), RandomNumberGenerator.GetBytes(8));
        return certificate.CopyWithPrivateKey(key);
    }
}
