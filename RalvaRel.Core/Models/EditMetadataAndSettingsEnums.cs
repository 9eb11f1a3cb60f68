/*
 * Describes a video's edit metadata, with version, byte length and duration fixed at creation and
 * markers and notes left editable, plus four settings enums that serialize to JSON as their member
 * names.
 */
using System.Text.Json.Serialization;

namespace RalvaRel.Core.Models;

public sealed class VideoEditMetadata
{
    public int Version { get; init; }

    public long VideoLengthBytes { get; init; }

    public long DurationMs { get; init; }

    public List<VideoEditMarker> Markers { get; set; } = new();

    public string Notes { get; set; } = string.Empty;
}

public sealed record VideoEditMarker(long PositionMs, string Label);

/// <summary>
/// The string converter writes member names rather than numbers, so renaming a member changes the
/// stored text.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RecordingResolution
{
    P720,
    P1080,
    Source,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RecordingQuality
{
    Economy,
    Standard,
    High,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScreenshotQuality
{
    Compressed,
    Normal,
    Original,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OverlayDisplayMode
{
    ProgressPercent,
    TimeRemaining,
}
