/*
 * Chooses which recording segments to export and which to delete. Both methods sort segments by
 * CreatedAt and walk them from newest to oldest until a target duration is covered.
 */
using RalvaRel.Core.Models;

namespace RalvaRel.Core.Services;

public static class BufferPlanner
{
    /// <summary>
    /// Segments with zero duration or size are skipped. For example, with 10s segments and a 25s
    /// request, the newest three (30s) are taken. A non-positive request returns an empty list, and
    /// a short history returns every usable segment.
    /// </summary>
    public static IReadOnlyList<RecordingSegment> SelectRecent(IEnumerable<RecordingSegment> segments, TimeSpan requestedDuration)
    {
        if (requestedDuration <= TimeSpan.Zero) return [];
        var ordered = segments
            .Where(s => s.Duration > TimeSpan.Zero && s.SizeBytes > 0)
            .OrderBy(s => s.CreatedAt)
            .ToArray();
        var result = new List<RecordingSegment>();
        var total = TimeSpan.Zero;
        for (var index = ordered.Length - 1; index >= 0; index--)
        {
            result.Add(ordered[index]);
            total += ordered[index].Duration;
            if (total >= requestedDuration) break;
        }
        // The segments were collected newest first, so reversing the list returns them in
        // recording order.
        result.Reverse();
        return result;
    }

    public static IReadOnlyList<RecordingSegment> PlanCleanup(
        IEnumerable<RecordingSegment> segments,
        TimeSpan keepDuration,
        long maxBytes,
        ISet<string>? protectedPaths = null,
        int technicalSpareSegments = 2)
    {
        var ordered = segments.OrderBy(s => s.CreatedAt).ToList();
        var first = ordered.Count;
        var total = TimeSpan.Zero;
        for (var i = ordered.Count - 1; i >= 0; i--)
        {
            total += ordered[i].Duration;
            first = i;
            // The loop stops only once the keep duration is covered and at least
            // technicalSpareSegments segments have been counted, so the kept tail is never shorter
            // than the spare count.
            if (total >= keepDuration && ordered.Count - i >= technicalSpareSegments) break;
        }
        // Extra spare segments before the window are kept too. With six 10s segments, a 25s keep
        // window and two spares, the loop stops at index 3 and first becomes 1, so only segment 0
        // is old.
        first = Math.Max(0, first - technicalSpareSegments);
        var totalBytes = ordered.Sum(s => Math.Max(0, s.SizeBytes));
        var remove = new List<RecordingSegment>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var segment = ordered[i];
            var isProtected = protectedPaths?.Contains(segment.Path) == true;
            var isOld = i < first;
            // totalBytes shrinks with each removal, so oldest unprotected segments go first, even
            // inside the keep window, until the byte limit is met. A maxBytes of 0 or less turns
            // this limit off.
            var isOverSize = maxBytes > 0 && totalBytes > maxBytes;
            if (!isProtected && (isOld || isOverSize))
            {
                remove.Add(segment);
                totalBytes -= Math.Max(0, segment.SizeBytes);
            }
        }
        return remove;
    }
}
