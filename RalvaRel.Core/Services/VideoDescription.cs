/*
 * Builds a video description made of a header line, one timestamped line per marker, then a blank
 * line and the user's notes. UserNotes strips a header and marker block made earlier, and Build
 * runs the notes through it, so building again does not repeat the block. The older header is
 * recognized when reading but never written.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalvaRel.Core.Models;

namespace RalvaRel.Core.Services;

public static class VideoDescription
{
    public const string Header = "Записано и смонтировано в RalvaRel";
    private const string LegacyHeader = "Видео создано в приложении RalvaRel";
    public const int MaxUserNotesLength = 20_000;
    public const int MaxDescriptionLength = 32_000;
    /// <summary>
    /// Matches lines such as "1:15 - text" or "1:02:05 - text", the two forms Build writes.
    /// </summary>
    private static readonly Regex MarkerLine = new(@"^\d+:\d{2}(?::\d{2})? - .*$", RegexOptions.CultureInvariant);

    public static string UserNotes(string? description)
    {
        var normalized = (description ?? string.Empty).ReplaceLineEndings("\n").Trim();
        var segments = normalized.Split('\n');
        // Without either header line, the whole normalized text counts as notes.
        if (segments[0] != Header && segments[0] != LegacyHeader)
        {
            return normalized;
        }
        var index = 1;
        while (index < segments.Length && MarkerLine.IsMatch(segments[index])) index++;
        return string.Join('\n', segments.Skip(index)).Trim();
    }

    public static string Build(string? notes, IEnumerable<VideoEditMarker> markers)
    {
        var lines = new List<string> { Header };
        // Markers with a negative position or a blank label are left out, and the rest are sorted
        // by position.
        var ordered = markers.Where(marker => marker.PositionMs >= 0 && !string.IsNullOrWhiteSpace(marker.Label)).OrderBy(marker => marker.PositionMs).ToArray();
        // A 0:00 line is added when there are no markers or the first starts at 1 s or later. A
        // marker at 500 ms shows as 0:00 itself.
        if (ordered.Length == 0 || ordered[0].PositionMs >= 1000) lines.Add("0:00 - Начало");
        foreach (var marker in ordered)
        {
            // Integer division drops milliseconds: 75000 ms gives "1:15" and 3725000 ms gives
            // "1:02:05".
            var seconds = marker.PositionMs / 1000;
            var timestamp = seconds < 3600
                ? string.Create(CultureInfo.InvariantCulture, $"{seconds / 60}:{seconds % 60:00}")
                : string.Create(CultureInfo.InvariantCulture, $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}");
            // Line breaks in a label become spaces, so each marker stays on one line and UserNotes
            // can strip it.
            lines.Add($"{timestamp} - {marker.Label.ReplaceLineEndings(" ").Trim()}");
        }
        var trimmedNotes = UserNotes(notes);
        if (trimmedNotes.Length > 0)
        {
            lines.Add(string.Empty);
            lines.Add(trimmedNotes);
        }
        return string.Join('\n', lines);
    }
}
