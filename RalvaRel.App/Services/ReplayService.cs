/*
 * Turns a finished capture file, or the buffer's most recent segments, into either a saved MP4 in
 * the user's folder or a draft MP4 inside a working folder for the editor. The two capture-file
 * paths first wait until the file stops growing. Every path has ffmpeg write a .partial file, then
 * checks it for size, a positive duration and decodable frames at sample points. Only after those
 * checks is the file moved to its final name. Failures throw, and the partial file or the whole
 * working folder is removed on the way out; the captured source is deleted only after a successful
 * move.
 */
using System.Globalization;
using System.IO;
using System.Text;
using RalvaRel.Core.Models;
using RalvaRel.App.Infrastructure;

namespace RalvaRel.App.Services;

/// <summary>
/// Собирает реплей из готового буфера.
/// </summary>
public sealed class ReplayService
{
    private readonly FfmpegService _ffmpeg;
    /// <summary>
    /// Null when built through the draft-root constructors, so CreateDraftAsync needs an instance
    /// made with the BufferService constructor.
    /// </summary>
    private readonly BufferService? _buffer;
    private readonly string _draftRoot;
    /// <summary>
    /// When set, replaces _ffmpeg.RunAsync for the stream-copy step of SaveCapturedReplayAsync
    /// only.
    /// </summary>
    private readonly Func<IEnumerable<string>, CancellationToken, Task<ProcessRunResult>>? _runRemux;
    /// <summary>
    /// Defaults to ReplaySaveStorage.ReadSpace and is handed to every disk-space check; only the
    /// internal constructor changes it.
    /// </summary>
    private readonly Func<string, ReplayDiskSpace?>? _readSpace = ReplaySaveStorage.ReadSpace;
    public ReplayService(FfmpegService ffmpeg, BufferService buffer) { _ffmpeg = ffmpeg; _buffer = buffer; _draftRoot = AppPaths.DraftRoot; }
    /// <summary>
    /// A blank root falls back to AppPaths.DraftRoot; a relative one is made absolute against the
    /// current directory.
    /// </summary>
    public ReplayService(FfmpegService ffmpeg, string? draftRoot = null) { _ffmpeg = ffmpeg; _buffer = null; _draftRoot = string.IsNullOrWhiteSpace(draftRoot) ? AppPaths.DraftRoot : Path.GetFullPath(draftRoot); }
    /// <summary>
    /// Chains to the draft-root constructor, so draftRoot gets the same fallback, then overrides
    /// the space reader and the remux runner.
    /// </summary>
    internal ReplayService(FfmpegService ffmpeg, string draftRoot, Func<string, ReplayDiskSpace?> readSpace, Func<IEnumerable<string>, CancellationToken, Task<ProcessRunResult>>? runRemux = null) : this(ffmpeg, draftRoot)
    { _readSpace = readSpace; _runRemux = runRemux; }
    public Task<SavedReplay> SaveCapturedReplayAsync(string capturedPath, string saveFolder, CancellationToken cancellationToken = default)
        => SaveCapturedReplayAsync(capturedPath, saveFolder, null, cancellationToken);
    public async Task<SavedReplay> SaveCapturedReplayAsync(string capturedPath, string saveFolder, ReplaySaveWindow? saveWindow, CancellationToken cancellationToken = default, AppSettings? settings = null)
    {
        if (string.IsNullOrWhiteSpace(capturedPath) || !File.Exists(capturedPath)) throw new FileNotFoundException("RalvaRel не создал файл повтора.", capturedPath);
        ReplaySaveStorage.EnsureOutputDirectory(saveFolder);
        // Probing must wait until the recorder has finished writing, or it would read a truncated
        // timeline.
        await WaitForCommittedFileAsync(capturedPath, cancellationToken);
        var duration = await ValidateCompletedVideoAsync(capturedPath, cancellationToken);

        var durations = await _ffmpeg.ProbeMediaDurationsAsync(capturedPath, cancellationToken);
        // The video stream's own duration defines the timeline when it is positive; otherwise the
        // container duration from validation is used.
        var timelineDuration = durations.Video > TimeSpan.Zero ? durations.Video : duration;
        // With no window the whole file is kept. For example, if the window gives 45 s to 60 s of
        // a 60 s timeline, Start is 45 s and Duration is 15 s.
        var range = saveWindow?.GetRange(timelineDuration) ?? new TimelineRange(TimeSpan.Zero, duration);
        // End is compared with the container duration, so a range ending before it counts as a
        // trim even if only the container is longer.
        var trimmed = range.Start > TimeSpan.Zero || range.End < duration;
        // Stream copy only cuts cleanly on a keyframe; a trim starting elsewhere takes the
        // re-encode branch below.
        var canCopyTrim = !trimmed || await _ffmpeg.IsVideoKeyframeAsync(capturedPath, range.Start, cancellationToken);

        var estimated = ReplaySaveStorage.EstimateOutputBytes(new FileInfo(capturedPath).Length, timelineDuration, range.Duration);
        // Free space is checked against an estimate from the source size and the kept share of the
        // timeline, before anything is written.
        ReplaySaveStorage.EnsureOutputSpace(saveFolder, estimated, _readSpace);
        var target = NextReplayPath(saveFolder);
        // The GUID keeps concurrent saves from sharing a partial file; the target name is taken
        // only by the move after validation.
        var partial = target + $".{Guid.NewGuid():N}.partial.mp4";
        try
        {
            var args = new List<string> { "-hide_banner", "-loglevel", "warning", "-y", "-fflags", "+genpts" };
            // -ss placed before -i seeks the input. Seconds use invariant culture with up to six
            // decimals, e.g. 45.5 s becomes "45.5" even under a comma locale.
            if (range.Start > TimeSpan.Zero) args.AddRange(new[] { "-ss", range.Start.TotalSeconds.ToString("0.######", CultureInfo.InvariantCulture) });
            // Only the first video stream is mapped; the ? makes audio optional, so a capture
            // without audio still succeeds.
            args.AddRange(new[] { "-i", capturedPath, "-map", "0:v:0", "-map", "0:a?", "-map_metadata", "0" });
            if (trimmed) args.AddRange(new[] { "-t", range.Duration.TotalSeconds.ToString("0.######", CultureInfo.InvariantCulture) });
            if (canCopyTrim)
            {
                // make_zero shifts timestamps to start at zero after the seek; +faststart puts the
                // MP4 index at the front so the file can be seeked.
                args.AddRange(new[] { "-c", "copy", "-avoid_negative_ts", "make_zero", "-movflags", "+faststart", partial });
                var remux = await (_runRemux?.Invoke(args, cancellationToken) ?? _ffmpeg.RunAsync(args, cancellationToken));
                // The disk-full check runs before the Success check, so a full disk is reported on
                // its own rather than as a generic ffmpeg failure.
                ReplaySaveStorage.ThrowIfDiskFull(remux.StandardError, saveFolder, _readSpace);
                if (!remux.Success) throw new InvalidDataException("Не удалось подготовить индекс MP4 для перемотки: " + LastUsefulLine(remux.StandardError));
            }
            else
            {
                // Falls back to default AppSettings when the caller passed none.
                await new VideoExporter(_ffmpeg).EncodeReplayRangeAsync(capturedPath, range, partial, settings ?? new AppSettings(), cancellationToken);
            }
            var savedDuration = await ValidateCompletedVideoAsync(partial, cancellationToken);
            // Trims allow 0.25 s of drift. Full copies allow 0.5% of the source, but at least 0.5
            // s: a 60 s file gets 0.5 s, a 300 s file 1.5 s.
            var tolerance = trimmed ? 0.25 : Math.Max(0.5, duration.TotalSeconds * 0.005);
            if (Math.Abs((savedDuration - range.Duration).TotalSeconds) > tolerance) throw new InvalidDataException("После подготовки индекса изменилась длительность повтора.");
            // The move does not overwrite, so a file created at the target in the meantime makes
            // the save throw.
            File.Move(partial, target);
            // Removing the source is best effort; a locked or protected capture is left behind
            // without failing the save.
            try { File.Delete(capturedPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return new SavedReplay(target, savedDuration);
        }
        finally { try { if (File.Exists(partial)) File.Delete(partial); } catch { } }
    }

    /// <summary>
    /// A usable replay must contain video, whose duration becomes the editing window.
    /// Corrupt/empty media is never returned as a draft.
    /// </summary>
    public async Task<ReplayDraft> CreateDraftFromCapturedFileAsync(string capturedPath, TimeSpan requested, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(capturedPath) || !File.Exists(capturedPath)) throw new FileNotFoundException("RalvaRel не создал файл повтора.", capturedPath);
        // Local time to the second plus a GUID gives each draft its own folder, even when two are
        // made in the same second.
        var working = Path.Combine(_draftRoot, $"replay-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(working);
        var partial = Path.Combine(working, "replay-draft.partial.mp4");
        var output = Path.Combine(working, "replay-draft.mp4");
        try
        {
            await WaitForCommittedFileAsync(capturedPath, cancellationToken);
            // A whole-file stream copy with no trim, used only to get a faststart MP4 that the
            // editor can seek.
            var args = new[] { "-hide_banner", "-loglevel", "warning", "-y", "-fflags", "+genpts", "-i", capturedPath, "-map", "0:v:0", "-map", "0:a?", "-c", "copy", "-avoid_negative_ts", "make_zero", "-movflags", "+faststart", partial };
            var remux = await _ffmpeg.RunAsync(args, cancellationToken);
            if (!remux.Success) throw new InvalidDataException("Не удалось безопасно подготовить MP4 для редактора: " + LastUsefulLine(remux.StandardError));
            // A throw here reaches the catch below, which deletes the entire working folder,
            // including the partial file.
            var duration = await ValidateCompletedVideoAsync(partial, cancellationToken);
            File.Move(partial, output);
            try { File.Delete(capturedPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return new ReplayDraft(output, working, duration, requested);
        }
        catch { BufferService.TryDeleteDirectory(working); throw; }
    }

    /// <summary>
    /// Builds a draft from recent buffer segments. It first concatenates them by stream copy; if
    /// that output fails validation, it re-encodes the same list.
    /// </summary>
    public async Task<ReplayDraft> CreateDraftAsync(TimeSpan requested, CancellationToken cancellationToken = default)
    {
        var working = Path.Combine(_draftRoot, $"replay-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        var partsFolder = Path.Combine(working, "parts");
        Directory.CreateDirectory(partsFolder);
        try
        {
            // Segments are copied into the parts subfolder, so they are removed together with the
            // working folder on failure.
            var parts = await _buffer!.CopyRecentToAsync(partsFolder, requested, cancellationToken);
            if (parts.Count == 0) throw new InvalidOperationException("В буфере пока нет завершённых видеофрагментов. Подождите несколько секунд.");
            var listPath = Path.Combine(working, "concat.txt");
            // Paths are escaped for the concat list's single quotes; UTF-8 without a BOM leaves no
            // stray bytes before the first file directive.
            await File.WriteAllLinesAsync(listPath, parts.Select(part => "file '" + EscapeForConcat(part.Path) + "'"), new UTF8Encoding(false), cancellationToken);
            var output = Path.Combine(working, "replay-draft.mp4");
            var partial = Path.Combine(working, "replay-draft.partial.mp4");
            // The expected length is the sum of the part durations, e.g. 10 s + 10 s + 4.5 s gives
            // 24.5 s, passed as -t.
            var expectedDuration = TimeSpan.FromTicks(parts.Sum(part => part.Duration.Ticks));
            var expectedSeconds = expectedDuration.TotalSeconds.ToString("0.######", CultureInfo.InvariantCulture);
            // -safe 0 lets the list hold absolute paths; -shortest stops at the end of the shorter
            // of video and audio.
            var copyResult = await _ffmpeg.RunAsync(new[] { "-hide_banner", "-loglevel", "warning", "-y", "-fflags", "+genpts", "-f", "concat", "-safe", "0", "-i", listPath, "-map", "0:v:0", "-map", "0:a?", "-c", "copy", "-t", expectedSeconds, "-shortest", "-avoid_negative_ts", "make_zero", "-movflags", "+faststart", partial }, cancellationToken);
            // A failed copy skips validation and goes to the re-encode with a duration of zero.
            var duration = copyResult.Success ? await ValidateDraftAsync(partial, expectedDuration, cancellationToken) : TimeSpan.Zero;
            if (duration <= TimeSpan.Zero)
            {
                try { if (File.Exists(partial)) File.Delete(partial); } catch { }
                // The fallback re-encodes with libx264 ultrafast at CRF 26, yuv420p and 96k AAC,
                // keeping the same -t and -shortest limits.
                var encoded = await _ffmpeg.RunAsync(new[] { "-hide_banner", "-loglevel", "warning", "-y", "-f", "concat", "-safe", "0", "-i", listPath, "-map", "0:v:0", "-map", "0:a?", "-c:v", "libx264", "-preset", "ultrafast", "-tune", "zerolatency", "-crf", "26", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "96k", "-t", expectedSeconds, "-shortest", "-avoid_negative_ts", "make_zero", "-movflags", "+faststart", partial }, cancellationToken);
                if (!encoded.Success) throw new InvalidOperationException("Не удалось сформировать клип: " + LastUsefulLine(encoded.StandardError));
                duration = await ValidateDraftAsync(partial, expectedDuration, cancellationToken);
                if (duration <= TimeSpan.Zero) throw new InvalidDataException("Не удалось собрать целый воспроизводимый повтор. Повреждённые сегменты исключены; начните новую запись.");
            }
            // Overwriting is allowed because output lives inside this draft's own working folder.
            File.Move(partial, output, true);
            return new ReplayDraft(output, working, duration, requested);
        }
        catch { BufferService.TryDeleteDirectory(working); throw; }
    }

    /// <summary>
    /// Returns zero instead of throwing for a missing file, a file under 4096 bytes, a non-positive
    /// duration, a frame that fails to decode, or a drift above the larger of 1.5 s and 1.5%. For
    /// example, an expected 120 s allows 1.8 s of drift, while 30 s allows 1.5 s.
    /// </summary>
    private async Task<TimeSpan> ValidateDraftAsync(string path, TimeSpan expectedDuration, CancellationToken cancellationToken)
    {
        if (!File.Exists(path) || new FileInfo(path).Length < 4096) return TimeSpan.Zero;
        var duration = await _ffmpeg.ProbeDurationAsync(path, cancellationToken);
        if (duration <= TimeSpan.Zero || Math.Abs((duration - expectedDuration).TotalSeconds) > Math.Max(1.5, expectedDuration.TotalSeconds * 0.015)) return TimeSpan.Zero;
        // Frames are sampled at 100 ms, the midpoint, and 500 ms before the end. At 600 ms or less
        // the last sample becomes zero, and Distinct drops repeated points.
        var samples = new[] { TimeSpan.FromMilliseconds(100), TimeSpan.FromTicks(duration.Ticks / 2), duration > TimeSpan.FromMilliseconds(600) ? duration - TimeSpan.FromMilliseconds(500) : TimeSpan.Zero };
        foreach (var sample in samples.Distinct())
            if (!await _ffmpeg.CanDecodeVideoFrameAsync(path, sample, cancellationToken)) return TimeSpan.Zero;
        return duration;
    }

    /// <summary>
    /// The throwing check for capture and saved files: same size and frame samples, no expected
    /// duration, and the end sample is used only above 700 ms.
    /// </summary>
    private async Task<TimeSpan> ValidateCompletedVideoAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path) || new FileInfo(path).Length < 4096) throw new InvalidDataException("RalvaRel создал пустой или слишком короткий файл.");
        var duration = await _ffmpeg.ProbeDurationAsync(path, cancellationToken);
        if (duration <= TimeSpan.Zero) throw new InvalidDataException("Готовый повтор не содержит корректной временной шкалы.");
        var samples = new[] { TimeSpan.FromMilliseconds(100), TimeSpan.FromTicks(duration.Ticks / 2), duration > TimeSpan.FromMilliseconds(700) ? duration - TimeSpan.FromMilliseconds(500) : TimeSpan.Zero };
        foreach (var sample in samples.Distinct())
            if (!await _ffmpeg.CanDecodeVideoFrameAsync(path, sample, cancellationToken)) throw new InvalidDataException("Повтор RalvaRel не прошёл проверку изображения перед открытием редактора.");
        return duration;
    }

    /// <summary>
    /// Do not probe or copy a capture file while the recorder still owns it. A file becomes eligible only
    /// after it has the same length for two consecutive 150 ms checks; one left under 4096 bytes is
    /// then refused by the validation that follows.
    /// </summary>
    private static async Task WaitForCommittedFileAsync(string path, CancellationToken cancellationToken)
    {
        // -1 never equals a real length, so the first reading can never count as stable.
        long previousLength = -1;
        var stableChecks = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var info = new FileInfo(path);
            // A missing or changed file resets the count; a missing file keeps the loop polling
            // until it appears or the token cancels.
            if (info.Exists && info.Length == previousLength)
            {
                stableChecks++;
                // Stability needs three equal readings: the first sets previousLength and the next
                // two count, so about 300 ms at a constant size.
                if (stableChecks >= 2)
                {
                    try
                    {
                        // Sharing only Read and Delete fails while another handle holds write
                        // access. The IOException keeps polling with the count left at two or
                        // more, so the open is retried after the next equal reading.
                        using var probe = new FileStream(path, FileMode.Open, FileAccess.Read,
                            FileShare.Read | FileShare.Delete);
                        break;
                    }
                    catch (IOException) { }
                }
            }
            else stableChecks = 0;
            previousLength = info.Exists ? info.Length : -1;
            await Task.Delay(150, cancellationToken);
        }
    }
    /// <summary>
    /// Local time to the second; clashes get -2, -3 and so on, e.g. a second save within the same
    /// second ends in -2.mp4.
    /// </summary>
    private static string NextReplayPath(string folder)
    {
        var baseName = $"RalvaRel-{DateTime.Now:yyyy-MM-dd-HHmmss}"; var candidate = Path.Combine(folder, baseName + ".mp4"); var index = 2;
        while (File.Exists(candidate)) { candidate = Path.Combine(folder, $"{baseName}-{index}.mp4"); index++; }
        return candidate;
    }
    /// <summary>
    /// Backslashes become slashes, and each ' becomes '\'' (close quote, escaped quote, reopen),
    /// matching the list's single-quoted paths.
    /// </summary>
    private static string EscapeForConcat(string path) => path.Replace('\\', '/').Replace("'", "'\\''");
    /// <summary>
    /// Returns the last non-empty stderr line, or a fixed fallback message when stderr has no text.
    /// </summary>
    private static string LastUsefulLine(string text) => text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "неизвестная ошибка FFmpeg";
}
