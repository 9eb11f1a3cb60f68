namespace RalvaRel.App.Services;

/// <summary>
/// Video and Container are held separately, so one may differ from the other.
/// </summary>
public readonly record struct MediaDurations(
    TimeSpan Video,
    TimeSpan Container);

public readonly record struct VideoFormatInfo(
    int Width,
    int Height,
    double FramesPerSecond);

/// <summary>
/// ChangedFrames counts among the DecodedFrames.
/// </summary>
public readonly record struct VideoFrameMotionSample(
    int DecodedFrames,
    int ChangedFrames);

public sealed record SavedReplay(string FilePath, TimeSpan Duration);

/// <summary>
/// A replay prepared for the editor; WorkingDirectory is the draft's own folder, removed with it.
/// </summary>
public sealed record ReplayDraft(string FilePath, string WorkingDirectory, TimeSpan Duration, TimeSpan RequestedDuration);

/// <summary>
/// One clip of the editor's timeline: a range of a source file of the given length.
/// </summary>
public sealed record VideoTimelineClip(string SourcePath, TimeSpan SourceDuration, RalvaRel.Core.Models.TimelineRange Range);

public enum CaptureCue
{
    VideoStarted,
    VideoPaused,
    VideoSaved,
    ScreenshotSaved
}
