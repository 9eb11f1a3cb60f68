/*
 * Picks the website base URL to use: any address other than the main site is returned trimmed,
 * while the main site is probed at /api/health and, if unhealthy, RussianWebsiteUrl is probed and
 * used only when healthy. Both probes share one client that does not follow redirects and has a
 * four-second timeout.
 */
using System.Net.Http.Json;

namespace RalvaRel.App.Services;

internal static class WebsiteEndpointResolver
{
    private const string RussianWebsiteUrl = "https://mirror-site.example";

    public static async Task<string> ResolveAsync(
        string websiteBaseUrl,
        CancellationToken cancellationToken)
    {
        string website = websiteBaseUrl.Trim().TrimEnd('/');
        if (!string.Equals(website, "https://main-site.example", StringComparison.OrdinalIgnoreCase))
            return website;

        SocketsHttpHandler handler = HttpTransport.CreateHandler();
        // A 3xx reply is then not a success status, so a redirecting site counts as unhealthy.
        handler.AllowAutoRedirect = false;
        using HttpClient http = new(handler) { Timeout = TimeSpan.FromSeconds(4) };
        if (await IsHealthyAsync(http, website, cancellationToken))
            return website;

        return await IsHealthyAsync(http, RussianWebsiteUrl, cancellationToken)
            ? RussianWebsiteUrl
            : website;
    }

    private static async Task<bool> IsHealthyAsync(
        HttpClient http,
        string websiteBaseUrl,
        CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage response = await http.GetAsync(
                websiteBaseUrl + "/api/health",
                cancellationToken);
            if (!response.IsSuccessStatusCode)
                return false;
            HealthResponse? health = await response.Content.ReadFromJsonAsync<HealthResponse>(
                cancellationToken);
            return health?.Status == "ok" && health.Service == "ralvarel";
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The client's timeout surfaces as cancellation; the filter treats it as unhealthy but
            // lets the caller's own cancellation propagate.
            return false;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    private sealed record HealthResponse(string Status, string Service);
}
