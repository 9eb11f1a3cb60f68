/*
 * Keeps a lock-guarded, rolling count of queued packet bytes and decode timestamps for a replay
 * buffer. Trimming by size or age starts only once more than two keyframes are held.
 */
namespace RalvaRel.Core.Services;

public sealed class ReplayBufferStatistics
{
    private readonly record struct Packet(long Bytes, long Microseconds, bool VideoKeyframe);

    private readonly object _gate = new();
    private readonly Queue<Packet> _packets = new();
    private readonly long _maximumMicroseconds;
    private long _bytes, _latestMicroseconds;
    private int _keyframes;
    private long _maximumBytes;

    public ReplayBufferStatistics(long maximumBytes, TimeSpan maximumDuration)
    {
        _maximumBytes = maximumBytes;
        // The time limit is stored in microseconds to match the decode timestamps.
        _maximumMicroseconds = maximumDuration.Ticks / TimeSpan.TicksPerMicrosecond;
    }

    public (long Bytes, TimeSpan Duration) Snapshot()
    {
        lock (_gate)
        {
            // Duration is the latest decode time minus that of the oldest queued packet.
            var duration = _packets.TryPeek(out var first)
                ? TimeSpan.FromTicks(Math.Max(0, _latestMicroseconds - first.Microseconds) *
                                     TimeSpan.TicksPerMicrosecond)
                : TimeSpan.Zero;
            return (_bytes, duration);
        }
    }

    public void Add(long bytes, long decodeMicroseconds, bool videoKeyframe)
    {
        if (bytes < 0) return;
        lock (_gate)
        {
            if (_maximumBytes > 0 && _keyframes > 2)
                while (_packets.Count > 0 && _bytes > _maximumBytes - bytes) Purge();
            if (_keyframes > 2)
                while (_packets.TryPeek(out var first) &&
                       decodeMicroseconds - first.Microseconds > _maximumMicroseconds)
                    Purge();
            _packets.Enqueue(new Packet(bytes, decodeMicroseconds, videoKeyframe));
            _bytes += bytes;
            _latestMicroseconds = decodeMicroseconds;
            if (videoKeyframe) _keyframes++;
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _packets.Clear();
            _bytes = _latestMicroseconds = 0;
            _keyframes = 0;
        }
    }

    private void Purge()
    {
        var removed = _packets.Dequeue();
        _bytes -= removed.Bytes;
        // When a keyframe is removed, the non-keyframe packets after it are dropped as well, up to
        // the next keyframe.
        if (!removed.VideoKeyframe) return;
        _keyframes--;
        while (_packets.TryPeek(out var next) && !next.VideoKeyframe)
            _bytes -= _packets.Dequeue().Bytes;
    }
}
