/*
 * Edits a list of ranges of the source media, played in list order to form the output. None of
 * these methods change the input. SplitAtOutputTime maps a position on the output timeline to one
 * range and splits it there. RemoveRange cuts an interval of media time out of every range, and
 * TotalDuration gives the output length.
 */
using RalvaRel.Core.Models;

namespace RalvaRel.Core.Services;

public static class TimelineEditor
{
    public static IReadOnlyList<TimelineRange> SplitAtOutputTime(
        IEnumerable<TimelineRange> source,
        TimeSpan outputPosition,
        TimeSpan minimumFragmentDuration)
    {
        // Empty and negative ranges are dropped before anything else, even when no split happens.
        var result = source.Where(range => range.Duration > TimeSpan.Zero).ToList();
        if (outputPosition <= TimeSpan.Zero)
        {
            return result;
        }

        var before = TimeSpan.Zero;
        for (var index = 0; index < result.Count; index++)
        {
            var range = result[index];
            // inside is the offset into the current range. For ranges 0–10s and 20–30s, position
            // 14s and a 1s minimum, the first range fails because 10−14 is negative, so before
            // becomes 10. In the second range inside is 4s, so it splits at 24s into 20–24s and
            // 24–30s.
            var inside = outputPosition - before;
            if (inside > minimumFragmentDuration && range.Duration - inside > minimumFragmentDuration)
            {
                var mediaSplit = range.Start + inside;
                result[index] = new TimelineRange(range.Start, mediaSplit);
                result.Insert(index + 1, new TimelineRange(mediaSplit, range.End));
                break;
            }
            // The position falls in this range but within the minimum of an edge, so nothing is
            // split. Only one range is ever split.
            if (outputPosition <= before + range.Duration)
            {
                // Точка совпадает с границей фрагмента либо слишком близка к ней.
                break;
            }
            before += range.Duration;
        }
        return result;
    }

    public static IReadOnlyList<TimelineRange> RemoveRange(IEnumerable<TimelineRange> source, TimelineRange removal, TimeSpan mediaDuration)
    {
        var remove = removal.Normalize(mediaDuration);
        // After Normalize, an empty or negative removal returns the source ranges as they are,
        // without normalizing them.
        if (remove.Duration <= TimeSpan.Zero)
        {
            return source.ToArray();
        }

        var result = new List<TimelineRange>();
        foreach (var original in source)
        {
            var range = original.Normalize(mediaDuration);
            if (remove.End <= range.Start || remove.Start >= range.End)
            {
                if (range.Duration > TimeSpan.Zero) result.Add(range);
                continue;
            }
            // A range the removal overlaps keeps the parts on either side of it. Removing 4–6s
            // from 0–10s leaves 0–4s and 6–10s.
            if (remove.Start > range.Start) result.Add(new TimelineRange(range.Start, remove.Start));
            if (remove.End < range.End) result.Add(new TimelineRange(remove.End, range.End));
        }
        // Pieces shorter than 50 ms are dropped, including untouched ranges.
        return result.Where(r => r.Duration >= TimeSpan.FromMilliseconds(50)).ToArray();
    }

    public static TimeSpan TotalDuration(IEnumerable<TimelineRange> ranges) =>
        TimeSpan.FromTicks(ranges.Sum(r => Math.Max(0, r.Duration.Ticks)));
}
