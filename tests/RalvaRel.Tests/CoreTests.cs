/*
 * Tests the core services: settings save, load and migration, replay-buffer planning and
 * statistics, timers driven by an injected clock, per-video edit sidecars, description chapters,
 * storage-key validation, text repair, audio device classification, encoder exclusion, timeline
 * edits, and the order of upload refusals. Tests that touch disk share a per-instance temp folder,
 * which `Dispose` deletes.
 */
using RalvaRel.Core.Models;
using RalvaRel.Core.Services;

namespace RalvaRel.Tests;

public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a fresh instance for every test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ralvarel-core-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task SettingsSurviveSaveAndLoad()
    {
        var service = new SettingsService(Path.Combine(_folder, "settings.json"));
        // The hotkey is padded with spaces and the site is a loopback address, so both checks
        // below exercise normalisation.
        var settings = new AppSettings { BufferMinutes = 30, Quality = RecordingQuality.High, Hotkey = " Ctrl+F9 ", WebsiteBaseUrl = "http://127.0.0.1:5000" };
        await service.SaveAsync(settings);
        var loaded = await service.LoadAsync();
        Assert.Equal(30, loaded.BufferMinutes);
        Assert.Equal(RecordingQuality.High, loaded.Quality);
        Assert.Equal("Ctrl+F9", loaded.Hotkey);
        // A loopback site is refused and replaced by the default.
        Assert.Equal(AppSettings.DefaultWebsiteBaseUrl, loaded.WebsiteBaseUrl);
    }

    [Fact]
    public async Task OldSettingsAreMigratedAndBrokenOnesSetAside()
    {
        var path = Path.Combine(_folder, "settings.json");
        // This is version 8 JSON using older keys: a single microphone track number, PauseHotkey,
        // and a buffer of 7 minutes.
        await File.WriteAllTextAsync(path, """{"Version":8,"SeparateAudioTracks":true,"CaptureMicrophone":true,"MicrophoneAudioTrack":3,"BufferMinutes":7,"PauseHotkey":"Ctrl+P"}""");
        var service = new SettingsService(path);
        var old = await service.LoadAsync();
        Assert.Equal(AppSettings.CurrentVersion, old.Version);
        // The stored 7 is not kept. The loaded value is 15, the same value the broken file falls
        // back to below.
        Assert.Equal(15, old.BufferMinutes);
        Assert.Equal("Ctrl+P", old.PauseResumeHotkey);
        // Track 3 becomes a mask holding bit 0 (track 1) and bit 2 (track 3): 1 | 4 = 5. The track
        // list becomes [1, 3].
        Assert.Equal(1 | 1 << 2, Assert.Single(old.MicrophoneAudioRoutes).TrackMask);
        Assert.Equal([1, 3], old.AudioTracks.Select(track => track.Number));
        // A v9 microphone beside separated system audio keeps its own track.
        await File.WriteAllTextAsync(path, """{"Version":9,"SeparateAudioTracks":true,"SeparateCaptureSystemAudio":true,"CaptureMicrophone":true,"MicrophoneTrackMask":5}""");
        var separated = await service.LoadAsync();
        Assert.True(separated.SeparateAudioTracks);
        Assert.Equal(5, Assert.Single(separated.MicrophoneAudioRoutes).TrackMask);

        await File.WriteAllTextAsync(path, "{ not json");
        var broken = await service.LoadAsync();
        Assert.Equal(15, broken.BufferMinutes);
        // The unreadable file is moved aside under a "broken-" suffix, and defaults are returned.
        Assert.False(File.Exists(path));
        Assert.Single(Directory.GetFiles(_folder, "settings.json.broken-*"));
    }

    [Fact]
    public void BufferPlannerKeepsRequestedSpanAndSpares()
    {
        var start = DateTimeOffset.UnixEpoch;
        // Six segments, s0 to s5, each 10 seconds long, starting at 0, 10, … 50 seconds.
        var segments = Enumerable.Range(0, 6).Select(i => new RecordingSegment($"s{i}", start.AddSeconds(i * 10), TimeSpan.FromSeconds(10), 100)).ToArray();
        // With 25 seconds requested, cleanup removes only s0 when the third argument is 0, and s0
        // and s1 when it is 400.
        Assert.Equal(["s0"], BufferPlanner.PlanCleanup(segments, TimeSpan.FromSeconds(25), 0).Select(s => s.Path));
        Assert.Equal(["s0", "s1"], BufferPlanner.PlanCleanup(segments, TimeSpan.FromSeconds(25), 400).Select(s => s.Path));
        // The newest segments are taken until they cover 25 seconds: s5 and s4 give 20 seconds,
        // and adding s3 gives 30. They are returned oldest first.
        Assert.Equal(["s3", "s4", "s5"], BufferPlanner.SelectRecent(segments, TimeSpan.FromSeconds(25)).Select(s => s.Path));
    }

    [Fact]
    public void TimersRunCompleteOnceAndAreRemoved()
    {
        var now = DateTimeOffset.UnixEpoch;
        var path = Path.Combine(_folder, "timers.json");
        // The clock reads the captured `now`, so assigning to `now` moves time for the service.
        var timers = new ReplayTimerService(path, () => now);
        // A blank name becomes "Таймер". The 90-second timer starts at once.
        var timer = timers.Create("  ", 90, "builtin:4", start: true);
        Assert.Equal("Таймер", timer.Name);
        Assert.Equal(1, timers.ActiveCount);
        now = now.AddSeconds(30);
        // After 30 of 90 seconds, 60 seconds remain.
        Assert.Equal(TimeSpan.FromSeconds(60), timers.Remaining(timers.Timers[0]));
        Assert.Empty(timers.CompleteDue());
        now = now.AddSeconds(60);
        // At 90 seconds the timer is due exactly once. The following call returns nothing, so
        // completion clears its due state.
        Assert.Equal(timer.Id, Assert.Single(timers.CompleteDue()).Id);
        Assert.Empty(timers.CompleteDue());
        Assert.Throws<ArgumentException>(() => timers.Create("x", 10, "custom:nope", start: false));
        timers.Delete(timer.Id);
        // A new service reading the same file shows the delete was saved.
        Assert.Empty(new ReplayTimerService(path, () => now).Timers);
        Assert.Throws<InvalidOperationException>(() => timers.Start(timer.Id));
    }

    [Fact]
    public void LegacyTimerSoundsMapToBuiltIns()
    {
        var path = Path.Combine(_folder, "timers.json");
        // The legacy sound ids "bell" and "???" and a past end time from 2000 are loaded from
        // disk.
        File.WriteAllText(path, $$"""[{"Id":"{{Guid.NewGuid()}}","Name":"a","DurationSeconds":5,"SoundId":"bell","EndsAtUtc":null},{"Id":"{{Guid.NewGuid()}}","Name":"b","DurationSeconds":5,"SoundId":"???","EndsAtUtc":"2000-01-01T00:00:00Z"}]""");
        var timers = new ReplayTimerService(path);
        // "bell" maps to builtin:2 and an unknown id to builtin:1. Stored end times are cleared on
        // load, so no timer resumes running.
        Assert.Equal(["builtin:2", "builtin:1"], timers.Timers.Select(t => t.SoundId));
        Assert.All(timers.Timers, t => Assert.Null(t.EndsAtUtc));
    }

    [Fact]
    public async Task EditSidecarLoadsOnlyForTheSameVideo()
    {
        var video = Path.Combine(_folder, "clip.mp4");
        await File.WriteAllBytesAsync(video, new byte[1000]);
        var metadata = new VideoMetadataService();
        // The markers are out of order, and one lies beyond the 60-second duration.
        await metadata.SaveAsync(video, TimeSpan.FromSeconds(60), " note ", [new(70_000, "late"), new(5_000, "  kill  ")]);
        // A duration of 60.5 seconds still matches the saved 60, but 63 does not. Growing the file
        // by one byte also stops the sidecar from loading.
        var loaded = await metadata.LoadAsync(video, TimeSpan.FromSeconds(60.5));
        Assert.NotNull(loaded);
        Assert.Equal("note", loaded.Notes.Trim());
        Assert.Contains(loaded.Markers, marker => marker.PositionMs == 5_000);
        Assert.Null(await metadata.LoadAsync(video, TimeSpan.FromSeconds(63)));
        await File.AppendAllTextAsync(video, "x");
        Assert.Null(await metadata.LoadAsync(video, TimeSpan.FromSeconds(60)));
    }

    [Fact]
    public void DescriptionHasChaptersAndGivesBackUserNotes()
    {
        // 3,725,000 ms is 1:02:05 and 125,000 ms is 2:05. The newline becomes a space, and the
        // marker at -1 is dropped.
        var text = VideoDescription.Build("мои заметки", [new(3_725_000, "босс"), new(125_000, "line\nbreak"), new(-1, "skip")]);
        // The chapters are sorted after a "0:00 - Начало" entry, and a blank line separates them
        // from the user's notes.
        Assert.Equal(string.Join('\n', VideoDescription.Header, "0:00 - Начало", "2:05 - line break", "1:02:05 - босс", "", "мои заметки"), text);
        Assert.Equal("мои заметки", VideoDescription.UserNotes(text));
        // Building from an already built description gives the same text, because only the user
        // notes are carried over.
        Assert.Equal(text, VideoDescription.Build(text, [new(125_000, "line\nbreak"), new(3_725_000, "босс")]));
    }

    [Fact]
    public void DiskPathAcceptsOnlyKeysInsideTheRoot()
    {
        // Folder keys must end with "/". Keys outside the BB/ root, ".." segments, empty segments,
        // percent escapes and the .ralvarel-uploads folder are all refused.
        Assert.Equal("BB/a/", DiskPath.Validate("BB/a/", folder: true));
        Assert.Equal("BB/a/", DiskPath.Parent("BB/a/b/"));
        // The parent of the root is the root itself, so walking upward stops there.
        Assert.Equal(DiskPath.Root, DiskPath.Parent(DiskPath.Root));
        foreach (var bad in new[] { "CC/a", "BB/../x", "BB//x", "BB/a%20", "BB/.ralvarel-uploads/x" })
            Assert.Throws<ArgumentException>(() => DiskPath.Validate(bad));
        Assert.Throws<ArgumentException>(() => DiskPath.Validate("BB/a", folder: true));
        // `Name` accepts a single segment only; a slash or a leading space is refused.
        Assert.Equal("clip.mp4", DiskPath.Name("clip.mp4"));
        Assert.Throws<ArgumentException>(() => DiskPath.Name("a/b"));
        Assert.Throws<ArgumentException>(() => DiskPath.Name(" a"));
    }

    [Fact]
    public void MisdecodedTextIsRepairedAndPlainTextKept()
    {
        // UTF-8 bytes that were read as Windows-1251 are turned back into the intended Cyrillic,
        // while correct Cyrillic passes through unchanged.
        Assert.Equal("Привет", TextEncodingRepair.RepairUtf8DecodedAsWindows1251("РџСЂРёРІРµС‚"));
        Assert.Equal("Русский Свет", TextEncodingRepair.RepairUtf8DecodedAsWindows1251("Русский Свет"));
    }

    [Fact]
    public void LoopbackDevicesAreRecognised()
    {
        Assert.True(AudioDeviceClassifier.IsLikelyLoopback("Stereo Mix (Realtek)"));
        Assert.True(AudioDeviceClassifier.IsLikelyLoopback("Стерео микшер"));
        Assert.False(AudioDeviceClassifier.IsLikelyLoopback("Микрофон (USB)"));
    }

    [Fact]
    public void BufferStatisticsTrimWholeGroupsPastTheLimit()
    {
        // Each second adds a 100-byte keyframe and a 10-byte frame half a second later, with
        // timestamps in microseconds.
        var statistics = new ReplayBufferStatistics(0, TimeSpan.FromSeconds(2));
        for (var second = 0; second <= 5; second++)
        {
            statistics.Add(100, second * 1_000_000L, videoKeyframe: true);
            statistics.Add(10, second * 1_000_000L + 500_000, videoKeyframe: false);
        }
        // Seconds 4 and 5 give 110 + 110 = 220 bytes, spanning 4.0 to 5.5 = 1.5 seconds. Keeping
        // second 3 as well would make the span 2.5 seconds, over the 2-second limit, so that whole
        // group goes.
        Assert.Equal((220L, TimeSpan.FromSeconds(1.5)), statistics.Snapshot());
        statistics.Reset();
        Assert.Equal((0L, TimeSpan.Zero), statistics.Snapshot());
    }

    [Fact]
    public void HardwareEncoderIsExcludedAfterTwoQuickFailures()
    {
        // Two x264 failures at the same instant exclude nothing.
        var policy = new EncoderRecoveryPolicy();
        var now = DateTime.UtcNow;
        policy.RecordFailure("obs_x264", now);
        policy.RecordFailure("obs_x264", now);
        policy.RecordFailure("obs_nvenc_h264_tex", now);
        // NVENC failures two minutes apart do not exclude it, but a third failure 30 seconds after
        // the second does.
        policy.RecordFailure("obs_nvenc_h264_tex", now.AddMinutes(2));
        Assert.Empty(policy.ExcludedEncoders);
        policy.RecordFailure("obs_nvenc_h264_tex", now.AddMinutes(2.5));
        Assert.Equal(["obs_nvenc_h264_tex"], policy.ExcludedEncoders);
        policy.Reset();
        Assert.Empty(policy.ExcludedEncoders);
    }

    [Fact]
    public void TimelineSplitsAndCutsRanges()
    {
        static TimeSpan s(double seconds) => TimeSpan.FromSeconds(seconds);
        // The first range supplies 10 seconds of output, so output time 15 falls 5 seconds into
        // the second range, at source time 25.
        var split = TimelineEditor.SplitAtOutputTime([new(s(0), s(10)), new(s(20), s(30))], s(15), s(1));
        Assert.Equal([new(s(0), s(10)), new(s(20), s(25)), new(s(25), s(30))], split);
        // At output time 10.5 the split would leave a 0.5-second piece, shorter than the 1-second
        // minimum, so nothing is split.
        Assert.Equal(2, TimelineEditor.SplitAtOutputTime([new(s(0), s(10)), new(s(20), s(30))], s(10.5), s(1)).Count);
        var cut = TimelineEditor.RemoveRange([new(s(0), s(10))], new(s(4), s(6)), s(10));
        Assert.Equal([new(s(0), s(4)), new(s(6), s(10))], cut);
        Assert.Equal(s(8), TimelineEditor.TotalDuration(cut));
        // Reversed ends are swapped, giving 4 to 10, and the end is then limited to 6.
        Assert.Equal(new TimelineRange(s(4), s(6)), new TimelineRange(s(10), s(4)).Normalize(s(6)));
    }

    [Fact]
    public void UploadRefusalsComeInFixedOrder()
    {
        // The helper builds a plan from cloud availability, whether it is configured and whether
        // timecodes are allowed, together with the remaining video count and storage.
        static RalvaRelSubscriptionState State(bool cloud, bool configured, int? videosRemaining, long? storageRemaining, bool timecodes) =>
            new(new("p", "План", 0, false, "", cloud, 10, 1000, null, timecodes, false, configured, false, []),
                new(0, 0, 0, 0, videosRemaining, storageRemaining));
        // Each following line clears the earlier refusal to reach the next one: no cloud, not
        // configured, video limit, too little storage for 5000, and then markers on a plan without
        // timecodes.
        Assert.Contains("Облачная загрузка не входит", SubscriptionPolicy.GetUploadRestriction(State(false, false, 0, 0, false), 5000, true));
        Assert.Contains("не настроены", SubscriptionPolicy.GetUploadRestriction(State(true, false, 0, 0, false), 5000, true));
        Assert.Contains("Лимит видео", SubscriptionPolicy.GetUploadRestriction(State(true, true, null, 0, false), 5000, true));
        Assert.Contains("недостаточно места", SubscriptionPolicy.GetUploadRestriction(State(true, true, 1, 100, false), 5000, true));
        Assert.Contains("Метки", SubscriptionPolicy.GetUploadRestriction(State(true, true, 1, 100, false), 50, true));
        Assert.Null(SubscriptionPolicy.GetUploadRestriction(State(true, true, 1, 100, true), 50, true));
        // A null state still produces a refusal message rather than allowing the upload.
        Assert.NotNull(SubscriptionPolicy.GetUploadRestriction(null!));
    }
}
