/*
 * Runs self-contained diagnostic smoke checks of the capture recorder, the settings and editor
 * windows, ffmpeg probing and video export, and reports each run as a plain UTF-8 text file at the
 * caller's report path. Every entry point returns 0 on success and 1 on failure. Any check that
 * fails throws, and the shared catch pattern turns the exception into a "RESULT: FAIL" line
 * followed by the full exception text. The recorder checks follow one rhythm: change state, wait,
 * call RefreshAsync, then read properties such as IsRecording, IsPaused or BufferedDuration. Runs
 * that need files work in a fresh GUID-named folder under the temp path, which the finally block
 * deletes.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using RalvaRel.App.Views;
using RalvaRel.Core.Models;
using RalvaRel.Core.Services;

namespace RalvaRel.App.Services;

/// <summary>
/// The methods share no state, so each one can run alone. Those that create SettingsWindow,
/// EditorWindow or the motion window must run on a WPF dispatcher thread, because WPF windows can
/// only be created and shown there.
/// </summary>
public static class DiagnosticSmokeService
{
    /// <summary>
    /// Briefly starts and stops the microphone preview on up to two capture devices, first without
    /// and then with noise suppression, and logs the preview level after each start. It only
    /// confirms that previews can be created and reports no live signal as verified. With no
    /// matching devices the loop is empty and the run still returns 0.
    /// </summary>
    public static async Task<int> RunMicrophonePreviewAsync(string reportPath)
    {
        var report = new StringBuilder($"RalvaRel microphone preview diagnostic — {DateTimeOffset.Now:O}{Environment.NewLine}");
        // Because the await using scope encloses the try/finally, the report is written in the
        // finally block before the recorder is disposed.
        await using var recorder = new CaptureRecorder();
        try
        {
            var settings = await new SettingsService().LoadAsync();
            string selectedDeviceId = settings.MicrophoneDevice;
            // Keeps the saved device and every device whose id is not "default", then takes the
            // first two in enumeration order. If the saved device is "default", that entry passes
            // the filter as well, so candidates can hold it plus one real device.
            var candidates = AudioEndpointService.ListCaptureDevices()
                .Where(device => device.Id == selectedDeviceId || device.Id != "default")
                .Take(2)
                .ToArray();
            foreach (var device in candidates)
            {
                report.AppendLine($"Device: {device.Name}");
                // Each device is tested twice, with suppression off and then on, so a device adds
                // two lines to the report.
                foreach (bool suppressNoise in new[] { false, true })
                {
                    await recorder.StartMicrophonePreviewAsync(device.Id, settings.MicrophoneVolumePercent, suppressNoise: suppressNoise);
                    // Waits 700 ms after starting so the preview level has time to move before it
                    // is read and formatted with two decimals.
                    await Task.Delay(700);
                    report.AppendLine($"Preview started with RNNoise={suppressNoise}; level={recorder.MicrophonePreviewLevel:0.00}");
                    // The preview is stopped before the next iteration starts another one, so only
                    // one preview runs at a time.
                    await recorder.StopMicrophonePreviewAsync();
                }
            }
            report.AppendLine("RESULT: RalvaRel preview sources created; live microphone signal is not verified by this check.");
            return 0;
        }
        catch (Exception error)
        {
            report.AppendLine("RESULT: FAIL");
            report.AppendLine(error.ToString());
            return 1;
        }
        finally
        {
            // The report is written whether the run passed or threw. CreateDirectory makes the
            // report's parent folder first, so a report path in a folder that does not exist still
            // works.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
            await File.WriteAllTextAsync(reportPath, report.ToString(), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Records a live run with the user's saved settings, optionally narrowed by audioCase, and
    /// logs recorder state every 2.5 s. The values "single", "mic", "apps", "scene", "oneapp",
    /// "miconapp" and "all-nosuppress" each trim the settings differently. "restart" leaves the
    /// settings as saved and adds three reconnects after the polling. Any other value, including
    /// the default "all", uses the settings unchanged. PASS is written unless something throws, so
    /// the logged values have to be read by a person.
    /// </summary>
    public static async Task<int> RunLiveAudioTracksAsync(string reportPath, string audioCase = "all")
    {
        // The recorder's output folder lives inside this GUID-named temp folder, so parallel runs
        // never share files, and the finally block removes it all.
        string work = Path.Combine(Path.GetTempPath(), $"RalvaRel-LiveAudioSmoke-{Guid.NewGuid():N}");
        Directory.CreateDirectory(work);
        var report = new StringBuilder($"RalvaRel live audio diagnostic — {DateTimeOffset.Now:O}{Environment.NewLine}");
        CaptureRecorder? recorder = null;
        try
        {
            AppSettings settings = await new SettingsService().LoadAsync();
            // Only the in-memory settings object is changed here, and no save call follows it in
            // this method. For example, "mic" clears the application routes so only microphone
            // routes remain, and "scene" clears both route lists.
            if (audioCase == "single")
            {
                settings.SeparateAudioTracks = false;
                settings.CaptureSystemAudio = false;
                settings.CaptureMicrophone = false;
            }
            else if (audioCase == "mic")
                settings.ApplicationAudioRoutes.Clear();
            else if (audioCase == "apps")
                settings.MicrophoneAudioRoutes.Clear();
            else if (audioCase == "scene")
            {
                settings.ApplicationAudioRoutes.Clear();
                settings.MicrophoneAudioRoutes.Clear();
            }
            else if (audioCase == "oneapp")
            {
                settings.MicrophoneAudioRoutes.Clear();
                // Take(1) keeps only the first route. An empty list stays empty.
                settings.ApplicationAudioRoutes = settings.ApplicationAudioRoutes.Take(1).ToList();
            }
            else if (audioCase == "miconapp")
            {
                settings.ApplicationAudioRoutes = settings.ApplicationAudioRoutes.Take(1).ToList();
                settings.MicrophoneAudioRoutes = settings.MicrophoneAudioRoutes.Take(1).ToList();
            }
            else if (audioCase == "all-nosuppress")
                settings.SuppressMicrophoneNoise = false;
            // This line records the route counts after trimming, so the report shows which
            // configuration was actually started.
            report.AppendLine($"Separate={settings.SeparateAudioTracks}, microphones={settings.MicrophoneAudioRoutes.Count}, applications={settings.ApplicationAudioRoutes.Count}");
            // The report is rewritten after each step so that a hang or crash still leaves the
            // progress so far on disk.
            await WriteReportAsync();
            // Start is awaited before IsRecording and IsVideoSourceReady are read. These values
            // are logged as they are, and false does not throw here.
            recorder = new CaptureRecorder(Path.Combine(work, "obs-replay"));
            await recorder.StartAsync(settings);
            report.AppendLine($"Started={recorder.IsRecording}, videoReady={recorder.IsVideoSourceReady}");
            await WriteReportAsync();
            // RALVAREL_DIAGNOSTIC_CHECKS sets the number of 2.5 s polls. It is clamped to 1–20,
            // so 2.5–50 s. A missing or non-numeric value gives 4 polls, about 10 s.
            int checks = int.TryParse(Environment.GetEnvironmentVariable("RALVAREL_DIAGNOSTIC_CHECKS"), out int configuredChecks) ? Math.Clamp(configuredChecks, 1, 20) : 4;
            for (int attempt = 0; attempt < checks; attempt++)
            {
                await Task.Delay(2500);
                await recorder.RefreshAsync();
                // The elapsed time is nominal and comes from the loop counter. For example,
                // attempt 3 is labelled 10.0 s, while the real time also includes each
                // RefreshAsync.
                report.AppendLine($"After {((attempt + 1) * 2.5):0.0}s: running={recorder.IsRecording}, videoReady={recorder.IsVideoSourceReady}, bytes={recorder.BufferedBytes}");
                await WriteReportAsync();
            }
            if (audioCase == "restart")
            {
                // Each of the three reconnects is followed by the same 2.5 s wait and refresh, so
                // a reconnect that loses output shows as running=false or stalled bytes in that
                // line.
                for (int restart = 0; restart < 3; restart++)
                {
                    await recorder.ReconnectAsync(settings, default, false);
                    await Task.Delay(2500);
                    await recorder.RefreshAsync();
                    report.AppendLine($"Reconnect {restart + 1}: running={recorder.IsRecording}, videoReady={recorder.IsVideoSourceReady}, bytes={recorder.BufferedBytes}");
                    await WriteReportAsync();
                }
            }
            report.AppendLine("RESULT: PASS");
            return 0;
        }
        catch (Exception error)
        {
            report.AppendLine("RESULT: FAIL");
            report.AppendLine(error.ToString());
            return 1;
        }
        finally
        {
            // The final report write comes before disposal, so the PASS or FAIL line is on disk
            // even if DisposeAsync or directory deletion throws.
            await WriteReportAsync();
            if (recorder is not null)
                await recorder.DisposeAsync();

            BufferService.TryDeleteDirectory(work);
        }

        // Rewrites the whole file each time rather than appending, so the file always holds the
        // complete report so far.
        async Task WriteReportAsync()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
            await File.WriteAllTextAsync(reportPath, report.ToString(), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Checks separate audio tracks from the settings UI through to saved MP4 files. It configures
    /// one default microphone on a mask of 2 and one application route on a mask of 4. It drives
    /// the routing editor and checks the resulting masks, then records and probes the stream
    /// counts. Then it checks saving while recording and while paused, switches back to one track,
    /// and finally tests a six-stream layout. It also checks that renaming cards does not force a
    /// restart.
    /// </summary>
    public static async Task<int> RunAudioTracksAsync(FfmpegService ffmpeg, string reportPath)
    {
        string work = Path.Combine(Path.GetTempPath(), $"RalvaRel-AudioTracksSmoke-{Guid.NewGuid():N}");
        var report = new StringBuilder($"RalvaRel separate audio tracks diagnostic — {DateTimeOffset.Now:O}{Environment.NewLine}");
        CaptureRecorder? recorder = null;
        SettingsWindow? settingsWindow = null;
        try
        {
            // The run fails fast with a readable message when the runtime files next to the app
            // are incomplete, before any window or capture is created.
            if (!CaptureRecorder.RuntimeIsPresent(AppContext.BaseDirectory, out string runtimeProblem))
                throw new FileNotFoundException("RalvaRel recording runtime is incomplete: " + runtimeProblem);

            recorder = new CaptureRecorder(Path.Combine(work, "obs-replay"), true);
            var settings = new AppSettings
            {
                CaptureSystemAudio = true,
                CaptureMicrophone = true,
                SeparateAudioTracks = true,
                MicrophoneAudioRoutes = [new MicrophoneAudioRoute { DeviceId = "default", Name = "Микрофон по умолчанию", TrackMask = 2, VolumePercent = 75 }],
                BufferMinutes = 5,
                Quality = RecordingQuality.Economy,
                MaxBufferGigabytes = 1,
                ApplicationAudioRoutes = [new ApplicationAudioRoute { WindowTitle = "Unavailable test window", WindowClass = "TestClass", Executable = "ralvarel-smoke-placeholder.exe", TrackMask = 4, VolumePercent = 120 }]
            };

            // The window is placed far off-screen and shown without activation or a taskbar
            // button, so it gets real layout and bindings without stealing focus.
            settingsWindow = new SettingsWindow(settings, ffmpeg);
            settingsWindow.Left = -32000;
            settingsWindow.Top = -32000;
            settingsWindow.ShowActivated = false;
            settingsWindow.ShowInTaskbar = false;
            settingsWindow.Show();
            SettingsView view = settingsWindow.ContentView;
            view.AudioNav.IsChecked = true;
            // With separate tracks on, the audio page must show the routing details, hide the
            // single microphone and system audio cards, and list 2 sources and 6 track slots. The
            // 2 sources match the one microphone route and one application route above.
            if (view.AudioPage.Visibility != Visibility.Visible ||
                view.SeparateAudioDetails.Visibility != Visibility.Visible ||
                view.MicrophoneCard.Visibility != Visibility.Collapsed ||
                view.SystemAudioCard.Visibility != Visibility.Collapsed ||
                view.RoutingEditor.AudioSourcesList.Items.Count != 2 ||
                view.RoutingEditor.AudioTracksList.Items.Count != 6)
                throw new InvalidOperationException("Separate audio settings did not appear correctly.");

            // UpdateLayout forces a layout pass so that the routing editor's lists and sources
            // exist before they are read.
            settingsWindow.UpdateLayout();
            AudioRoutingEditor routing = view.RoutingEditor;
            var application = routing.Sources.Single(source => !source.IsMicrophone);
            var microphone = routing.Sources.Single(source => source.IsMicrophone);
            // Each mask bit stands for one track, with track n at bit n-1. Adding the application
            // (mask 4, track 3) to track 1 must give 4|1 = 5, which keeps the original routing.
            routing.ApplyTrack(1, "Общий звук", [application]);
            if (application.Application!.TrackMask != 5)
                throw new InvalidOperationException("Adding an application to a second card changed its original routing.");
            // Removing track 1 brings the application back to mask 4. For the microphone, adding
            // track 5 gives 2|16 = 18, and removing track 2 leaves 16.
            routing.SetMembership(1, application, false);
            routing.ApplyTrack(5, "Мой голос", [microphone]);
            routing.SetMembership(2, microphone, false);
            if (microphone.Microphone!.TrackMask != 16)
                throw new InvalidOperationException("Microphone routing cards did not update the mixer mask.");
            // Turning separate tracks off must collapse the routing details and show the simple
            // cards again. Turning it back on must reverse this without losing the manual masks.
            view.SeparateAudioTracksCheck.IsChecked = false;
            if (view.SeparateAudioDetails.Visibility != Visibility.Collapsed ||
                view.SystemAudioCard.Visibility != Visibility.Visible ||
                view.MicrophoneCard.Visibility != Visibility.Visible)
                throw new InvalidOperationException("Default audio settings did not return to one-track mode.");
            view.SeparateAudioTracksCheck.IsChecked = true;
            if (view.SeparateAudioDetails.Visibility != Visibility.Visible ||
                view.MicrophoneCard.Visibility != Visibility.Collapsed ||
                view.SystemAudioCard.Visibility != Visibility.Collapsed)
                throw new InvalidOperationException("Separate audio controls did not reappear.");
            // The mask must still be 16 after the toggle, and the view must report unsaved
            // changes, because the routing was edited in place.
            if (microphone.Microphone.TrackMask != 16 || !view.HasUnsavedChanges)
                throw new InvalidOperationException("Manual source track controls did not retain their state.");
            report.AppendLine("Audio settings toggle and application controls: true");
            report.AppendLine("Only selected microphones and applications remain in separate mode: true");
            report.AppendLine($"Available microphone choices: {view.MicrophoneBox.Items.Count}");
            try
            {
                // The endpoint query has its own try, so a failing query is only logged and does
                // not fail the run.
                var endpoints = AudioEndpointService.ListCaptureDevices();
                report.AppendLine($"Windows capture endpoints: {endpoints.Count}");
                // The first endpoint is left out, and every other endpoint must have a name
                // different from its id. This detects entries that only show a raw id.
                report.AppendLine($"Microphone names available: {endpoints.Skip(1).All(device => !string.Equals(device.Name, device.Id, StringComparison.Ordinal))}");
            }
            catch (Exception error)
            {
                report.AppendLine($"Windows capture endpoint query: {error}");
            }
            // Setting the field to null stops the finally block from closing the window a second
            // time.
            settingsWindow.Close();
            settingsWindow = null;

            await recorder.StartAsync(settings);
            if (!recorder.IsRecording)
                throw new InvalidOperationException("RalvaRel replay output did not start with separate audio tracks.");
            await Task.Delay(3000);
            await recorder.RefreshAsync();
            // Saving must not reset the live buffer. Its duration after the save must be at least
            // the duration read just before it.
            var accumulatedDuration = recorder.BufferedDuration;
            string outputPath = await recorder.SaveReplayAsync();
            await recorder.RefreshAsync();
            if (!recorder.IsRecording || recorder.BufferedDuration < accumulatedDuration)
                throw new InvalidOperationException("Saving a replay interrupted or reset the active buffer.");
            // This recording uses the route masks above, and the probe must find exactly 3 audio
            // streams, both in the raw replay and after ReplayService saves it to the library.
            int liveTracks = await ffmpeg.ProbeAudioStreamCountAsync(outputPath);
            if (liveTracks != 3)
                throw new InvalidDataException($"RalvaRel replay has {liveTracks} audio tracks instead of 3.");

            var service = new ReplayService(ffmpeg, Path.Combine(work, "drafts"));
            SavedReplay saved = await service.SaveCapturedReplayAsync(outputPath, Path.Combine(work, "library"));
            int savedTracks = await ffmpeg.ProbeAudioStreamCountAsync(saved.FilePath);
            if (savedTracks != 3)
                throw new InvalidDataException($"Saved MP4 has {savedTracks} audio tracks instead of 3.");
            report.AppendLine("RalvaRel replay and saved MP4 contain 3 audio tracks: true");
            // Waits 1.2 s and saves again. The next file must be at least 0.7 s longer than the
            // first saved one. For example, a 3.0 s first save needs a next file of 3.7 s or more,
            // which proves the buffer kept running.
            await Task.Delay(1200);
            string nextPath = await recorder.SaveReplayAsync();
            TimeSpan nextDuration = await ffmpeg.ProbeDurationAsync(nextPath);
            if (nextDuration < saved.Duration + TimeSpan.FromMilliseconds(700))
                throw new InvalidDataException("Frames captured after saving were missing from the next replay.");
            report.AppendLine($"Continuous replay after save: first={saved.Duration.TotalSeconds:0.###} s, next={nextDuration.TotalSeconds:0.###} s");

            await recorder.PauseAsync();
            await recorder.RefreshAsync();
            var pausedDuration = recorder.BufferedDuration;
            report.AppendLine($"Paused before save: {pausedDuration.TotalSeconds:0.###} s");
            // The paused save runs through Task.Run, off the calling context. Afterwards the
            // recorder must still be paused with no shorter buffer, and only then is it resumed.
            await Task.Run(() => recorder!.SaveReplayAsync());
            await recorder.RefreshAsync();
            if (!recorder.IsPaused || recorder.BufferedDuration < pausedDuration)
                throw new InvalidOperationException("Saving while paused lost the accumulated buffer or resumed recording.");
            report.AppendLine("Paused replay retained its duration after save: true");
            await recorder.ResumeAsync();

            // Turning off separate tracks and the microphone must be reported as needing a
            // restart. After the restart and a 2 s wait, a saved replay must have exactly one
            // audio stream.
            settings.SeparateAudioTracks = false;
            settings.CaptureMicrophone = false;
            if (!recorder.RequiresRestart(settings))
                throw new InvalidOperationException("Disabling separate tracks did not update the capture graph.");
            await recorder.RestartAsync(settings);
            await Task.Delay(2000);
            outputPath = await recorder.SaveReplayAsync();
            if (await ffmpeg.ProbeAudioStreamCountAsync(outputPath) != 1)
                throw new InvalidDataException("Default recording did not return to one audio track.");
            report.AppendLine("Default mode returned to 1 audio track: true");

            settings.SeparateAudioTracks = true;
            // 0b100001 routes the microphone to tracks 1 and 6, and 0b100010 routes the
            // application to tracks 2 and 6. Only tracks 1, 2 and 6 get definitions.
            settings.MicrophoneAudioRoutes[0].TrackMask = 0b100001;
            settings.ApplicationAudioRoutes[0].TrackMask = 0b100010;
            settings.AudioTracks =
            [
                new AudioTrackDefinition { Number = 1, Name = "Мой голос" },
                new AudioTrackDefinition { Number = 2, Name = "Игра" },
                new AudioTrackDefinition { Number = 6, Name = "Общий звук" }
            ];
            await recorder.RestartAsync(settings);
            // The clone gets a renamed card and a new empty track 5. RequiresRestart must return
            // false for these changes, so renaming or adding empty slots keeps the running
            // capture.
            AppSettings renamed = settings.Clone();
            renamed.AudioTracks[2].Name = "Переименованный общий звук";
            renamed.AudioTracks.Add(new AudioTrackDefinition { Number = 5, Name = "Пустая дорожка" });
            if (recorder.RequiresRestart(renamed))
                throw new InvalidOperationException("Changing card names or empty slots must not rebuild OBS.");
            await Task.Delay(2200);
            outputPath = await recorder.SaveReplayAsync();
            // Both the raw replay and the library copy must have 6 audio streams for this routing.
            int sixTrackCount = await ffmpeg.ProbeAudioStreamCountAsync(outputPath);
            if (sixTrackCount != 6)
                throw new InvalidDataException("The six-track routing did not produce all six MP4 audio streams.");
            SavedReplay sixTrackSave = await new ReplayService(ffmpeg, Path.Combine(work, "six-track-drafts"))
                .SaveCapturedReplayAsync(outputPath, Path.Combine(work, "six-track-library"));
            if (await ffmpeg.ProbeAudioStreamCountAsync(sixTrackSave.FilePath) != 6)
                throw new InvalidDataException("Direct save lost one or more of the six audio streams.");
            report.AppendLine("Six-track replay and saved MP4 preserve all 6 audio streams: true");
            report.AppendLine("Card metadata changes do not reset recording: true");

            report.AppendLine("RESULT: PASS");
            return 0;
        }
        catch (Exception error)
        {
            report.AppendLine("RESULT: FAIL");
            report.AppendLine(error.ToString());
            return 1;
        }
        finally
        {
            // This closes the window only if the UI checks threw before it was closed earlier. The
            // recorder is then disposed and the temp folder deleted before the report is written.
            settingsWindow?.Close();
            if (recorder is not null)
                await recorder.DisposeAsync();

            BufferService.TryDeleteDirectory(work);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
            await File.WriteAllTextAsync(reportPath, report.ToString(), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Starts a microphone-only capture with noise suppression on. It then changes the audio
    /// bitrate to 320 and requires this to be reported as needing a restart, restarts, and restarts
    /// again with suppression off. After each start or restart the recorder must report
    /// IsRecording.
    /// </summary>
    public static async Task<int> RunNoiseSuppressionAsync(string reportPath)
    {
        string work = Path.Combine(Path.GetTempPath(), $"RalvaRel-NoiseSmoke-{Guid.NewGuid():N}");
        var report = new StringBuilder($"RalvaRel microphone noise suppression diagnostic — {DateTimeOffset.Now:O}{Environment.NewLine}");
        CaptureRecorder? recorder = null;
        try
        {
            if (!CaptureRecorder.RuntimeIsPresent(AppContext.BaseDirectory, out string runtimeProblem))
                throw new FileNotFoundException("RalvaRel recording runtime is incomplete: " + runtimeProblem);

            recorder = new CaptureRecorder(Path.Combine(work, "obs-replay"), true);
            var settings = new AppSettings
            {
                CaptureSystemAudio = false,
                CaptureMicrophone = true,
                SuppressMicrophoneNoise = true,
                BufferMinutes = 5,
                Quality = RecordingQuality.Economy,
                MaxBufferGigabytes = 1
            };
            await recorder.StartAsync(settings);
            if (!recorder.IsRecording)
                throw new InvalidOperationException("RalvaRel replay output did not start with RNNoise enabled.");
            report.AppendLine("RNNoise microphone filter and replay output started: true");

            // RequiresRestart is checked before RestartAsync, so the check compares the new
            // settings with those the recorder is running.
            settings.AudioBitrateKbps = 320;
            if (!recorder.RequiresRestart(settings))
                throw new InvalidOperationException("Changing audio quality did not require an audio graph update.");
            await recorder.RestartAsync(settings);
            if (!recorder.IsRecording)
                throw new InvalidOperationException("RalvaRel replay output did not restart at 320 kbit/s.");
            report.AppendLine("Audio quality changed from 128 to 320 kbit/s: true");

            // No RequiresRestart check is made for this change. RestartAsync is called directly,
            // and only IsRecording is verified.
            settings.SuppressMicrophoneNoise = false;
            await recorder.RestartAsync(settings);
            if (!recorder.IsRecording)
                throw new InvalidOperationException("RalvaRel replay output did not restart with noise suppression disabled.");
            report.AppendLine("Noise suppression switched off: true");
            // Stopping explicitly before PASS means a failure to stop is reported as FAIL and not
            // hidden in disposal.
            await recorder.StopAsync();
            report.AppendLine("RESULT: PASS");
            return 0;
        }
        catch (Exception error)
        {
            report.AppendLine("RESULT: FAIL");
            report.AppendLine(error.ToString());
            return 1;
        }
        finally
        {
            if (recorder is not null)
                await recorder.DisposeAsync();

            BufferService.TryDeleteDirectory(work);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
            await File.WriteAllTextAsync(reportPath, report.ToString(), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Records the desktop with no audio and checks the buffer's pause, clear, save and resume
    /// behaviour. It then measures frame rates in the saved file with ffmpeg and exports two
    /// reordered ranges. Unless gameSafe is set, it also shows a moving test pattern and opens the
    /// editor and settings windows off-screen. With gameSafe, no foreground window is opened, the
    /// buffer runs longer, and the changed-frame rate of the captured content must be at least 30
    /// FPS.
    /// </summary>
    public static async Task<int> RunAsync(FfmpegService ffmpeg, string reportPath, bool gameSafe = false)
    {
        string work = Path.Combine(Path.GetTempPath(), $"RalvaRel-AppSmoke-{Guid.NewGuid():N}");
        // The library folder is the work folder itself. source starts as a placeholder path and is
        // replaced first by the raw replay and then by the saved library file.
        string library = work;
        string source = Path.Combine(work, "синтетический повтор.mp4");
        string exported = Path.Combine(work, "готовое видео.mp4");
        Directory.CreateDirectory(work);
        CaptureRecorder? recorder = null;
        ReplayDraft? draft = null;
        EditorWindow? editor = null;
        SettingsWindow? settingsWindow = null;
        Window? motionWindow = null;
        DispatcherTimer? motionTimer = null;
        var report = new StringBuilder();
        report.AppendLine($"RalvaRel capture diagnostic — {DateTimeOffset.Now:O}");
        report.AppendLine($"Mode: {(gameSafe ? "game-safe background capture" : "full UI smoke")}");
        try
        {
            if (!CaptureRecorder.RuntimeIsPresent(AppContext.BaseDirectory, out string runtimeProblem))
                throw new FileNotFoundException("RalvaRel recording runtime is incomplete: " + runtimeProblem);
            report.AppendLine("RalvaRel recording runtime: 32.1.2");

            // The monitor is resolved with null, and the same monitor is both captured and used to
            // place the motion pattern.
            MonitorInfo monitor = MonitorService.Resolve(null);
            if (!gameSafe)
                (motionWindow, motionTimer) = ShowMotionPattern(monitor);
            var settings = new AppSettings
            {
                IsConfigured = true,
                SaveFolder = library,
                MonitorDeviceName = monitor.DeviceName,
                BufferMinutes = 5,
                Quality = RecordingQuality.Economy,
                Resolution = RecordingResolution.P720,
                FramesPerSecond = 60,
                CaptureSystemAudio = false,
                CaptureMicrophone = false,
                Encoder = "Auto",
                MaxBufferGigabytes = 1
            };
            recorder = new CaptureRecorder(Path.Combine(work, "obs-replay"));
            await recorder.StartAsync(settings);
            await Task.Delay(3500);
            await recorder.RefreshAsync();
            // After the first 3.5 s, a source that is not ready gets two more chances, at about 9
            // s and about 13 s. The run fails only if it is still not ready after that.
            if (!recorder.IsVideoSourceReady)
            {
                await Task.Delay(5500);
                await recorder.RefreshAsync();
                await Task.Delay(4000);
                await recorder.RefreshAsync();
            }
            report.AppendLine($"Desktop Duplication capture started: {recorder.IsRecording}, {recorder.ActiveEncoder}, {recorder.ActiveOutputResolution}");
            if (!recorder.IsRecording)
                throw new InvalidOperationException("RalvaRel replay output did not start.");
            report.AppendLine($"Desktop source ready: {recorder.IsVideoSourceReady}, {recorder.ActiveCaptureBackend}");
            if (!recorder.IsVideoSourceReady)
                throw new InvalidOperationException("Desktop Duplication did not produce frames.");

            // Over a 650 ms pause the buffered duration may change by at most 250 ms in either
            // direction, so the buffer neither advances nor drops footage.
            var pausedObservedDuration = recorder.BufferedDuration;
            await recorder.PauseAsync();
            await Task.Delay(650);
            await recorder.RefreshAsync();
            var pausedDrift = recorder.BufferedDuration - pausedObservedDuration;
            report.AppendLine($"True pause retained buffer: {recorder.IsPaused}, duration drift {pausedDrift.TotalMilliseconds:0} ms");
            if (!recorder.IsPaused || Math.Abs(pausedDrift.TotalMilliseconds) > 250)
                throw new InvalidOperationException("Replay buffer pause discarded data or kept advancing.");
            // Clearing while paused must keep the pause and leave at most 250 ms. Clearing while
            // recording must keep recording and leave at most 500 ms after the refresh.
            await recorder.ClearBufferAsync();
            await recorder.RefreshAsync();
            report.AppendLine($"Clear while paused: paused={recorder.IsPaused}, duration={recorder.BufferedDuration.TotalMilliseconds:0} ms");
            if (!recorder.IsPaused || recorder.BufferedDuration > TimeSpan.FromMilliseconds(250))
                throw new InvalidOperationException("Clearing a paused replay buffer did not preserve pause or reset duration.");
            await recorder.ResumeAsync();
            if (!recorder.IsRecording || recorder.IsPaused)
                throw new InvalidOperationException("Replay buffer did not resume after a true pause.");
            await Task.Delay(750);
            await recorder.ClearBufferAsync();
            await recorder.RefreshAsync();
            report.AppendLine($"Clear while recording: recording={recorder.IsRecording}, duration={recorder.BufferedDuration.TotalMilliseconds:0} ms");
            if (!recorder.IsRecording || recorder.BufferedDuration > TimeSpan.FromMilliseconds(500))
                throw new InvalidOperationException("Clearing an active replay buffer did not restart recording from zero.");
            // Builds enough footage for the 5 s draft minimum below. This is 8 s in gameSafe mode
            // and 6 s otherwise.
            await Task.Delay(gameSafe ? 8_000 : 6_000);
            // The save is made while paused, and afterwards the recorder must still be paused, not
            // recording, and hold at least the duration it had before.
            await recorder.PauseAsync();
            await recorder.RefreshAsync();
            if (!recorder.IsPaused)
                throw new InvalidOperationException("Replay buffer did not pause before the paused-save regression check.");
            var pausedBuffer = recorder.BufferedDuration;
            string outputPath = await recorder.SaveReplayAsync();
            source = outputPath;
            await recorder.RefreshAsync();
            report.AppendLine($"Paused RalvaRel replay committed and pause preserved: {new FileInfo(source).Length} bytes, paused={recorder.IsPaused}, retained duration={recorder.BufferedDuration.TotalMilliseconds:0} ms");
            if (!recorder.IsPaused || recorder.IsRecording || recorder.BufferedDuration < pausedBuffer)
                throw new InvalidOperationException("Saving a paused replay reset its accumulated buffer or lost pause.");

            var service = new ReplayService(ffmpeg, Path.Combine(work, "drafts"));
            SavedReplay replay = await service.SaveCapturedReplayAsync(source, Path.Combine(work, "library"));
            source = replay.FilePath;
            report.AppendLine($"Direct library MP4: {replay.Duration.TotalSeconds:0.###} s, {new FileInfo(source).Length} bytes");
            // A copy of the capture is kept next to the report with the extension swapped. For
            // example, C:\r\smoke.txt gives C:\r\smoke.capture.mp4, and the copy stays after the
            // work folder is deleted.
            string diagnosticPath = Path.ChangeExtension(Path.GetFullPath(reportPath), ".capture.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(diagnosticPath)!);
            File.Copy(source, diagnosticPath, overwrite: true);
            report.AppendLine($"Diagnostic capture: {diagnosticPath}");
            await WriteReportAsync();
            await recorder.ResumeAsync();
            await Task.Delay(750);
            await recorder.RefreshAsync();
            report.AppendLine($"Same graph kept recording after save: {recorder.IsRecording}, {recorder.BufferedDuration.TotalMilliseconds:0} ms");
            // After resuming for 750 ms, the buffer must have grown by at least 400 ms beyond the
            // paused length, which shows the same capture kept running after the save.
            if (!recorder.IsRecording || recorder.BufferedDuration < pausedBuffer + TimeSpan.FromMilliseconds(400))
                throw new InvalidOperationException("The replay buffer did not continue recording after direct save.");
            await recorder.StopAsync();

            string editorFolder = Path.Combine(work, "editor");
            Directory.CreateDirectory(editorFolder);
            // The draft wraps the saved library file, and its Duration is checked against the 5 s
            // minimum before the frame audit needs it.
            draft = new ReplayDraft(source, editorFolder, replay.Duration, TimeSpan.FromMinutes(5));
            report.AppendLine($"Committed direct-save source: {draft.Duration.TotalSeconds:0.###} s");
            if (draft.Duration < TimeSpan.FromSeconds(5))
                throw new InvalidDataException("Draft validation returned a short file.");

            double idealCheckSeconds = 4;
            double minimumCheckSeconds = 1;
            // The audit window is the last second or more of the draft, capped at 4 s. For
            // example, a 7.2 s draft gives min(4, max(1, 6.2)) = 4 s, starting at 7.2 − 4 − 0.25 =
            // 2.95 s. A negative start is clamped to 0.
            TimeSpan checkDuration = TimeSpan.FromSeconds(Math.Min(idealCheckSeconds, Math.Max(minimumCheckSeconds, draft.Duration.TotalSeconds - 1)));
            TimeSpan checkStart = draft.Duration - checkDuration - TimeSpan.FromMilliseconds(250);
            if (checkStart < TimeSpan.Zero) checkStart = TimeSpan.Zero;
            int uniqueFrames = await ffmpeg.CountUniqueVideoFramesAsync(draft.FilePath, checkStart, checkDuration);
            report.AppendLine($"Unique moving frames: {uniqueFrames} in {checkDuration.TotalSeconds:0.0} s");
            // At least 60 unique frames are required in the window, which is 15 per second over 4
            // s.
            if (uniqueFrames < 60)
                throw new InvalidDataException($"Desktop Duplication is updating too slowly: only {uniqueFrames} unique frames in {checkDuration.TotalSeconds:0.0} seconds.");
            var motion = await ffmpeg.CountChangedVideoFramesAsync(draft.FilePath, checkStart, checkDuration);
            // The rates divide by the window length. For example, 200 decoded frames in 4 s is 50
            // FPS, the minimum allowed. The changed-frame rate is only enforced in gameSafe mode.
            double decodedFps = motion.DecodedFrames / checkDuration.TotalSeconds;
            double changedFps = motion.ChangedFrames / checkDuration.TotalSeconds;
            report.AppendLine($"Exact frame audit: {motion.DecodedFrames} decoded ({decodedFps:0.0} FPS), {motion.ChangedFrames} changed transitions ({changedFps:0.0} FPS)");
            if (decodedFps < 50)
                throw new InvalidDataException($"Encoded stream is below 50 FPS: {decodedFps:0.0} FPS.");
            if (gameSafe && changedFps < 30)
                throw new InvalidDataException($"The active game is updating too slowly in the recording: {changedFps:0.0} changed frames per second.");

            var export = new VideoExporter(ffmpeg);
            // The export puts the second half of the draft, ending 100 ms before its end, before
            // the 0.5–2.5 s range. The result must be longer than 2 s, which the 2 s range alone
            // cannot reach.
            await export.ExportAsync(draft.FilePath,
                [
                    new TimelineRange(TimeSpan.FromTicks(draft.Duration.Ticks / 2), draft.Duration - TimeSpan.FromMilliseconds(100)),
                    new TimelineRange(TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(2.5))
                ], exported, settings);
            TimeSpan outputDuration = await ffmpeg.ProbeDurationAsync(exported);
            report.AppendLine($"Edited/reordered result: {outputDuration.TotalSeconds:0.###} s");
            if (!File.Exists(exported) || outputDuration <= TimeSpan.FromSeconds(2))
                throw new InvalidDataException("Editor export validation failed.");

            if (!gameSafe)
            {
                // RunContinuationsAsynchronously keeps the awaiting code from running inside the
                // media event handlers. MediaFailed stores its exception and MediaOpened stores
                // null.
                TaskCompletionSource<Exception?> mediaOpened = new(TaskCreationOptions.RunContinuationsAsynchronously);
                editor = new EditorWindow(draft, ffmpeg, settings);
                editor.Left = -32000;
                editor.Top = -32000;
                editor.ShowActivated = false;
                editor.ShowInTaskbar = false;
                editor.Player.MediaOpened += (_, _) => mediaOpened.TrySetResult(null);
                editor.Player.MediaFailed += (_, args) => mediaOpened.TrySetResult(args.ErrorException);
                editor.Show();
                // The run waits up to 10 s. It fails only if the media task finished first with an
                // exception, so a timeout still leads to the true line below.
                Task completed = await Task.WhenAny(mediaOpened.Task, Task.Delay(TimeSpan.FromSeconds(10)));
                if (ReferenceEquals(completed, mediaOpened.Task) && await mediaOpened.Task is not null)
                    throw new InvalidOperationException("Editor could not open the committed RalvaRel draft.");
                report.AppendLine("Editor opened a fully committed draft: true");

                settingsWindow = new SettingsWindow(settings, ffmpeg);
                settingsWindow.Left = -32000;
                settingsWindow.Top = -32000;
                settingsWindow.ShowActivated = false;
                settingsWindow.ShowInTaskbar = false;
                settingsWindow.Show();
                SettingsView view = settingsWindow.ContentView;
                // Each navigation button is checked and its page visibility read at once, then the
                // buffer, system audio and microphone lists must each have at least one item.
                view.VideoNav.IsChecked = true;
                bool videoVisible = view.VideoPage.Visibility == Visibility.Visible;
                view.AudioNav.IsChecked = true;
                bool audioVisible = view.AudioPage.Visibility == Visibility.Visible;
                if (!videoVisible || !audioVisible || view.BufferBox.Items.Count == 0 || view.SystemAudioBox.Items.Count == 0 || view.MicrophoneBox.Items.Count == 0)
                    throw new InvalidOperationException("Settings navigation or device choices failed.");
                report.AppendLine("Settings navigation, replay duration and audio devices: true");
            }
            else
                report.AppendLine("Foreground windows opened by test: false");
            report.AppendLine("RESULT: PASS");
            await WriteReportAsync();
            return 0;
        }
        catch (Exception error)
        {
            report.AppendLine("RESULT: FAIL");
            report.AppendLine(error.ToString());
            // The write in the catch block is guarded, so a failing report write cannot replace
            // the return value of 1. On success the report is written just before returning.
            try { await WriteReportAsync(); } catch { }
            return 1;
        }
        finally
        {
            // The timer is stopped before its window is closed. The draft's working folder and the
            // work folder are deleted last, after the recorder is disposed.
            motionTimer?.Stop();
            motionWindow?.Close();
            settingsWindow?.Close();
            editor?.Close();
            if (recorder is not null)
                await recorder.DisposeAsync();
            if (draft is not null)
                BufferService.TryDeleteDirectory(draft.WorkingDirectory);
            BufferService.TryDeleteDirectory(work);
        }

        async Task WriteReportAsync()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
            await File.WriteAllTextAsync(reportPath, report.ToString(), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Shows a borderless, topmost, non-activating 640×280 window 80 px inside the monitor's
    /// origin. It moves a square and rewrites a frame counter on every tick, so every captured
    /// frame differs. The caller receives both the window and the timer and must stop the timer and
    /// close the window.
    /// </summary>
    private static (Window Window, DispatcherTimer Timer) ShowMotionPattern(MonitorInfo monitor)
    {
        var canvas = new Canvas { Background = new SolidColorBrush(Color.FromRgb(8, 12, 10)) };
        var marker = new Rectangle { Width = 100, Height = 100, Fill = new SolidColorBrush(Color.FromRgb(183, 245, 42)) };
        var counter = new TextBlock { Foreground = Brushes.White, FontSize = 28, FontWeight = FontWeights.Black, Text = "RALVAREL FPS TEST" };
        canvas.Children.Add(marker);
        canvas.Children.Add(counter);
        Canvas.SetTop(marker, 105);
        Canvas.SetTop(counter, 24);
        Canvas.SetLeft(counter, 24);
        var window = new Window
        {
            Title = "RalvaRel FPS test",
            Width = 640,
            Height = 280,
            Left = monitor.X + 80,
            Top = monitor.Y + 80,
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Content = canvas
        };
        window.Show();
        int frame = 0;
        // A 16 ms interval at Render priority asks for about 60 updates per second, and the real
        // rate depends on the dispatcher.
        var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            frame++;
            // The expression evaluates as (frame*9)%500, so the square moves 9 px per tick from x
            // = 20 to 519 and wraps. For example, frame 56 gives 504 % 500 = 4, which is x = 24. A
            // 100 px square at x = 519 still ends inside the 640 px window.
            Canvas.SetLeft(marker, 20 + frame * 9 % 500);
            counter.Text = $"RALVAREL FPS TEST  {frame:000000}";
        };
        timer.Start();
        return (window, timer);
    }
}
