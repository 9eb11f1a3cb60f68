
namespace RalvaRel.App.Services;

/// <summary>
/// Percent is supplied separately rather than derived from the byte counts.
/// </summary>
public sealed record WebsiteUploadProgress(
    long TransferredBytes,
    long TotalBytes,
    int Percent,
    string Detail);

/// <summary>
/// WebsiteBaseUrl is the site that took the upload (main or mirror); IsPublic stays null when the
/// site did not say.
/// </summary>
public sealed record WebsiteUploadResult(string Token, string Url, string WebsiteBaseUrl, bool? IsPublic);

public sealed record WebsiteTimecode(int PositionMs, string Label);
