/*
 * Describes the recorder's settings and replay models: a microphone route whose six track flags
 * are bits of one integer mask, track names cleaned up against a mask of used tracks, and a record
 * of a recorded segment. A replay save window is fixed from recorded times before saving and later
 * turned into a range of whatever buffer snapshot is taken. The JsonIgnore flags and display name
 * are views over the stored fields, so only DeviceId, Name, TrackMask and VolumePercent are
 * serialized.
 */
using System.Text.Json.Serialization;

namespace RalvaRel.Core.Models;

/// <summary>
/// Отдельная финальная дорожка, иначе микрофонный клик будет стоять у всех запаянными словами и превратит монтаж в маленький ад для пальцев.
/// </summary>
public sealed class MicrophoneAudioRoute
{
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Микрофон по умолчанию" : Name;
    [JsonIgnore]
    public bool Track1 { get => HasTrack(1); set => SetTrack(1, value); }
    [JsonIgnore]
    public bool Track2 { get => HasTrack(2); set => SetTrack(2, value); }
    [JsonIgnore]
    public bool Track3 { get => HasTrack(3); set => SetTrack(3, value); }
    [JsonIgnore]
    public bool Track4 { get => HasTrack(4); set => SetTrack(4, value); }
    [JsonIgnore]
    public bool Track5 { get => HasTrack(5); set => SetTrack(5, value); }
    [JsonIgnore]
    public bool Track6 { get => HasTrack(6); set => SetTrack(6, value); }
    /// <summary>
    /// Track n maps to bit n-1, because subtraction binds tighter than the shift; for example,
    /// track 2 tests the value 2.
    /// </summary>
    private bool HasTrack(int track) => (TrackMask & (1 << track - 1)) != 0;
    /// <summary>
    /// Enabling sets that one bit and disabling clears it, leaving the other tracks' bits alone.
    /// </summary>
    private void SetTrack(int track, bool enabled) => TrackMask = enabled ? TrackMask | 1 << track - 1 : TrackMask & ~(1 << track - 1);
    public MicrophoneAudioRoute Clone() => new() { DeviceId = DeviceId, Name = Name, TrackMask = TrackMask, VolumePercent = VolumePercent };
    /// <summary>
    /// Returns a new copy rather than changing this one; masking with 63 keeps only the bits for
    /// tracks 1 to 6, and volume is clamped to 0 to 200.
    /// </summary>
    public MicrophoneAudioRoute Normalized() => new()
    {
        DeviceId = AppSettings.NormalizeEndpointId(DeviceId?.Trim() ?? string.Empty),
        Name = Name?.Trim() ?? string.Empty,
        TrackMask = TrackMask & 63,
        VolumePercent = Math.Clamp(VolumePercent, 0, 200)
    };
    /// <summary>
    /// The default mask of 1 &lt;&lt; 1 means only Track2 is on.
    /// </summary>
    public string DeviceId { get; set; } = "default"; public string Name { get; set; } = string.Empty; public int TrackMask { get; set; } = 1 << 1; public int VolumePercent { get; set; } = 100;
}

public sealed class AudioTrackDefinition
{
    public int Number { get; set; } public string Name { get; set; } = string.Empty;
    public AudioTrackDefinition Clone() => new() { Number = Number, Name = Name };
    public static List<AudioTrackDefinition> Normalize(IEnumerable<AudioTrackDefinition> tracks, int usedMask)
    {
        // A null list is treated as empty, entries that are null or numbered outside 1 to 6 are
        // dropped, and for duplicate numbers the first entry's name wins.
        var result = (tracks ?? Array.Empty<AudioTrackDefinition>()).Where(track => track is { Number: >= 1 and <= 6 })
            .GroupBy(track => track.Number).Select(group => new AudioTrackDefinition { Number = group.Key, Name = NormalizeName(group.First().Name, group.Key) }).ToList();
        foreach (var number in AppSettings.SeparateAudioTrackChoices)
        {
            // Adds a default-named entry for each listed choice whose bit is set in usedMask but
            // which has no entry yet.
            if ((usedMask & (1 << number - 1)) != 0 && result.All(track => track.Number != number))
                result.Add(new() { Number = number, Name = NormalizeName(null, number) });
        }
        return result.OrderBy(track => track.Number).ToList();
    }
    public static string NormalizeName(string name, int number)
    {
        var normalized = name?.Trim() ?? string.Empty;
        // A blank name becomes "Дорожка N", and longer names are cut to 40 characters.
        return normalized.Length == 0 ? $"Дорожка {number}" : normalized[..Math.Min(normalized.Length, 40)];
    }
}

public sealed record RecordingSegment(string Path, DateTimeOffset CreatedAt, TimeSpan Duration, long SizeBytes);

/// <summary>
/// Сохранение заранее выбранного участка не должно зависеть от того, прошла ли секунда и изменился ли снимок буфера между кликом по таймеру и реальным сохранением.
/// </summary>
public readonly record struct ReplaySaveWindow(TimeSpan NewDuration, TimeSpan TrailingDuration = default, bool IncludesSnapshotStart = false)
{
    public static ReplaySaveWindow Since(TimeSpan recorded, TimeSpan savedBaseline)
    {
        // If the baseline is ahead of the recorded time, it is dropped, so the whole recorded span
        // counts and the window starts at the snapshot start.
        if (recorded < savedBaseline)
            savedBaseline = TimeSpan.Zero;
        var duration = recorded - savedBaseline;
        // For example, recorded 90s with a baseline of 30s gives NewDuration 60s without the start
        // flag.
        var includesStart = savedBaseline == TimeSpan.Zero;
        return new(duration, IncludesSnapshotStart: includesStart);
    }

    public TimelineRange GetRange(TimeSpan snapshotDuration)
    {
        // Throws when there is no new duration or the trailing part would cover the whole
        // snapshot.
        if (NewDuration <= TimeSpan.Zero || TrailingDuration < TimeSpan.Zero || snapshotDuration <= TrailingDuration)
            throw new InvalidOperationException("В буфере нет нового материала для сохранения.");
        var end = snapshotDuration - TrailingDuration;
        // For example, a 100s snapshot with 10s trailing and 60s new gives 30s to 90s; if
        // NewDuration reaches the end, the range starts at zero.
        var start = !IncludesSnapshotStart && end > NewDuration ? end - NewDuration : TimeSpan.Zero;
        return new(start, end);
    }
}
public sealed record ReplayTimer(Guid Id, string Name, int DurationSeconds, string SoundId, DateTimeOffset? EndsAtUtc);
