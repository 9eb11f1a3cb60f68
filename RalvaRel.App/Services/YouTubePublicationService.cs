/*
 * Wraps the site's YouTube job endpoints: checking whether publishing is available, creating a
 * draft job for an uploaded cloud copy, approving it, reading its state and cancelling it. Each
 * public method only picks an HTTP method, a path and an optional body, and hands them to one
 * private helper that sends an authorized request and reads the typed reply.
 */
using System.Net.Http.Json;

namespace RalvaRel.App.Services;

public interface IYouTubePublicationService
{
    /// <summary>The site page where the user connects or changes the YouTube channel.</summary>
    string ConnectionUrl { get; }
    Task<YouTubePublicationAccess> GetAccessAsync(CancellationToken cancellationToken);
    Task<YouTubePublicationJob> CreateDraftAsync(string uploadToken, PublicationOptions options, CancellationToken cancellationToken);
    Task<YouTubePublicationJob> ApproveAsync(YouTubePublicationJob job, bool consent, CancellationToken cancellationToken);
    Task<YouTubePublicationJob> GetJobAsync(string id, CancellationToken cancellationToken);
    Task CancelAsync(string id, CancellationToken cancellationToken);
}

/// <summary>
/// YouTube publishing through the site: the site uploads the cloud copy to the user's channel, the
/// app creates, approves, watches and cancels the job.
/// </summary>
public sealed class YouTubePublicationService(AuthenticationService authentication) : IYouTubePublicationService
{
    public string ConnectionUrl => authentication.WebsiteBaseUrl + "/profile/youtube";

    public Task<YouTubePublicationAccess> GetAccessAsync(CancellationToken cancellationToken) =>
        SendAsync<YouTubePublicationAccess>(HttpMethod.Get, "api/v1/youtube/access", null, cancellationToken);

    /// <summary>
    /// The anonymous object sets the JSON field names the site receives, with the publication
    /// options flattened next to the upload token.
    /// </summary>
    public Task<YouTubePublicationJob> CreateDraftAsync(string uploadToken, PublicationOptions options, CancellationToken cancellationToken) =>
        SendAsync<YouTubePublicationJob>(HttpMethod.Post, "api/v1/youtube/jobs", new
        {
            uploadToken,
            title = options.Title,
            description = options.Description,
            privacy = options.Privacy,
            madeForKids = options.MadeForKids
        }, cancellationToken);

    /// <summary>
    /// Only the job's Id is used; it is escaped so an id containing a slash or question mark stays
    /// one path segment.
    /// </summary>
    public Task<YouTubePublicationJob> ApproveAsync(YouTubePublicationJob job, bool consent, CancellationToken cancellationToken) =>
        SendAsync<YouTubePublicationJob>(HttpMethod.Post, $"api/v1/youtube/jobs/{Uri.EscapeDataString(job.Id)}/approve", new { consent }, cancellationToken);

    public Task<YouTubePublicationJob> GetJobAsync(string id, CancellationToken cancellationToken) =>
        SendAsync<YouTubePublicationJob>(HttpMethod.Get, $"api/v1/youtube/jobs/{Uri.EscapeDataString(id)}", null, cancellationToken);

    /// <summary>
    /// Cancelling goes through the same helper with object as the reply type, so the reply is still
    /// read and then dropped.
    /// </summary>
    public Task CancelAsync(string id, CancellationToken cancellationToken) =>
        SendAsync<object>(HttpMethod.Post, $"api/v1/youtube/jobs/{Uri.EscapeDataString(id)}/cancel", null, cancellationToken);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // The request is passed as a factory, so every call of it builds a new message and a new
        // JSON content from the same method, path and body.
        using var response = await authentication.SendAuthorizedAsync(() => new HttpRequestMessage(method, path)
        {
            Content = body is null ? null : JsonContent.Create(body)
        }, cancellationToken);
        return await AuthenticationService.ReadRequiredAsync<T>(response, cancellationToken);
    }
}
