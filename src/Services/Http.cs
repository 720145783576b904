/*
 * Creates one HttpClient at type initialization for the whole program to share, with automatic
 * gzip, deflate and Brotli decompression, a 12-second timeout and fixed user-agent and German
 * accept-language headers.
 */
using System.Net;
using System.Net.Http;

namespace BrinoVia.Services;

/// <summary>Geteilter HttpClient (HttpClient soll wiederverwendet werden, nie pro Anfrage neu anlegen).</summary>
public static class Http
{
    public static readonly HttpClient Client = Create();

    private static HttpClient Create()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
        };
        // Requests that exceed the timeout fail with a TaskCanceledException.
        var c = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("BrinoVia/1.0 (+https://seldevia.de)");
        c.DefaultRequestHeaders.AcceptLanguage.ParseAdd("de-DE,de;q=0.9");
        return c;
    }
}
