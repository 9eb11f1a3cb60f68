using System.Globalization;
using System.Text;
using RalvaRel.Core.Models;

namespace RalvaRel.App.Services;

/// <summary>
/// Encodes edited timelines and cut replay ranges to MP4 (H.264 at the settings' quality, AAC).
/// </summary>
public sealed class VideoExporter(FfmpegService ffmpeg)
{
    /// <summary>
    /// Joins the clips in timeline order into one MP4. Every clip is scaled into the first clip's
    /// frame and rate, and its audio streams are mixed into one stereo track (as the editor's
    /// preview plays them); a clip without sound gets silence. Progress runs from 0 to 1.
    /// </summary>
    public async Task ExportAsync(IReadOnlyList<VideoTimelineClip> clips, string target, AppSettings settings, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        var parts = clips.Select(clip => clip with { Range = clip.Range.Normalize(clip.SourceDuration) }).Where(clip => clip.Range.Duration > TimeSpan.Zero).ToArray();
        if (parts.Length == 0) throw new InvalidOperationException("На ленте нет фрагментов для сохранения.");
        var format = await ffmpeg.ProbeVideoFormatAsync(parts[0].SourcePath, cancellationToken);
        // H.264 in 4:2:0 needs even sizes.
        var width = Math.Max(2, format.Width / 2 * 2);
        var height = Math.Max(2, format.Height / 2 * 2);
        var rate = Number(format.FramesPerSecond > 0 ? format.FramesPerSecond : settings.EffectiveFramesPerSecond);
        var audioCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var arguments = new List<string> { "-hide_banner", "-loglevel", "warning", "-y", "-nostdin", "-nostats", "-progress", "pipe:1" };
        var filter = new StringBuilder();
        for (var index = 0; index < parts.Length; index++)
        {
            var clip = parts[index];
            if (!audioCounts.TryGetValue(clip.SourcePath, out var audio))
                audioCounts[clip.SourcePath] = audio = await ffmpeg.ProbeAudioStreamCountAsync(clip.SourcePath, cancellationToken);
            var length = Number(clip.Range.Duration.TotalSeconds);
            arguments.AddRange(["-ss", Number(clip.Range.Start.TotalSeconds), "-t", length, "-i", clip.SourcePath]);
            // Each clip's picture is timed from zero before fps=, so no clip gains a frame.
            filter.Append($"[{index}:v:0]setpts=PTS-STARTPTS,scale={width}:{height}:force_original_aspect_ratio=decrease,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps={rate},format=yuv420p[v{index}];");
            if (audio == 0) filter.Append("anullsrc=r=48000:cl=stereo");
            else if (audio == 1) filter.Append($"[{index}:a:0]");
            else filter.Append(string.Concat(Enumerable.Range(0, audio).Select(stream => $"[{index}:a:{stream}]")))
                .Append($"amix=inputs={audio}:duration=longest:dropout_transition=0:normalize=0,alimiter=limit=0.95,");
            // Padding then trimming holds each clip's sound to its picture, so the joins never drift.
            filter.Append(audio == 0 ? "," : "").Append($"aformat=sample_rates=48000:channel_layouts=stereo,apad,atrim=duration={length}[a{index}];");
        }
        filter.Append(string.Concat(Enumerable.Range(0, parts.Length).Select(index => $"[v{index}][a{index}]"))).Append($"concat=n={parts.Length}:v=1:a=1[v][a]");
        var expected = TimeSpan.FromTicks(parts.Sum(clip => clip.Range.Duration.Ticks));
        var partial = target + $".{Guid.NewGuid():N}.partial.mp4";
        arguments.AddRange(["-filter_complex", filter.ToString(), "-map", "[v]", "-map", "[a]", .. VideoEncoding(settings), "-movflags", "+faststart", partial]);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
            var result = await ffmpeg.RunAsync(arguments, line =>
            {
                // out_time_us is the written output time in microseconds.
                if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.AsSpan("out_time_us=".Length), out var microseconds) && microseconds > 0)
                    progress?.Report(Math.Clamp(microseconds * 10.0 / expected.Ticks, 0, 1));
            }, cancellationToken);
            Check(result, target, "Не удалось собрать видео: ");
            // The result is checked before it takes the target's name: its length must match the
            // timeline and its middle must decode.
            var duration = await ffmpeg.ProbeDurationAsync(partial, cancellationToken);
            if (Math.Abs((duration - expected).TotalSeconds) > Math.Max(0.5, expected.TotalSeconds * 0.01) ||
                !await ffmpeg.CanDecodeVideoFrameAsync(partial, TimeSpan.FromTicks(duration.Ticks / 2), cancellationToken))
                throw new InvalidDataException("Собранное видео не прошло проверку. Попробуйте сохранить ещё раз.");
            File.Move(partial, target, overwrite: true);
            progress?.Report(1);
        }
        finally { try { if (File.Exists(partial)) File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// Ranges of one source file, joined in the order given.
    /// </summary>
    public async Task ExportAsync(string source, IReadOnlyList<TimelineRange> ranges, string target, AppSettings settings, CancellationToken cancellationToken = default)
    {
        var duration = await ffmpeg.ProbeDurationAsync(source, cancellationToken);
        await ExportAsync(ranges.Select(range => new VideoTimelineClip(source, duration, range)).ToArray(), target, settings, null, cancellationToken);
    }

    /// <summary>
    /// Re-encodes one range of a replay for a cut that does not start on a keyframe; every audio
    /// stream is kept as its own track.
    /// </summary>
    public async Task EncodeReplayRangeAsync(string source, TimelineRange range, string target, AppSettings settings, CancellationToken cancellationToken = default)
    {
        var result = await ffmpeg.RunAsync(
        [
            "-hide_banner", "-loglevel", "warning", "-y", "-nostdin", "-ss", Number(range.Start.TotalSeconds), "-i", source,
            "-t", Number(range.Duration.TotalSeconds), "-map", "0:v:0", "-map", "0:a?", "-map_metadata", "0",
            .. VideoEncoding(settings), "-movflags", "+faststart", target
        ], cancellationToken);
        Check(result, target, "Не удалось вырезать участок повтора: ");
    }

    private static string[] VideoEncoding(AppSettings settings) =>
    [
        "-c:v", "libx264", "-preset", "veryfast", "-crf", settings.Crf.ToString(CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p",
        "-c:a", "aac", "-b:a", $"{settings.AudioBitrateKbps}k"
    ];

    private static void Check(Infrastructure.ProcessRunResult result, string target, string failure)
    {
        // A full disk gets the space message rather than FFmpeg's last line.
        ReplaySaveStorage.ThrowIfDiskFull(result.StandardError, Path.GetDirectoryName(Path.GetFullPath(target))!);
        if (!result.Success)
            throw new InvalidOperationException(failure + (result.StandardError.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "неизвестная ошибка FFmpeg"));
    }

    private static string Number(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
