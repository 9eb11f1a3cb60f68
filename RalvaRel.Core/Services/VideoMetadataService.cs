/*
 * Ties a video's editing notes and timeline markers to that exact file. SaveAsync stamps the JSON
 * sidecar with the video's byte length and rounded duration. LoadAsync hands the data back only if
 * the format version and byte length match and the duration is within a tolerance. Both paths pass
 * notes and markers through the same normalization, so length and count limits hold for data
 * written and data read. A missing, oversized, unreadable or mismatched sidecar yields null rather
 * than an exception; only cancellation propagates.
 */
using System.IO;
using System.Text.Json;
using RalvaRel.Core.Models;

namespace RalvaRel.Core.Services;

/// <summary>
/// Хранит заметки к монтажу в JSON-файле рядом с видеозаписью, не трогая сам MP4.
/// </summary>
public sealed class VideoMetadataService
{
    /// <summary>
    /// Loads reject any sidecar whose stored version differs from this.
    /// </summary>
    public const int CurrentVersion = 1;
    public const string SidecarSuffix = ".ralvarel.json";
    private const int MaxMarkers = 100;
    private const int MaxMarkerLabelLength = 80;
    private const int MaxNotesLength = 32_000;
    /// <summary>
    /// 1 MiB; larger sidecars are ignored on load without being parsed.
    /// </summary>
    private const long MaxSidecarBytes = 1_048_576;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; output is indented.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// The suffix goes on the full path including the video's extension, so "clip.mp4" gets
    /// "clip.mp4.ralvarel.json". Videos that differ only by extension keep separate sidecars.
    /// </summary>
    public static string GetSidecarPath(string videoPath) =>
        Path.GetFullPath(videoPath) + SidecarSuffix;

    /// <summary>
    /// Throws if the video is missing. The sidecar is written to a uniquely named temporary file
    /// and then moved over the final path, so an existing sidecar is replaced only by a fully
    /// written one.
    /// </summary>
    public async Task SaveAsync(
        string videoPath,
        TimeSpan duration,
        string? notes,
        IEnumerable<VideoEditMarker> markers,
        CancellationToken cancellationToken = default)
    {
        var fullVideoPath = Path.GetFullPath(videoPath);
        var video = new FileInfo(fullVideoPath);
        if (!video.Exists)
            throw new FileNotFoundException("Нельзя сохранить метаданные: видеофайл не найден.", fullVideoPath);

        // Rounded to whole milliseconds with a floor of 1, the same rule LoadAsync applies, so the
        // stored and actual values compare directly; this value also bounds marker positions.
        var durationMs = Math.Max(1, (long)Math.Round(duration.TotalMilliseconds));
        var metadata = new VideoEditMetadata
        {
            Version = CurrentVersion,
            VideoLengthBytes = video.Length,
            DurationMs = durationMs,
            Notes = NormalizeNotes(notes),
            Markers = NormalizeMarkers(markers, durationMs)
        };

        var sidecarPath = GetSidecarPath(fullVideoPath);
        // A fresh GUID name with FileMode.CreateNew fails rather than overwriting if the name were
        // already taken.
        var partialPath = sidecarPath + $".{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(
                partialPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, metadata, _json, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            File.Move(partialPath, sidecarPath, overwrite: true);
        }
        finally
        {
            // Removes the temporary file if serialization or the move failed or was cancelled.
            // Deletion errors are swallowed so they don't replace the exception already in flight.
            try
            {
                if (File.Exists(partialPath)) File.Delete(partialPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns stored data only for the same video it was saved for; in every other case it returns
    /// null.
    /// </summary>
    public async Task<VideoEditMetadata?> LoadAsync(
        string videoPath,
        TimeSpan actualDuration,
        CancellationToken cancellationToken = default)
    {
        var fullVideoPath = Path.GetFullPath(videoPath);
        var sidecarPath = GetSidecarPath(fullVideoPath);
        if (!File.Exists(sidecarPath))
            return null;

        try
        {
            var info = new FileInfo(sidecarPath);
            if (!info.Exists || info.Length <= 0 || info.Length > MaxSidecarBytes)
                return null;

            await using var stream = new FileStream(
                sidecarPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var metadata = await JsonSerializer.DeserializeAsync<VideoEditMetadata>(
                stream, _json, cancellationToken);
            if (metadata is null || metadata.Version != CurrentVersion)
                return null;

            var video = new FileInfo(fullVideoPath);
            var actualDurationMs = Math.Max(1, (long)Math.Round(actualDuration.TotalMilliseconds));
            // The tolerance is 1% of the actual duration, but at least one second. For example,
            // 300,000 ms allows a 3,000 ms difference, and 60,000 ms still allows 1,000 ms.
            var durationTolerance = Math.Max(1_000, actualDurationMs / 100);
            // Reading the video's length throws if the video is gone, and the catch below turns
            // that into null.
            if (metadata.VideoLengthBytes != video.Length ||
                Math.Abs(metadata.DurationMs - actualDurationMs) > durationTolerance)
                return null;

            metadata.Notes = NormalizeNotes(metadata.Notes);
            // Markers are filtered again against the actual duration, so any beyond the real end
            // are dropped.
            metadata.Markers = NormalizeMarkers(metadata.Markers, actualDurationMs);
            return metadata;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Повреждённый sidecar не должен мешать воспроизведению исходного видео.
            return null;
        }
    }

    private static string NormalizeNotes(string? notes)
    {
        var value = notes?.Trim() ?? string.Empty;
        return value.Length <= MaxNotesLength ? value : value[..MaxNotesLength];
    }

    /// <summary>
    /// A null sequence yields an empty list. Markers outside 0..durationMs or with blank labels are
    /// dropped, and labels are trimmed and cut to 80 characters. Sorting by position happens before
    /// the cap, so the 100 earliest markers are kept. Equal positions keep their input order
    /// because OrderBy is stable, and duplicates are not merged.
    /// </summary>
    private static List<VideoEditMarker> NormalizeMarkers(
        IEnumerable<VideoEditMarker> markers, long durationMs) =>
        (markers ?? [])
        .Where(marker => marker is not null &&
                         marker.PositionMs >= 0 && marker.PositionMs <= durationMs &&
                         !string.IsNullOrWhiteSpace(marker.Label))
        .Select(marker => new VideoEditMarker(
            marker.PositionMs,
            marker.Label.Trim().Length <= MaxMarkerLabelLength
                ? marker.Label.Trim()
                : marker.Label.Trim()[..MaxMarkerLabelLength]))
        .OrderBy(marker => marker.PositionMs)
        .Take(MaxMarkers)
        .ToList();
}
