using System.Net.Http.Json;
using RalvaRel.Core.Gateway;

namespace RalvaRel.App.Services;

/// <summary>
/// Percent is supplied separately rather than derived from the byte counts.
/// </summary>
public sealed record WebsiteUploadProgress(
    long TransferredBytes,
    long TotalBytes,
    int Percent,
    string Detail);

public sealed record WebsiteUploadResult(string Token, string Url);

public sealed record WebsiteTimecode(int PositionMs, string Label);
