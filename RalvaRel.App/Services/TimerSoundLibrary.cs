/*
 * Keeps the list of timer sounds: up to 20 bundled files named sound1.mp3 to sound20.mp3, plus
 * user imports stored as GUID__name.mp3. Ids take the form builtin:N or custom: followed by the
 * GUID as 32 digits. GetChoices, DisplayName and ResolvePath rescan the disk on each call, so a
 * sound removed from disk stops appearing. ImportAsync converts an audio file with a bundled
 * ffmpeg into this naming scheme, which TryReadCustom and ResolvePath then recognise.
 */
namespace RalvaRel.App.Services;

public sealed record TimerSoundChoice(string Id, string Name);

public sealed class TimerSoundLibrary
{
    private readonly string _builtInRoot;
    private readonly string _customRoot;
    private readonly string _ffmpegPath;

    public TimerSoundLibrary(
        string? builtInRoot = null,
        string? customRoot = null,
        string? ffmpegPath = null)
    {
        // Each root can be overridden through the constructor; otherwise bundled sounds and ffmpeg
        // sit next to the executable and custom sounds go in the roaming application data folder.
        _builtInRoot = builtInRoot ?? Path.Combine(AppContext.BaseDirectory, "sound");
        _customRoot = customRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalvaRel", "Sounds");
        _ffmpegPath = ffmpegPath ?? Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg.exe");
    }

    public IReadOnlyList<TimerSoundChoice> GetChoices()
    {
        var choices = new List<TimerSoundChoice>();
        // Built-in sounds come first in number order and gaps are skipped, so with only sound1 and
        // sound3 present the list holds builtin:1 and builtin:3.
        for (var i = 1; i <= 20; i++)
            if (File.Exists(Path.Combine(_builtInRoot, $"sound{i}.mp3"))) choices.Add(new($"builtin:{i}", $"Звук {i}"));
        if (!Directory.Exists(_customRoot)) return choices;
        // Custom sounds follow, newest creation time first; files that do not fit the GUID__name
        // pattern are left out.
        foreach (var path in Directory.EnumerateFiles(_customRoot, "*.mp3").OrderByDescending(File.GetCreationTimeUtc))
            if (TryReadCustom(path, out var id, out var name)) choices.Add(new(id, "Свой: " + name));
        return choices;
    }

    /// <summary>
    /// Rescans the disk on every call and returns a fallback label when no choice has this id.
    /// </summary>
    public string DisplayName(string soundId) =>
        GetChoices().FirstOrDefault(choice => choice.Id == soundId)?.Name ?? "Звук недоступен";

    public string? ResolvePath(string soundId)
    {
        if (soundId.StartsWith("builtin:", StringComparison.Ordinal) &&
            int.TryParse(soundId.AsSpan("builtin:".Length), out var number) &&
            number is >= 1 and <= 20)
        {
            var path = Path.Combine(_builtInRoot, $"sound{number}.mp3");
            return File.Exists(path) ? path : null;
        }
        if (!soundId.StartsWith("custom:", StringComparison.Ordinal) ||
            !Guid.TryParseExact(soundId.AsSpan("custom:".Length), "N", out var guid) ||
            !Directory.Exists(_customRoot)) return null;
        // Matches on the GUID prefix alone, so the name after the double underscore need not be
        // known; if several files share the GUID, the first one enumerated wins.
        return Directory.EnumerateFiles(_customRoot, $"{guid:N}__*.mp3").FirstOrDefault();
    }

    public async Task<TimerSoundChoice> ImportAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Аудиофайл не найден.", sourcePath);
        if (!File.Exists(_ffmpegPath)) throw new FileNotFoundException("Не удалось найти обработчик звука.", _ffmpegPath);
        Directory.CreateDirectory(_customRoot);
        var id = Guid.NewGuid();
        // Whitespace is trimmed, then dots, so "  my song..wav" gives "my song"; an empty result
        // gets a default name, and anything past 50 characters is cut.
        var name = Path.GetFileNameWithoutExtension(sourcePath).Trim().Trim('.');
        if (name.Length == 0) name = "Мой звук";
        if (name.Length > 50) name = name[..50];
        var destination = Path.Combine(_customRoot, $"{id:N}__{name}.mp3");
        // The temporary name keeps the .mp3 extension because ffmpeg picks the output format from
        // it, and has no "__", so neither the list nor ResolvePath takes it for a sound.
        var temporary = Path.Combine(_customRoot, $"{id:N}.partial.mp3");
        try
        {
            // ffmpeg takes only the first audio stream, drops video, and re-encodes it as 44.1 kHz
            // stereo MP3 at 128 kbit/s, overwriting the temporary file if one is already there.
            var result = await Infrastructure.ProcessRunner.RunAsync(_ffmpegPath,
            [
                "-hide_banner", "-loglevel", "error", "-nostdin",
                "-i", sourcePath, "-map", "0:a:0", "-vn", "-ar", "44100", "-ac", "2",
                "-c:a", "libmp3lame", "-b:a", "128k", "-y", temporary
            ], cancellationToken);
            if (!result.Success || !File.Exists(temporary) || new FileInfo(temporary).Length == 0)
                throw new InvalidDataException("Не удалось добавить этот аудиофайл. Выберите другой.");
            // The move to the final name happens only after a non-empty output is confirmed, so a
            // failed conversion never leaves a file the list would pick up.
            File.Move(temporary, destination);
            return new($"custom:{id:N}", "Свой: " + name);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the conversion error or hide a
            // successful result.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private static bool TryReadCustom(string path, out string id, out string name)
    {
        id = string.Empty;
        name = string.Empty;
        var file = Path.GetFileNameWithoutExtension(path);
        // The stem must be 32 hex digits, then two underscores, then at least one more character;
        // 32 hex digits followed by __Bell yields the name Bell.
        if (file.Length <= 34 || file[32..34] != "__" || !Guid.TryParseExact(file.AsSpan(0, 32), "N", out var guid))
            return false;
        id = $"custom:{guid:N}";
        name = file[34..];
        return name.Length > 0;
    }
}
