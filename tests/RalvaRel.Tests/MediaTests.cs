/*
 * Runs the app's media services against real FFmpeg processes. The static constructor links the
 * system's ffmpeg and ffprobe into the output's tools folder under .exe names. Each test builds
 * synthetic inputs from lavfi sources through MakeVideoAsync or a direct RunAsync call, and hands
 * them to ReplayService, VideoExporter or TimerSoundLibrary. The results are checked by probing
 * durations, audio stream counts, loudness and distinct frames. Every instance owns a fresh
 * temporary folder that Dispose deletes recursively, and the disk-full theory swaps in fake
 * disk-space and process callbacks instead of filling a disk.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalvaRel.App.Infrastructure;
using RalvaRel.App.Services;
using RalvaRel.Core.Models;

namespace RalvaRel.Tests;

/// <summary>
/// Saving, drafts, export and timer sounds through Debian's FFmpeg, linked in as tools/*.exe.
/// </summary>
public sealed class MediaTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own uniquely named folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ralvarel-media-").FullName;
    private readonly FfmpegService _ffmpeg = new();

    /// <summary>
    /// Runs once per process, before the first instance is made; WebsiteTests triggers it
    /// explicitly so its screenshot test finds the same links.
    /// </summary>
    static MediaTests()
    {
        // CreateDirectory returns the existing folder when it is already there, so a second run
        // over the same output passes this step.
        var tools = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "tools")).FullName;
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
            try { File.CreateSymbolicLink(Path.Combine(tools, tool + ".exe"), "/usr/bin/" + tool); }
            catch (IOException) { } // already linked
    }

    /// <summary>
    /// The recursive delete removes every subfolder a test wrote, such as library, drafts and out.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// A test-pattern video (key frame every second) with the given number of tone tracks; a
    /// replay-buffer capture is fragmented, and AAC priming then starts it before zero.
    /// </summary>
    private async Task<string> MakeVideoAsync(string name, double seconds, int audioTracks = 1, string picture = "testsrc=rate=25", bool fragmented = false)
    {
        var path = Path.Combine(_folder, name);
        // Every picture is 160x120 so encodes stay quick, and picture lets a test swap the lavfi
        // source, for example for a still colour.
        var arguments = new List<string> { "-loglevel", "error", "-f", "lavfi", "-i", $"{picture}:size=160x120:duration={seconds}" };
        // Track n plays a sine at 440 + 220·n Hz, so two tracks are 440 and 660 Hz.
        for (var track = 0; track < audioTracks; track++) arguments.AddRange(["-f", "lavfi", "-i", $"sine=f={440 + 220 * track}:d={seconds}"]);
        // Input 0 is the picture and inputs 1..audioTracks are the tones; explicit maps keep every
        // tone as its own stream, where FFmpeg would otherwise pick one audio stream. With two
        // tracks this maps 0, 1 and 2.
        for (var input = 0; input <= audioTracks; input++) arguments.AddRange(["-map", $"{input}"]);
        // -g 25 at 25 fps puts a key frame every second, which the replay test relies on to place
        // a cut between key frames.
        arguments.AddRange(["-c:v", "libx264", "-g", "25", "-pix_fmt", "yuv420p", "-c:a", "aac", .. fragmented ? ["-movflags", "frag_keyframe+empty_moov+delay_moov"] : Array.Empty<string>(), path]);
        // A rejected FFmpeg run fails the test here, so later asserts never meet a missing input.
        Assert.True((await _ffmpeg.RunAsync(arguments)).Success);
        return path;
    }

    [Fact]
    public async Task ReplaySavedWithAWindowKeepsItsLengthAndTracksAndRemovesTheCapture()
    {
        var capture = await MakeVideoAsync("capture.mp4", 3, audioTracks: 2);
        var library = Path.Combine(_folder, "library");
        // The last 1.5 s start between key frames, so the range is re-encoded.
        var saved = await new ReplayService(_ffmpeg, Path.Combine(_folder, "drafts"))
            .SaveCapturedReplayAsync(capture, library, new ReplaySaveWindow(TimeSpan.FromSeconds(1.5)), default, new AppSettings());
        Assert.Equal(saved.FilePath, Assert.Single(Directory.GetFiles(library)));
        Assert.Matches(@"RalvaRel-\d{4}-\d\d-\d\d-\d{6}\.mp4$", saved.FilePath);
        // The 1.5 s window is allowed ±0.25 s.
        Assert.InRange((await _ffmpeg.ProbeDurationAsync(saved.FilePath)).TotalSeconds, 1.25, 1.75);
        Assert.Equal(2, await _ffmpeg.ProbeAudioStreamCountAsync(saved.FilePath));
        // A successful save consumes the capture file.
        Assert.False(File.Exists(capture));
        // The last 2 s of a fragmented capture begin on the key frame at 2 s, which FFmpeg seeks
        // past (it counts from the negative start), so a stream copy would keep a second more.
        var fragmented = await MakeVideoAsync("fragmented.mp4", 4, audioTracks: 2, fragmented: true);
        var cut = await new ReplayService(_ffmpeg, Path.Combine(_folder, "drafts"))
            .SaveCapturedReplayAsync(fragmented, library, new ReplaySaveWindow(TimeSpan.FromSeconds(2)), default, new AppSettings());
        // A ±0.1 s range, so a copy that kept the extra second (3 s) fails here.
        Assert.InRange((await _ffmpeg.ProbeDurationAsync(cut.FilePath)).TotalSeconds, 1.9, 2.1);
    }

    [Fact]
    public async Task DraftIsMadeFromACapturedFile()
    {
        var capture = await MakeVideoAsync("capture.mp4", 2);
        var drafts = Path.Combine(_folder, "drafts");
        var draft = await new ReplayService(_ffmpeg, drafts).CreateDraftFromCapturedFileAsync(capture, TimeSpan.FromMinutes(1));
        Assert.Equal(Path.Combine(draft.WorkingDirectory, "replay-draft.mp4"), draft.FilePath);
        // Each draft gets its own working folder directly inside the drafts folder.
        Assert.Equal(drafts, Path.GetDirectoryName(draft.WorkingDirectory));
        Assert.InRange(draft.Duration.TotalSeconds, 1.9, 2.1);
        // Decoding a frame at 1 s proves the draft plays past its start, not only that it probes.
        Assert.True(await _ffmpeg.CanDecodeVideoFrameAsync(draft.FilePath, TimeSpan.FromSeconds(1)));
        Assert.False(File.Exists(capture));
    }

    [Fact]
    public async Task ExportJoinsClipsOfTwoFilesInTimelineOrder()
    {
        // A still red picture without sound, then a moving pattern with two tracks.
        var still = await MakeVideoAsync("still.mp4", 3, audioTracks: 0, picture: "color=c=red:rate=25");
        var moving = await MakeVideoAsync("moving.mp4", 2, audioTracks: 2);
        var target = Path.Combine(_folder, "out", "export.mp4");
        // Ranges read as start and end: 0.5–2 s of the still (1.5 s) plus 1–2 s of the moving clip
        // (1 s) make the 2.5 s checked below.
        await new VideoExporter(_ffmpeg).ExportAsync(
            [
                new VideoTimelineClip(still, TimeSpan.FromSeconds(3), new TimelineRange(TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(2))),
                new VideoTimelineClip(moving, TimeSpan.FromSeconds(2), new TimelineRange(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)))
            ], target, new AppSettings(), null, default);
        Assert.InRange((await _ffmpeg.ProbeDurationAsync(target)).TotalSeconds, 2.4, 2.6);
        // A silent clip followed by a two-track clip still yields a single audio stream.
        Assert.Equal(1, await _ffmpeg.ProbeAudioStreamCountAsync(target));
        // The moving clip's tones are kept, not replaced by silence.
        var volume = await _ffmpeg.RunAsync(["-ss", "1.6", "-i", target, "-map", "0:a", "-af", "volumedetect", "-f", "null", "-"]);
        Assert.True(double.Parse(Regex.Match(volume.StandardError, @"max_volume: (\S+) dB").Groups[1].Value, CultureInfo.InvariantCulture) > -30);
        // The first 1.4 s are the red still, so at most two distinct frames may appear.
        Assert.True(await _ffmpeg.CountUniqueVideoFramesAsync(target, TimeSpan.Zero, TimeSpan.FromSeconds(1.4)) <= 2);
        // 0.8 s at 25 fps is about 20 frames, and the moving pattern must show at least 15
        // distinct ones.
        Assert.True(await _ffmpeg.CountUniqueVideoFramesAsync(target, TimeSpan.FromSeconds(1.6), TimeSpan.FromSeconds(0.8)) >= 15);
        // Only export.mp4 remains in out, so no working files are left beside it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)!));
        // Twenty short cuts: a frame gained per clip would fail the exporter's length check.
        var cuts = Path.Combine(_folder, "out", "cuts.mp4");
        // Twenty copies of the 0.5–1.3 s range, 0.8 s each, add up to 16 s.
        await new VideoExporter(_ffmpeg).ExportAsync(moving, Enumerable.Repeat(new TimelineRange(TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1.3)), 20).ToArray(), cuts, new AppSettings());
        // ±0.05 s is barely more than one 40 ms frame across all twenty clips, so no per-clip
        // excess can add up unnoticed.
        Assert.InRange((await _ffmpeg.ProbeDurationAsync(cuts)).TotalSeconds, 15.95, 16.05);
    }

    [Fact]
    public async Task ImportedTimerSoundIsListedBesideTheShippedOnesAndResolves()
    {
        // A non-Latin file name checks that the display name is built from it.
        var source = Path.Combine(_folder, "Колокол.wav");
        Assert.True((await _ffmpeg.RunAsync(["-loglevel", "error", "-f", "lavfi", "-i", "sine=d=0.5", source])).Success);
        // customRoot keeps imported sounds inside the test folder.
        var library = new TimerSoundLibrary(customRoot: Path.Combine(_folder, "sounds"));
        var choice = await library.ImportAsync(source);
        // The display name is a prefix followed by the file name without its extension.
        Assert.Equal("Свой: Колокол", choice.Name);
        // The imported sound is listed after the three built-in choices.
        Assert.Equal(["builtin:1", "builtin:2", "builtin:3", choice.Id], library.GetChoices().Select(item => item.Id));
        Assert.Equal(1, await _ffmpeg.ProbeAudioStreamCountAsync(library.ResolvePath(choice.Id)!));
        Assert.NotNull(library.ResolvePath("builtin:1"));
    }

    [Fact]
    public async Task MissingOrEmptyCaptureIsReported()
    {
        var service = new ReplayService(_ffmpeg, Path.Combine(_folder, "drafts"));
        var missing = Path.Combine(_folder, "missing.mp4");
        // The short overload, without window or settings, reports a missing file the same way.
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.SaveCapturedReplayAsync(missing, _folder));
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.CreateDraftFromCapturedFileAsync(missing, TimeSpan.FromMinutes(1)));
        // A capture the recorder left nearly empty is refused, not waited on forever.
        var empty = Path.Combine(_folder, "empty.mp4");
        // 100 zero bytes: a file that exists but holds no readable media.
        await File.WriteAllBytesAsync(empty, new byte[100]);
        // WaitAsync turns a hang into a TimeoutException after 10 s, which fails the
        // InvalidDataException check.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.SaveCapturedReplayAsync(empty, _folder).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SaveStopsWithTheSpaceMessageWhenTheDiskIsFull(bool ffmpegRunsOut)
    {
        var capture = await MakeVideoAsync("capture.mp4", 2);
        var library = Path.Combine(_folder, "library");
        // Either the check before writing sees 1 MB free, or FFmpeg fails with ENOSPC.
        var service = new ReplayService(_ffmpeg, Path.Combine(_folder, "drafts"),
            _ => new ReplayDiskSpace("/", ffmpegRunsOut ? 100L << 30 : 1L << 20),
            (_, _) => Task.FromResult(new ProcessRunResult(1, "", "av_interleaved_write_frame(): No space left on device\n")));
        var error = await Assert.ThrowsAsync<IOException>(() => service.SaveCapturedReplayAsync(capture, library));
        Assert.StartsWith("Недостаточно места на диске", error.Message);
        // Free space appears in the message with its unit: 100 GiB as 100,0 with a decimal comma,
        // 1 MiB as a whole 1.
        Assert.Contains(ffmpegRunsOut ? "свободно 100,0 ГБ" : "свободно 1 МБ", error.Message);
        // A refused save leaves no partial file in the library and, unlike a successful one, keeps
        // the capture.
        Assert.Empty(Directory.GetFiles(library));
        Assert.True(File.Exists(capture));
    }
}
