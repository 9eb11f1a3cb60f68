/*
 * Keeps a note for each group of screenshots in one JSON file inside the screenshots folder. The
 * file is loaded once when the store is built and rewritten in full after every change. A group is
 * matched by its file names, regardless of order and letter case. An unreadable file starts an
 * empty list, and malformed JSON is first copied aside under a timestamped name.
 */
using System.IO;
using System.Text.Json;

namespace RalvaRel.App.Services;

public sealed class ScreenshotDraft
{
    public List<string> FileNames { get; set; } = new();
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Saves editor notes in the same folder as their images, keyed by the set of file names.
/// </summary>
public sealed class ScreenshotDraftStore
{
    private readonly string _path;
    private readonly List<ScreenshotDraft> _drafts;

    public ScreenshotDraftStore(string screenshotsFolder)
    {
        _path = Path.Combine(screenshotsFolder, ".ralvarel-drafts.json");
        try
        {
            _drafts = !File.Exists(_path) ? new List<ScreenshotDraft>()
                : JsonSerializer.Deserialize<List<ScreenshotDraft>>(File.ReadAllText(_path))
                  ?? new List<ScreenshotDraft>();
        }
        catch (JsonException)
        {
            // The copy keeps the malformed content before the next Save replaces the original with
            // the in-memory list.
            try { File.Copy(_path, _path + $".broken-{DateTime.Now:yyyyMMdd-HHmmss}", true); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            _drafts = new List<ScreenshotDraft>();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            _drafts = new List<ScreenshotDraft>();
        }
    }

    public ScreenshotDraft? Find(IEnumerable<string> fileNames)
    {
        var key = Key(fileNames);
        return _drafts.FirstOrDefault(draft => Key(draft.FileNames) == key);
    }

    public void Upsert(IEnumerable<string> orderedFileNames, string note)
    {
        // Duplicates are dropped case-insensitively, keeping first spellings and order; an empty
        // set returns without saving.
        var files = orderedFileNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (files.Count == 0) return;
        var draft = Find(files);
        if (draft is null) _drafts.Add(draft = new ScreenshotDraft());
        // The names are replaced, so the stored order follows the latest call.
        draft.FileNames = files;
        draft.Note = note;
        Save();
    }

    public void RemoveFile(string fileName)
    {
        // Drops every draft that contains the name, not just that entry from its list.
        _drafts.RemoveAll(draft => draft.FileNames.Any(name =>
            string.Equals(name, fileName, StringComparison.OrdinalIgnoreCase)));
        Save();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        try
        {
            // Writing to a temp file and then moving it over the target means an interrupted write
            // leaves the previous JSON in place.
            File.WriteAllText(temp, JsonSerializer.Serialize(_drafts, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, _path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Names are upper-cased, sorted ordinally and joined with newlines, e.g. b.png and A.PNG give
    /// "A.PNG\nB.PNG".
    /// </summary>
    private static string Key(IEnumerable<string> fileNames)
        => string.Join("\n", fileNames.Select(name => name.ToUpperInvariant()).OrderBy(name => name, StringComparer.Ordinal));
}
