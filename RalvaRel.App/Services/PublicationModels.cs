
/*
 * Data shapes for publishing a video to one of three destinations: options go in, progress reports
 * and a preparation result come out, and a failed preparation is wrapped with its local file path.
 */
namespace RalvaRel.App.Services;

public enum PublicationDestination
{
    RalvaRel,
    YouTube,
    WebsiteAndYouTube
}

/// <summary>
/// Privacy defaults to "unlisted" and MadeForKids to false, so a caller giving only destination,
/// title and description gets an unlisted, not-for-kids upload.
/// </summary>
public sealed record PublicationOptions(
    PublicationDestination Destination,
    string Title,
    string Description,
    string Privacy = "unlisted",
    bool MadeForKids = false);

public sealed record PublicationProgress(
    string Stage,
    double Percent,
    string Detail,
    string? LocalPath = null);

/// <summary>
/// LocalPath is required, while each destination result defaults to null when that destination was
/// not prepared.
/// </summary>
public sealed record PublicationPreparation(
    string LocalPath,
    WebsiteUploadResult? RalvaRel = null,
    YouTubePublicationJob? YouTube = null);

public sealed class PublicationPreparationException : Exception
{
    /// <summary>
    /// Copies the inner exception's message, so handlers see the original error text and can still
    /// read LocalPath.
    /// </summary>
    public PublicationPreparationException(string localPath, Exception inner) : base(inner.Message, inner) => LocalPath = localPath;

    public string LocalPath { get; }
}

public sealed record YouTubeChannel(string Id, string Title);

/// <summary>
/// The last two flags default to false when a caller omits them.
/// </summary>
public sealed record YouTubePublicationAccess(
    bool Allowed,
    bool Configured,
    bool PaidPlan,
    bool DesktopPublishing,
    YouTubeChannel? Channel,
    int MonthlyLimit,
    bool DesktopPasswordlessApproval = false,
    bool CanPublish = false);

/// <summary>
/// A server-side YouTube upload of a cloud video. Status is pending (awaiting approval), queued,
/// uploading, completed, failed or cancelled; ErrorCode says why a job failed.
/// </summary>
public sealed record YouTubePublicationJob(
    string Id,
    string Status,
    YouTubeChannel Channel,
    string Title,
    string Description,
    string Privacy,
    string? ActualPrivacy,
    bool MadeForKids,
    long Size,
    long UploadedBytes,
    string? YoutubeUrl,
    string? ErrorCode);
