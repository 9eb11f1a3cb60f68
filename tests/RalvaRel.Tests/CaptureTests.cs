/*
 * Tests the capture-side helpers: hotkey and screenshot-shortcut parsing into one canonical
 * spelling, a scheduler that runs queued work on a single worker thread, the bookkeeping that
 * decides whether capture came back after a fault, the check for required runtime files, and a
 * note store keyed by sets of screenshot files. Tests that touch disk share `_folder`, which is
 * created when the class is constructed and deleted recursively in `Dispose`.
 */
using RalvaRel.App.Infrastructure;
using RalvaRel.App.Services;

namespace RalvaRel.Tests;

public sealed class CaptureTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class once per test, so every test starts with its own empty folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ralvarel-capture-").FullName;

    /// <summary>
    /// The recursive delete also removes what the runtime-check and draft-store tests wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void RecordingHotkeyTextIsReadIntoOneSpelling()
    {
        // Spaces around the parts and the order of the modifiers are ignored. The output puts Ctrl
        // before Alt and the key last, so " alt + ctrl+F10" reads as "Ctrl+Alt+F10".
        Assert.True(HotkeyService.TryParse(" alt + ctrl+F10", out var hotkey));
        Assert.Equal("Ctrl+Alt+F10", hotkey.ToString());
        // Forms' second names for a key read as the first.
        Assert.True(HotkeyService.TryParse("Shift+Snapshot", out hotkey));
        Assert.Equal("Shift+PrintScreen", hotkey.ToString());
        // Refused inputs are: empty text, modifiers with no key, an unknown key name, two
        // non-modifier keys, a repeated modifier, and the name LControlKey on its own.
        foreach (var refused in new[] { "", "Ctrl+Alt", "Ctrl+Nope", "Ctrl+F1+F2", "Ctrl+Ctrl+F1", "LControlKey" })
            Assert.False(HotkeyService.TryParse(refused, out _), refused);
    }

    [Fact]
    public void ScreenshotChordsMatchEitherModifierAndRegisterOnlyWithOneKey()
    {
        // These are Windows virtual-key codes: 162 and 163 for left and right Control, 161 for
        // right Shift, 44 for Print Screen and 83 for the S key.
        const int leftControl = 162, rightControl = 163, rightShift = 161, printScreen = 44, s = 83;
        Assert.True(ScreenshotShortcut.TryParse("Shift+Ctrl+PrintScreen", out var shortcut));
        // The modifiers are rewritten in Ctrl-then-Shift order, whatever order the text used.
        Assert.Equal("Ctrl+Shift+PrintScreen", shortcut.Text);
        Assert.Equal("Ctrl+Shift+PrintScreen", shortcut.WindowsRegistration?.ToString());
        // Either side's key satisfies a modifier, and the order of the codes does not matter. The
        // held set must match the chord exactly: dropping Shift fails, and adding S fails.
        Assert.True(shortcut.MatchesKeyCodes([printScreen, rightShift, leftControl]));
        Assert.False(shortcut.MatchesKeyCodes([printScreen, leftControl]));
        Assert.False(shortcut.MatchesKeyCodes([printScreen, rightShift, leftControl, s]));

        // A bare key and a chord of two plain keys are left to the keyboard hook.
        Assert.True(ScreenshotShortcut.TryParse("PrintScreen", out shortcut));
        // Without a modifier no system registration is produced, and `WindowsRegistration` is
        // null.
        Assert.Null(shortcut.WindowsRegistration);
        // The codes arrive as S then Print Screen, but the text names Print Screen first, so the
        // spelling does not follow the order of the codes.
        Assert.True(ScreenshotShortcut.TryCreateFromKeyCodes([s, printScreen], out shortcut));
        Assert.Equal("PrintScreen+S", shortcut.Text);
        Assert.Null(shortcut.WindowsRegistration);

        // Both Ctrl keys held count as one Ctrl.
        Assert.True(ScreenshotShortcut.TryCreateFromKeyCodes([leftControl, rightControl, printScreen], out shortcut));
        Assert.Equal("Ctrl+PrintScreen", shortcut.Text);
        // Any chord that includes code 1 is refused.
        Assert.False(ScreenshotShortcut.TryCreateFromKeyCodes([1, printScreen], out _));
        // Refused inputs are: blank text, four parts, an unknown key, and modifiers with no key.
        foreach (var refused in new[] { " ", "A+B+C+D", "Ctrl+Nope", "Ctrl+Ctrl" })
            Assert.False(ScreenshotShortcut.TryParse(refused, out _), refused);
    }

    [Fact]
    public async Task SchedulerRunsWorkInOrderOnOneThreadAndClosesFromThatThread()
    {
        // The `TaskFactory` below sends every `StartNew` to this scheduler instead of the thread
        // pool.
        using var scheduler = new SingleThreadTaskScheduler("test pipeline");
        var factory = new TaskFactory(scheduler);
        var order = new List<int>();
        var threads = new HashSet<int>();
        // Fifty tasks are queued back to back. The lock keeps the shared list and set consistent
        // even if work ran concurrently.
        var work = Enumerable.Range(0, 50).Select(index => factory.StartNew(() =>
        {
            lock (order) { order.Add(index); threads.Add(Environment.CurrentManagedThreadId); }
        })).ToArray();
        await Task.WhenAll(work);
        // A matching sequence shows the tasks ran in the order they were queued.
        Assert.Equal(Enumerable.Range(0, 50), order);
        // `Single` throws if more than one thread ran the work, and the inequality shows that
        // thread is not the test's own.
        Assert.NotEqual(Environment.CurrentManagedThreadId, threads.Single());

        // Disposing from the worker itself must not wait for its own end.
        await factory.StartNew(scheduler.Dispose).WaitAsync(TimeSpan.FromSeconds(5));
        // Once the scheduler is disposed, queueing fails, and `TaskFactory.StartNew` reports the
        // scheduler's refusal as a `TaskSchedulerException`.
        Assert.IsType<TaskSchedulerException>(Record.Exception(() => { factory.StartNew(() => { }); }));
    }

    [Fact]
    public void RecoveryIncidentConfirmsResumeByNewFramesAndTellsBufferFate()
    {
        // The incident remembers graph generation 3 and 120 video packets as its baseline from
        // before the fault.
        var incident = new CaptureRecoveryIncident(new InvalidOperationException("lost"), graphGeneration: 3, videoPackets: 120, TimeSpan.FromSeconds(40));
        incident.StartAttempt();
        // The same graph must show frames beyond those seen before the fault.
        Assert.False(incident.HasResumed(true, true, 3, 120));
        Assert.True(incident.HasResumed(true, true, 3, 121));
        Assert.False(incident.HasResumed(true, false, 3, 200));
        // The first argument decides the buffer wording: true with generation 3 gives "retained",
        // and false gives "unconfirmed".
        Assert.Contains("buffer=retained", incident.Describe(true, 3, TimeSpan.FromSeconds(41)));
        Assert.Contains("buffer=unconfirmed", incident.Describe(false, 3, TimeSpan.Zero));

        // A rebuilt graph counts from zero and means the buffer was reset.
        incident.StartAttempt();
        // After the graph moves from 3 to 4, a single packet counts as resumed, even though 5
        // packets were seen at reconnect.
        incident.ObserveReconnect(graphBeforeReconnect: 3, currentGraph: 4, currentVideoPackets: 5);
        Assert.True(incident.HasResumed(true, true, 4, 1));
        Assert.True(incident.BufferWasReset(4));
        // The text starts with the outcome and elapsed_ms, then the attempt count and the buffer
        // fate.
        Assert.Contains("Recovery: resumed, elapsed_ms=", incident.Describe(true, 4, TimeSpan.FromSeconds(2)));
        Assert.Contains("attempts=2, buffer=reset", incident.Describe(true, 4, TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public void RuntimeCheckNamesTheFirstMissingPiece()
    {
        // Zero-byte files are enough to pass, so the check only needs each file to exist.
        foreach (var file in new[] { "obs.dll", "libobs-d3d11.dll", "obs-plugins/64bit/win-capture.dll", "obs-plugins/64bit/win-wasapi.dll",
                     "obs-plugins/64bit/obs-ffmpeg.dll", "obs-plugins/64bit/obs-filters.dll", "obs-plugins/64bit/image-source.dll" })
        {
            // Parent folders such as obs-plugins/64bit must exist before a file can be written
            // there.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_folder, file))!);
            File.WriteAllBytes(Path.Combine(_folder, file), []);
        }
        foreach (var directory in new[] { "data/libobs", "data/obs-plugins/win-capture", "data/obs-plugins/image-source", "data/obs-plugins/obs-filters" })
            Directory.CreateDirectory(Path.Combine(_folder, directory));
        Assert.True(CaptureRecorder.RuntimeIsPresent(_folder, out var missing));
        Assert.Empty(missing);

        // Both the DLL and data/libobs are removed. `missing` names only the DLL, so that file is
        // checked before that folder.
        File.Delete(Path.Combine(_folder, "obs-plugins/64bit/obs-ffmpeg.dll"));
        Directory.Delete(Path.Combine(_folder, "data/libobs"));
        Assert.False(CaptureRecorder.RuntimeIsPresent(_folder, out missing));
        Assert.Equal("obs-plugins/64bit/obs-ffmpeg.dll", missing);
    }

    [Fact]
    public void DraftStoreKeepsOneNotePerSetOfScreenshots()
    {
        // Each new store built on `_folder` reads back what earlier instances saved.
        var store = new ScreenshotDraftStore(_folder);
        // The order of file names inside a set does not matter.
        store.Upsert(["b.png", "a.png"], "первый");
        store.Upsert(["c.png"], "второй");
        // "A.PNG" and "B.png" match the first set regardless of case, so the first note is
        // replaced rather than a third one added.
        store.Upsert(["A.PNG", "B.png"], "первый, правка");

        var reopened = new ScreenshotDraftStore(_folder);
        Assert.Equal("первый, правка", reopened.Find(["a.png", "b.png"])?.Note);
        Assert.Equal("второй", reopened.Find(["c.png"])?.Note);
        // A subset of a saved set finds nothing, so the match must be the exact set.
        Assert.Null(reopened.Find(["a.png"]));
        // Removing a.png drops the note whose set held it, while the c.png note stays on disk.
        reopened.RemoveFile("a.png");
        Assert.Null(new ScreenshotDraftStore(_folder).Find(["a.png", "b.png"]));
        Assert.NotNull(new ScreenshotDraftStore(_folder).Find(["c.png"]));
    }
}
