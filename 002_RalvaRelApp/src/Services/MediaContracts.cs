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
