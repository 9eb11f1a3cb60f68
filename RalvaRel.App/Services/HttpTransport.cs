using System.Net;
using Velopack.Sources;

namespace RalvaRel.App.Services;

/// <summary>
/// The one HTTP stack of the app, so the site, uploads and updates share proxy and TLS rules.
/// </summary>
public static class HttpTransport
{
    /// <summary>
    /// A new handler for each client: callers set their own redirect and connect-timeout rules.
    /// </summary>
    public static SocketsHttpHandler CreateHandler() => new()
    {
        AutomaticDecompression = DecompressionMethods.All,
        // Recycled connections pick up a changed DNS answer, for example after a mirror switch.
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    };
}

/// <summary>
/// Velopack's downloader over HttpTransport. With port progression, an https feed on the default
/// port that cannot be reached is tried on the update host's alternate port, which is then kept
/// for the rest of the run; a feed given by hand is used exactly as written.
/// </summary>
public sealed class UpdateFileDownloader(bool allowPortProgression) : HttpClientFileDownloader
{
    private const int AlternatePort = 8443;
    private bool _useAlternatePort;

    public override Task DownloadFile(string url, string targetFile, Action<int> progress, IDictionary<string, string>? headers, double timeout, CancellationToken cancelToken = default) =>
        WithPortProgressionAsync(url, async next => { await base.DownloadFile(next, targetFile, progress, headers, timeout, cancelToken); return true; });

    public override Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers, double timeout) =>
        WithPortProgressionAsync(url, next => base.DownloadBytes(next, headers, timeout));

    public override Task<string> DownloadString(string url, IDictionary<string, string>? headers, double timeout) =>
        WithPortProgressionAsync(url, next => base.DownloadString(next, headers, timeout));

    protected override HttpClient CreateHttpClient(IDictionary<string, string>? headers, double timeout)
    {
        var client = new HttpClient(HttpTransport.CreateHandler()) { Timeout = TimeSpan.FromMinutes(timeout) };
        client.DefaultRequestHeaders.UserAgent.Add(UserAgent);
        foreach (var header in headers ?? new Dictionary<string, string>())
            client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
        return client;
    }

    private async Task<T> WithPortProgressionAsync<T>(string url, Func<string, Task<T>> download)
    {
        var uri = new Uri(url);
        if (!allowPortProgression || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort)
            return await download(url);
        if (!_useAlternatePort)
        {
            // Only a failed connection moves on; an HTTP status came from the host itself.
            try { return await download(url); }
            catch (HttpRequestException error) when (error.StatusCode is null) { _useAlternatePort = true; }
        }
        return await download(new UriBuilder(uri) { Port = AlternatePort }.Uri.AbsoluteUri);
    }
}
