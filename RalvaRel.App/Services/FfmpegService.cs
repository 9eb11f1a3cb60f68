using System.Globalization;
using System.Text.Json;
using RalvaRel.App.Infrastructure;

namespace RalvaRel.App.Services;

/// <summary>
/// Runs the FFmpeg and FFprobe builds shipped in tools\ beside the program. Every probe reads the
/// file itself; nothing is cached here.
/// </summary>
public sealed class FfmpegService
{
    private readonly string _ffmpegPath = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg.exe");
    private readonly string _ffprobePath = Path.Combine(AppContext.BaseDirectory, "tools", "ffprobe.exe");

    public bool IsAvailable => File.Exists(_ffmpegPath) && File.Exists(_ffprobePath);

    public Task<ProcessRunResult> RunAsync(IEnumerable<string> arguments, CancellationToken cancellationToken = default)
        => ProcessRunner.RunAsync(_ffmpegPath, arguments, cancellationToken);

    /// <summary>
    /// Hands each line of FFmpeg's standard output to the callback as it arrives (for -progress).
    /// </summary>
    internal Task<ProcessRunResult> RunAsync(IEnumerable<string> arguments, Action<string> outputLine, CancellationToken cancellationToken)
        => ProcessRunner.RunAsync(_ffmpegPath, arguments, cancellationToken, outputLine);

    /// <summary>
    /// Container duration; zero when the file cannot be probed, so callers treat it as unusable.
    /// </summary>
    public async Task<TimeSpan> ProbeDurationAsync(string path, CancellationToken cancellationToken = default)
    {
        var result = await ProcessRunner.RunAsync(_ffprobePath, ["-v", "error", "-show_entries", "format=duration", "-of", "default=noprint_wrappers=1:nokey=1", path], cancellationToken);
        return result.Success ? Seconds(result.StandardOutput.Trim()) : TimeSpan.Zero;
    }

    /// <summary>
    /// The first video stream's duration and the container's. A fragmented MP4 carries no stream
    /// duration, so the video length is then read from the end of its last packet.
    /// </summary>
    public async Task<MediaDurations> ProbeMediaDurationsAsync(string path, CancellationToken cancellationToken = default)
    {
        using var probe = await ProbeJsonAsync(["-select_streams", "v:0", "-show_entries", "stream=duration:format=duration,start_time", path], cancellationToken);
        var root = probe.RootElement;
        var container = Seconds(root.GetProperty("format"), "duration");
        var streams = root.GetProperty("streams");
        if (streams.GetArrayLength() == 0) return new MediaDurations(TimeSpan.Zero, container);
        var video = Seconds(streams[0], "duration");
        if (video <= TimeSpan.Zero)
        {
            using var packets = await ProbeJsonAsync(["-select_streams", "v:0", "-show_entries", "packet=pts_time,duration_time", path], cancellationToken);
            var start = Seconds(root.GetProperty("format"), "start_time");
            foreach (var packet in packets.RootElement.GetProperty("packets").EnumerateArray())
            {
                var end = Seconds(packet, "pts_time") + Seconds(packet, "duration_time") - start;
                if (end > video) video = end;
            }
        }
        return new MediaDurations(video, container);
    }

    public async Task<int> ProbeAudioStreamCountAsync(string path, CancellationToken cancellationToken = default)
    {
        using var probe = await ProbeJsonAsync(["-select_streams", "a", "-show_entries", "stream=index", path], cancellationToken);
        return probe.RootElement.TryGetProperty("streams", out var streams) ? streams.GetArrayLength() : 0;
    }

