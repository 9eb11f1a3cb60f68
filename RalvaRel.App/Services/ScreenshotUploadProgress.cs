/*
 * Progress reports carry a phase, percent, detail text and byte counts, and an upload result pairs
 * a token with its URL.
 */
namespace RalvaRel.App.Services;

public readonly record struct ScreenshotUploadProgress(ScreenshotUploadPhase Phase, int Percent, string Detail, long TransferredBytes = 0, long TotalBytes = 0);

public sealed record ScreenshotWebsiteUploadResult(string Token, string Url);
