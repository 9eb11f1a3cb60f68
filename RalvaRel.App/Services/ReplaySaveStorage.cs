using System.Globalization;
using RalvaRel.App.Infrastructure;

namespace RalvaRel.App.Services;

/// <summary>
/// Free space on the volume that holds a folder; VolumeRoot tells two folders on one disk apart.
/// </summary>
public sealed record ReplayDiskSpace(string VolumeRoot, long AvailableBytes);

/// <summary>
/// Space checks around saving a replay: before the snapshot is written, before the MP4 is made
/// and when FFmpeg itself runs out of room.
/// </summary>
public static class ReplaySaveStorage
{
    // Headroom for the estimate's error and for the system, so a save never fills a disk to zero.
    private const long ReserveBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Null when the volume cannot be read (for example a network share); the save then goes ahead
    /// and a real shortage is caught from FFmpeg's output.
    /// </summary>
    public static ReplayDiskSpace? ReadSpace(string folder)
    {
        try
        {
            var full = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // The drive with the longest root that contains the folder is its volume; this also
            // finds mount points inside another drive.
            var drive = DriveInfo.GetDrives()
                .Where(candidate => candidate.IsReady && full.StartsWith(candidate.RootDirectory.FullName.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .MaxBy(candidate => candidate.RootDirectory.FullName.Length);
            return drive is null ? null : new ReplayDiskSpace(drive.RootDirectory.FullName, drive.AvailableFreeSpace);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public static void EnsureOutputDirectory(string folder)
    {
        try
        {
            AppPaths.EnsureWritableDirectory(folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new IOException($"Не удалось записать в папку сохранения «{folder}». Выберите другую папку в настройках.", exception);
        }
    }

    /// <summary>
    /// Scales the source size by the kept share of its duration; an unknown duration keeps the
    /// whole size.
    /// </summary>
    public static long EstimateOutputBytes(long sourceBytes, TimeSpan sourceDuration, TimeSpan outputDuration)
    {
        if (sourceBytes <= 0) return 0;
        if (sourceDuration <= TimeSpan.Zero) return sourceBytes;
        var share = Math.Clamp(outputDuration.TotalSeconds / sourceDuration.TotalSeconds, 0, 1);
        return (long)Math.Ceiling(sourceBytes * share);
    }

    public static void EnsureOutputSpace(string folder, long requiredBytes, Func<string, ReplayDiskSpace?>? readSpace = null)
    {
        var space = (readSpace ?? ReadSpace)(folder);
        if (space is not null && space.AvailableBytes < requiredBytes + ReserveBytes)
            throw new IOException(SpaceMessage(folder, requiredBytes + ReserveBytes, space.AvailableBytes));
    }

    /// <summary>
    /// The snapshot lands in the replay folder and the MP4 in the save folder; on one volume both
    /// must fit together.
    /// </summary>
    public static void EnsureBeforeSnapshot(string replayDirectory, string saveFolder, long snapshotBytes, long requiredOutputBytes, Func<string, ReplayDiskSpace?>? readSpace)
    {
        readSpace ??= ReadSpace;
        var replaySpace = readSpace(replayDirectory);
        var saveSpace = readSpace(saveFolder);
        if (replaySpace is not null && saveSpace is not null && string.Equals(replaySpace.VolumeRoot, saveSpace.VolumeRoot, StringComparison.OrdinalIgnoreCase))
        {
            if (saveSpace.AvailableBytes < snapshotBytes + requiredOutputBytes + ReserveBytes)
                throw new IOException(SpaceMessage(saveFolder, snapshotBytes + requiredOutputBytes + ReserveBytes, saveSpace.AvailableBytes));
            return;
        }
        if (replaySpace is not null && replaySpace.AvailableBytes < snapshotBytes + ReserveBytes)
            throw new IOException(SpaceMessage(replayDirectory, snapshotBytes + ReserveBytes, replaySpace.AvailableBytes));
        EnsureOutputSpace(saveFolder, requiredOutputBytes, _ => saveSpace);
    }

    /// <summary>
    /// FFmpeg reports a full disk only in its error text (ENOSPC, or Windows' own wording).
    /// </summary>
    public static void ThrowIfDiskFull(string ffmpegStandardError, string folder, Func<string, ReplayDiskSpace?>? readSpace = null)
    {
        if (!ffmpegStandardError.Contains("No space left on device", StringComparison.OrdinalIgnoreCase) &&
            !ffmpegStandardError.Contains("not enough space on the disk", StringComparison.OrdinalIgnoreCase)) return;
        var space = (readSpace ?? ReadSpace)(folder);
        throw new IOException(space is null
            ? $"На диске с папкой «{folder}» закончилось место, повтор не сохранён. Освободите место или выберите другую папку в настройках."
            : SpaceMessage(folder, null, space.AvailableBytes));
    }

    private static string SpaceMessage(string folder, long? requiredBytes, long availableBytes)
        => $"Недостаточно места на диске для сохранения повтора в «{folder}»: " +
           (requiredBytes is { } required ? $"нужно около {FormatBytes(required)}, " : "") +
           $"свободно {FormatBytes(availableBytes)}. Освободите место или выберите другую папку в настройках.";

    private static string FormatBytes(long bytes)
        => bytes >= 1L << 30
            ? (bytes / (double)(1L << 30)).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " ГБ"
            : Math.Max(0, bytes >> 20).ToString(CultureInfo.InvariantCulture) + " МБ";
}