    /// <summary>
    /// True when a video keyframe lies at or up to 50 ms before the position (timeline time from
    /// the file's start, which may be negative), so a stream copy cut there, which starts at the
    /// keyframe at or before the cut, keeps the requested range.
    /// </summary>
    public async Task<bool> IsVideoKeyframeAsync(string path, TimeSpan position, CancellationToken cancellationToken = default)
    {
        var from = Math.Max(0, position.TotalSeconds - 2).ToString("0.######", CultureInfo.InvariantCulture);
        var to = (position.TotalSeconds + 2).ToString("0.######", CultureInfo.InvariantCulture);
        try
        {
            using var probe = await ProbeJsonAsync(["-select_streams", "v:0", "-read_intervals", $"{from}%{to}", "-show_entries", "packet=pts_time,flags:format=start_time", path], cancellationToken);
            // AAC priming gives a fragmented capture a negative start, from which FFmpeg counts -ss.
            var start = probe.RootElement.GetProperty("format").TryGetProperty("start_time", out var value) &&
                double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : 0;
            return probe.RootElement.GetProperty("packets").EnumerateArray().Any(packet =>
                packet.TryGetProperty("flags", out var flags) && flags.GetString()?.Contains('K') == true &&
                position.TotalSeconds - (Seconds(packet, "pts_time").TotalSeconds - start) is >= -0.000001 and <= 0.05);
        }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// Decodes one video frame at the position; false when FFmpeg fails or yields no frame.
    /// </summary>
    public async Task<bool> CanDecodeVideoFrameAsync(string path, TimeSpan position, CancellationToken cancellationToken = default)
        => (await ReadFrameHashesAsync(path, position, null, 1, cancellationToken)).Count == 1;

    /// <summary>
    /// Distinct decoded pictures in the window; repeated (duplicated) frames count once.
    /// </summary>
    public async Task<int> CountUniqueVideoFramesAsync(string path, TimeSpan start, TimeSpan duration, CancellationToken cancellationToken = default)
        => (await ReadFrameHashesAsync(path, start, duration, null, cancellationToken)).Distinct(StringComparer.Ordinal).Count();

    /// <summary>
    /// Every decoded frame in the window, and how many of them differ from the frame before.
    /// </summary>
    public async Task<VideoFrameMotionSample> CountChangedVideoFramesAsync(string path, TimeSpan start, TimeSpan duration, CancellationToken cancellationToken = default)
    {
        var hashes = await ReadFrameHashesAsync(path, start, duration, null, cancellationToken);
        return new VideoFrameMotionSample(hashes.Count, hashes.Skip(1).Where((hash, index) => hash != hashes[index]).Count());
    }

    internal async Task<VideoFormatInfo> ProbeVideoFormatAsync(string path, CancellationToken cancellationToken = default)
    {
        using var probe = await ProbeJsonAsync(["-select_streams", "v:0", "-show_entries", "stream=width,height,avg_frame_rate,r_frame_rate", path], cancellationToken);
        var streams = probe.RootElement.GetProperty("streams");
        if (streams.GetArrayLength() == 0) throw new InvalidDataException($"В файле {Path.GetFileName(path)} нет видео.");
        var stream = streams[0];
        var rate = Rate(stream, "avg_frame_rate");
        return new VideoFormatInfo(stream.GetProperty("width").GetInt32(), stream.GetProperty("height").GetInt32(), rate > 0 ? rate : Rate(stream, "r_frame_rate"));
    }

    /// <summary>
    /// One MD5 per decoded frame, in decode order. Passthrough timing keeps FFmpeg from adding or
    /// dropping frames, so the count is what the stream holds.
    /// </summary>
    private async Task<List<string>> ReadFrameHashesAsync(string path, TimeSpan start, TimeSpan? duration, int? frames, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-ss", start.TotalSeconds.ToString("0.######", CultureInfo.InvariantCulture), "-i", path };
        if (duration is { } length) arguments.AddRange(["-t", length.TotalSeconds.ToString("0.######", CultureInfo.InvariantCulture)]);
        if (frames is { } count) arguments.AddRange(["-frames:v", count.ToString(CultureInfo.InvariantCulture)]);
        arguments.AddRange(["-map", "0:v:0", "-fps_mode", "passthrough", "-f", "framemd5", "-"]);
        var result = await RunAsync(arguments, cancellationToken);
        if (!result.Success) return [];
        // framemd5 lines: stream, dts, pts, duration, size, hash; comments start with '#'.
        return result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith('#'))
            .Select(line => line[(line.LastIndexOf(',') + 1)..].Trim())
            .ToList();
    }

    private async Task<JsonDocument> ProbeJsonAsync(IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var result = await ProcessRunner.RunAsync(_ffprobePath, ["-v", "error", "-of", "json", .. arguments], cancellationToken);
        if (!result.Success)
            throw new InvalidDataException("FFprobe не смог прочитать файл: " + (result.StandardError.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "неизвестная ошибка"));
        return JsonDocument.Parse(result.StandardOutput);
    }

    private static TimeSpan Seconds(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? Seconds(value.GetString()) : TimeSpan.Zero;

    /// <summary>
    /// FFprobe writes "N/A" for unknown values; anything unparsable or negative reads as zero.
    /// </summary>
    private static TimeSpan Seconds(string? text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds > 0 && double.IsFinite(seconds)
            ? TimeSpan.FromSeconds(seconds)
            : TimeSpan.Zero;

    private static double Rate(JsonElement stream, string name)
    {
        var parts = (stream.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "").Split('/');
        return parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator) &&
               double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator) && denominator > 0
            ? numerator / denominator
            : 0;
    }
}
