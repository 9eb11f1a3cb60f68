/*
 * Runs the whole program around one capture recorder: the constructor wires recorder events, the
 * disk access gate, three global shortcuts, the tray menu and two timers, and OnLoaded starts
 * recording. Every second OnTick advances the timers page, refreshes the recorder, starts
 * RecoverAsync on a fault and redraws the dashboard. User actions from buttons, shortcuts and the
 * tray all pass through RunAsync. A settings save is written to disk first, then shortcuts, the
 * recorder, the overlay and the dashboard are updated from it. Shared state is _savedBaseline, the
 * _recovering and _exiting flags and the _lifetime token, which ExitAsync cancels before it
 * disposes everything.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using RalvaRel.App.Infrastructure;
using RalvaRel.App.Services;
using RalvaRel.App.ViewModels;
using RalvaRel.Core.Models;
using RalvaRel.Core.Services;
using Forms = System.Windows.Forms;

namespace RalvaRel.App.Views;

/// <summary>
/// The program's window: it owns the one recorder, the global shortcuts, the tray icon and the
/// overlay, and hosts the record, timers, screenshots, disk, settings and account pages.
/// Closing it hides it to the tray; only Exit in the tray menu ends the program.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Each shortcut service is registered on this window's handle under its own id, so the three
    /// ids must stay distinct.
    /// </summary>
    private const int SaveHotkeyId = 0x5201;
    private const int PauseResumeHotkeyId = 0x5202;
    private const int ScreenshotHotkeyId = 0x5203;
    private readonly FfmpegService _ffmpeg;
    private readonly SettingsService _settingsService;
    private readonly AuthenticationService _authentication;
    private readonly AppUpdateService _updates;
    private readonly CaptureRecorder _recorder = new();
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Cancelled only by ExitAsync; long operations take its token, and the catch filters on
    /// IsCancellationRequested let them end silently during exit.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Stopped as soon as an update is found, so only one update window can open.
    /// </summary>
    private readonly DispatcherTimer _updateCheck = new() { Interval = TimeSpan.FromHours(6) };
    private readonly CaptureCueSoundService _cues = new();
    private readonly ReplayTimerService _timers = new();
    private readonly TimerSoundLibrary _soundLibrary = new();
    private readonly TimerSoundService _soundPlayer;
    private readonly DiskAccessGate _diskGate;
    private readonly HotkeyService _saveHotkey;
    private readonly HotkeyService _pauseResumeHotkey;
    private readonly ScreenshotHotkeyService _screenshotHotkey;
    private readonly Forms.NotifyIcon _tray;
    /// <summary>
    /// True when the command line includes --autostart in any letter case; the window then starts
    /// minimized, off the taskbar, and is hidden once loaded.
    /// </summary>
    private readonly bool _startInTray = Environment.GetCommandLineArgs().Contains("--autostart", StringComparer.OrdinalIgnoreCase);
    private AppSettings _settings;
    private OverlayWindow? _overlay;
    private SettingsView? _settingsView;
    /// <summary>
    /// Set only while LeaveSettingsAsync waits for a Yes-save; OnSettingsSaved completes it with
    /// true when the save succeeded and false when writing failed.
    /// </summary>
    private TaskCompletionSource<bool>? _settingsLeave;
    /// <summary>
    /// Recorded time up to which replays have already been saved. SaveReplayAsync saves only what
    /// came after it and moves it forward; clearing the buffer, a restart and a recovery that reset
    /// the buffer set it back to zero.
    /// </summary>
    private TimeSpan _savedBaseline;
    private string _page = "record";
    /// <summary>
    /// While true, OnTick skips the recorder and a second RecoverAsync returns at once.
    /// </summary>
    private bool _recovering;
    /// <summary>
    /// Set once by ExitAsync; it lets OnClosing close the window for real and stops tick and
    /// recovery work.
    /// </summary>
    private bool _exiting;

    public MainWindow(FfmpegService ffmpeg, SettingsService settingsService, AppSettings settings, AuthenticationService authentication, AppUpdateService updates)
    {
        InitializeComponent();
        WindowWorkArea.Attach(this);
        _ffmpeg = ffmpeg;
        _settingsService = settingsService;
        _settings = settings;
        _authentication = authentication;
        _updates = updates;
        // The view model's commands wrap these methods; the save and pause shortcuts and the tray
        // menu execute the same commands, so every entry point behaves alike.
        _viewModel = new MainViewModel(SaveReplayAsync, ToggleRecordingAsync, ClearBufferAsync, OpenEditor, OpenSettings, OpenSaveFolder, OpenWebsiteVideos);
        DataContext = _viewModel;

        // Leftover buffer folders and editor drafts of earlier runs are removed once per start.
        BufferService.CleanupStaleData(AppPaths.BufferRoot);
        // Recorder events are handed to the dispatcher, so the handlers touch the window and tray
        // on its thread whichever thread raised them.
        _recorder.Warning += (_, message) => Dispatcher.InvokeAsync(() => Notify(message, Forms.ToolTipIcon.Warning));
        // An unexpected exit is recovered without keeping the recovered display, unlike a display
        // fault found by OnTick.
        _recorder.UnexpectedExit += (_, message) => Dispatcher.InvokeAsync(() => RecoverAsync(new InvalidOperationException(message), preserveRecoveredDisplay: false));
        _cues.PlaybackFailed += exception => ErrorReportService.Report("capture-cue", exception);

        _soundPlayer = new TimerSoundService(_soundLibrary);
        _soundPlayer.PlaybackFailed += exception => ErrorReportService.Report("view-timers", exception);
        Timers.Attach(_timers, _soundLibrary, _soundPlayer);
        // Passed as lambdas that read _settings on each call, so the screenshots page follows
        // later saves without being configured again.
        Screenshots.Configure(() => _settings.ScreenshotFolder, () => _settings.ScreenshotHotkey);

        Disk.Configure(authentication, _lifetime.Token);
        // The gate asks the site for disk access and raises Changed when the answer differs; the
        // Disk page reports lost access, which invalidates the gate.
        _diskGate = new DiskAccessGate(new DiskService(authentication).AccessAsync);
        _diskGate.Changed += (_, allowed) => Dispatcher.InvokeAsync(() => DiskAccessChanged(allowed));
        Disk.AccessLost += (_, _) => _diskGate.Invalidate();
        // A sign-in or sign-out forces a fresh access check, since the access belongs to the
        // current user.
        authentication.AuthenticationStateChanged += (_, _) => Dispatcher.InvokeAsync(() => RefreshDiskAccessAsync(force: true));
        // The Disk item is hidden while access is off, so its page cannot re-check it; opening the
        // window does (the gate throttles it to once per 30 s), e.g. after a start while offline.
        Activated += async (_, _) => await RefreshDiskAccessAsync();

        // The services are only created here; they take their chords in RegisterHotkeys.
        _saveHotkey = new HotkeyService(this, SaveHotkeyId);
        _saveHotkey.Pressed += (_, _) => _viewModel.SaveReplayCommand.Execute(null);
        _pauseResumeHotkey = new HotkeyService(this, PauseResumeHotkeyId);
        _pauseResumeHotkey.Pressed += (_, _) => _viewModel.ToggleRecordingCommand.Execute(null);
        _screenshotHotkey = new ScreenshotHotkeyService(this, ScreenshotHotkeyId);
        _screenshotHotkey.Pressed += async (_, _) => await TakeScreenshotAsync();
        // Shortcuts are registered on the window's handle, so only once it exists.
        SourceInitialized += (_, _) => RegisterHotkeys();

        // The tray icon is visible from the start because closing the window only hides it.
        _tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "RalvaRel", Visible = true };
        _tray.DoubleClick += (_, _) => ShowFromTray();
        _tray.ContextMenuStrip = new Forms.ContextMenuStrip();
        _tray.ContextMenuStrip.Items.Add("Открыть RalvaRel", null, (_, _) => ShowFromTray());
        _tray.ContextMenuStrip.Items.Add("Сохранить повтор", null, (_, _) => _viewModel.SaveReplayCommand.Execute(null));
        _tray.ContextMenuStrip.Items.Add("Пауза / продолжить", null, (_, _) => _viewModel.ToggleRecordingCommand.Execute(null));
        _tray.ContextMenuStrip.Items.Add("Скриншот", null, async (_, _) => await TakeScreenshotAsync());
        // The only menu item that ends the program; closing the window keeps it running.
        _tray.ContextMenuStrip.Items.Add("Выход", null, async (_, _) => await ExitAsync());

        _tick.Tick += OnTick;
        _updateCheck.Tick += async (_, _) => await CheckForUpdateAsync();
        if (_startInTray)
        {
            // A login start shows nothing but the tray icon; the window still gets its handle for
            // the shortcuts.
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
        }
        // Fills the dashboard fields that depend only on settings; OnSettingsSaved runs it again
        // after each save.
        ApplySettingsToDashboard();
    }

    public void ShowFromTray()
    {
        Show();
        ShowInTaskbar = true;
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // An autostart run hides the window as soon as it has loaded, leaving only the tray icon.
        if (_startInTray) Hide();
        ApplyOverlay();
        _tick.Start();
        _updateCheck.Start();
        // The site may take up to 10 s to answer; recording does not wait for it.
        _ = RefreshDiskAccessAsync();
        // A failed start is reported and shown with its prefix; the program keeps running, and the
        // record toggle can start it later.
        await RunAsync("capture-start", null, "Не удалось начать запись: ", async () =>
        {
            await _recorder.StartAsync(_settings, _lifetime.Token);
            _cues.Play(CaptureCue.VideoStarted);
        });
    }

    /// <summary>
    /// The timers page is advanced before the recovering check, so countdowns and alerts keep
    /// running while capture is being rebuilt or the program is exiting.
    /// </summary>
    private async void OnTick(object? sender, EventArgs e)
    {
        Timers.RefreshCountdowns();
        foreach (var timer in _timers.CompleteDue())
        {
            // Each alert is caught on its own, so one failed sound does not stop the rest of the
            // due timers.
            try { _soundPlayer.PlayAlert(timer.SoundId); }
            catch (Exception exception) { ErrorReportService.Report("view-timers", exception); }
        }
        if (_recovering || _exiting) return;
        // A DisplayCaptureUnavailableException starts recovery that keeps the recovered display;
        // any other InvalidOperationException starts one that does not. Cancellation during exit
        // ends the tick before the dashboard is redrawn.
        try { await _recorder.RefreshAsync(_lifetime.Token); }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        catch (DisplayCaptureUnavailableException exception) { await RecoverAsync(exception, preserveRecoveredDisplay: true); }
        catch (InvalidOperationException exception) { await RecoverAsync(exception, preserveRecoveredDisplay: false); }
        RefreshDashboard();
    }

    /// <summary>
    /// Rebuilds the capture graph after a fault, up to three times, and reports how it went.
    /// A graph that comes back empty means the unsaved baseline starts over.
    /// </summary>
    private async Task RecoverAsync(Exception cause, bool preserveRecoveredDisplay)
    {
        // Both OnTick and the recorder's UnexpectedExit handler can start recovery; the flag lets
        // only the first one run.
        if (_recovering || _exiting) return;
        _recovering = true;
        // Records the graph generation, encoded packets and buffered duration before any attempt,
        // so the incident can later judge whether capture resumed and whether the buffer was
        // reset.
        var incident = new CaptureRecoveryIncident(cause, _recorder.GraphGeneration, _recorder.EncodedVideoPackets, _recorder.BufferedDuration);
        var resumed = false;
        try
        {
            // At most three attempts. A failed reconnect waits 2 s and tries again; a successful
            // one is polled up to 10 times at 500 ms, so each attempt watches for about 5 s before
            // giving up.
            for (var attempt = 0; attempt < 3 && !resumed && !_lifetime.IsCancellationRequested; attempt++)
            {
                incident.StartAttempt();
                var graphBefore = _recorder.GraphGeneration;
                try { await _recorder.ReconnectAsync(_settings, _lifetime.Token, preserveRecoveredDisplay); }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Waits on the lifetime token, so exit cancels the pause and the outer catch
                    // ends recovery quietly.
                    await Task.Delay(TimeSpan.FromSeconds(2), _lifetime.Token);
                    continue;
                }
                incident.ObserveReconnect(graphBefore, _recorder.GraphGeneration, _recorder.EncodedVideoPackets);
                // A refresh that throws InvalidOperationException ends the polling and moves on to
                // the next attempt.
                for (var check = 0; check < 10 && !resumed; check++)
                {
                    await Task.Delay(500, _lifetime.Token);
                    try { await _recorder.RefreshAsync(_lifetime.Token); }
                    catch (InvalidOperationException) { break; }
                    resumed = incident.HasResumed(_recorder.IsRecording, _recorder.IsVideoSourceReady, _recorder.GraphGeneration, _recorder.EncodedVideoPackets);
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        finally
        {
            // Runs on success, failure and cancellation alike: it zeroes the baseline when the
            // buffer was reset, reports the incident and clears the recovering flag. The notice
            // below is skipped when recovery was cancelled by exit.
            if (incident.BufferWasReset(_recorder.GraphGeneration)) _savedBaseline = TimeSpan.Zero;
            ErrorReportService.Report("capture-recovery", cause, incident.Describe(resumed, _recorder.GraphGeneration, _recorder.BufferedDuration), incident.OccurredAt);
            _recovering = false;
        }
        if (!resumed)
            Notify("Запись прервалась, и RalvaRel не смог её восстановить. Проверьте монитор и настройки записи.", Forms.ToolTipIcon.Error);
        RefreshDashboard();
    }

    /// <summary>
    /// The empty error prefix shows the failure's own message. The space check for the unsaved part
    /// comes before the snapshot, so a full disk fails before anything is written.
    /// </summary>
    private Task SaveReplayAsync() => RunAsync("save-replay", "Сохраняем повтор…", string.Empty, async () =>
    {
        // Only the duration recorded since the baseline is checked, since earlier time was saved
        // already.
        _recorder.EnsureSaveSpace(_settings.SaveFolder, ReplaySaveWindow.Since(_recorder.RecordedDuration, _savedBaseline).NewDuration);
        // The callback moves the baseline to the snapshot's boundary, so the next save starts
        // where this one ended.
        var captured = await _recorder.SaveNewReplayAsync(_savedBaseline, boundary => _savedBaseline = boundary, _lifetime.Token, ObsReplayEngine.MinimumSaveBufferDuration);
        var saved = await new ReplayService(_ffmpeg).SaveCapturedReplayAsync(captured.FilePath, _settings.SaveFolder, captured.SaveWindow, _lifetime.Token, _settings);
        _cues.Play(CaptureCue.VideoSaved);
        Notify("Повтор сохранён: " + Path.GetFileName(saved.FilePath), Forms.ToolTipIcon.Info);
    });

    /// <summary>
    /// Recording pauses; a paused recorder resumes; a recorder doing neither, such as one whose
    /// start failed, starts afresh.
    /// </summary>
    private Task ToggleRecordingAsync() => RunAsync("capture-toggle", null, string.Empty, async () =>
    {
        if (_recorder.IsRecording)
        {
            await _recorder.PauseAsync();
            _cues.Play(CaptureCue.VideoPaused);
        }
        else
        {
            if (_recorder.IsPaused) await _recorder.ResumeAsync();
            else await _recorder.StartAsync(_settings, _lifetime.Token);
            _cues.Play(CaptureCue.VideoStarted);
        }
    });

    /// <summary>
    /// Without resetting the baseline, the next save would skip time measured against the old
    /// buffer.
    /// </summary>
    private Task ClearBufferAsync() => RunAsync("capture-clear", "Очищаем буфер…", string.Empty, async () =>
    {
        await _recorder.ClearBufferAsync(_lifetime.Token);
        _savedBaseline = TimeSpan.Zero;
    });

    /// <summary>
    /// Captures the configured monitor into the screenshot folder, then reloads the screenshots
    /// page with the new file.
    /// </summary>
    private Task TakeScreenshotAsync() => RunAsync("screenshot", null, "Не удалось сделать скриншот: ", async () =>
    {
        var path = await ScreenshotService.CaptureAsync(MonitorService.Resolve(_settings.MonitorDeviceName), _settings.ScreenshotFolder, _settings.ScreenshotQuality, _lifetime.Token);
        _cues.Play(CaptureCue.ScreenshotSaved);
        Screenshots.Reload(path);
    });

    /// <summary>
    /// Runs one user action: the busy overlay while it lasts (when it has a text), the not-ready
    /// notice, silence once exit has begun, and any other failure reported and shown.
    /// </summary>
    private async Task RunAsync(string area, string? busyText, string errorPrefix, Func<Task> action)
    {
        // Only actions with a busy text show the busy overlay; the record toggle and screenshots
        // run without it.
        if (busyText is not null)
        {
            _viewModel.BusyText = busyText;
            _viewModel.IsBusy = true;
        }
        // A buffer that is not ready gives only a warning notice and no error report; cancellation
        // during exit is silent; any other failure is reported under the area and shown with the
        // prefix.
        try { await action(); }
        catch (ReplayBufferNotReadyException exception) { Notify(exception.Message, Forms.ToolTipIcon.Warning); }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            ErrorReportService.Report(area, exception);
            ShowError(errorPrefix + exception.Message);
        }
        finally
        {
            // Clears the busy overlay and redraws the dashboard after every action, whether it
            // succeeded or failed.
            if (busyText is not null) _viewModel.IsBusy = false;
            RefreshDashboard();
        }
    }

    private async void TakeScreenshot(object sender, RoutedEventArgs e) => await TakeScreenshotAsync();

    private void PublishScreenshots(object sender, RoutedEventArgs e)
    {
        // Nothing ticked gives a hint and no publication window.
        var (paths, note) = Screenshots.GetPublicationSelection();
        if (paths.Count == 0)
        {
            MessageBox.Show(this, "Отметьте скриншоты, которые нужно опубликовать.", "RalvaRel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The window reports its own errors to the site and shows them, so nothing is added here.
        new ScreenshotPublicationWindow(paths, note, _authentication, _lifetime.Token, _ => { }) { Owner = this }.ShowDialog();
    }

    private void OpenScreenshotFolder(object sender, RoutedEventArgs e) => OpenFolder(_settings.ScreenshotFolder);

    private void OpenEditor() => new EditorWindow(_ffmpeg, _settings, _authentication).Show();

    private void OpenSettings() => SettingsNav.IsChecked = true;

    private void OpenSaveFolder() => OpenFolder(_settings.SaveFolder);

    private void OpenWebsiteVideos() => OpenShell(_authentication.WebsiteBaseUrl + "/profile");

    /// <summary>
    /// The folder is created first, so a missing folder opens empty; file system errors are shown
    /// rather than thrown.
    /// </summary>
    private void OpenFolder(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            OpenShell(folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowError(exception.Message);
        }
    }

    /// <summary>
    /// Shell execution opens a folder or a web address with the system's default handler.
    /// </summary>
    private static void OpenShell(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });

    /// <summary>
    /// The clicked element's Tag names the page; a click on the current page does nothing.
    /// </summary>
    private async void Navigate(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string page } || page == _page) return;
        // Leaving settings goes through the unsaved-changes prompt first.
        if (_page == "settings" && !await LeaveSettingsAsync())
        {
            // The prompt was cancelled: stay on the settings page.
            SettingsNav.IsChecked = true;
            return;
        }
        ShowPage(page);
    }

    /// <summary>
    /// The page name is stored before anything else, so Navigate and DiskAccessChanged compare
    /// against the new page even while this method awaits.
    /// </summary>
    private async void ShowPage(string page)
    {
        _page = page;
        RecordPage.Visibility = page == "record" ? Visibility.Visible : Visibility.Collapsed;
        Timers.Visibility = page == "timers" ? Visibility.Visible : Visibility.Collapsed;
        ScreenshotsPage.Visibility = page == "screenshots" ? Visibility.Visible : Visibility.Collapsed;
        Disk.Visibility = page == "disk" ? Visibility.Visible : Visibility.Collapsed;
        SettingsHost.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
        AccountHost.Visibility = page == "account" ? Visibility.Visible : Visibility.Collapsed;
        var navigation = page switch
        {
            "timers" => TimersNav,
            "screenshots" => ScreenshotsNav,
            "disk" => DiskNav,
            "settings" => SettingsNav,
            "account" => AccountNav,
            _ => RecordNav
        };
        // Checks the matching navigation item when the page was opened from code, such as after a
        // save or when disk access is lost.
        if (navigation.IsChecked != true) navigation.IsChecked = true;
        switch (page)
        {
            case "screenshots":
                Screenshots.Reload();
                break;
            case "settings":
                // A new view each time: a settings view that was unloaded stays inert.
                _settingsView = new SettingsView(_settings, _ffmpeg, _authentication, _recorder);
                _settingsView.ShowEmbeddedSettings();
                _settingsView.Saved += OnSettingsSaved;
                // Discard closes the view, stopping its microphone preview, before going back to
                // the record page.
                _settingsView.DiscardRequested += async (_, _) => { await CloseSettingsAsync(); ShowPage("record"); };
                _settingsView.BackRequested += async (_, _) => { if (await LeaveSettingsAsync()) ShowPage("record"); };
                // The live overlay is hidden while the view places the overlay and shown again
                // afterwards.
                _settingsView.OverlayPlacementChanged += placing => { if (placing) _overlay?.Hide(); else _overlay?.Show(); };
                SettingsHost.Content = _settingsView;
                break;
            case "account":
                // The account page uses a fresh SettingsView in account-only mode on each visit.
                var account = new SettingsView(_settings, _ffmpeg, _authentication, _recorder);
                account.ShowAccountOnly();
                AccountHost.Content = account;
                break;
            case "disk":
                // Access is checked before the page is activated, and the page is activated only
                // when the gate allows it.
                await RefreshDiskAccessAsync();
                if (_diskGate.HasAccess) await Disk.ActivateAsync();
                break;
        }
        // The account view is dropped whenever another page is shown, so each visit builds a new
        // one.
        if (page != "account") AccountHost.Content = null;
    }

    /// <summary>
    /// Asks about unsaved changes as the settings window does: Yes saves (the view raises Saved),
    /// No discards, Cancel stays. True when the page may be left now.
    /// </summary>
    private async Task<bool> LeaveSettingsAsync()
    {
        // Without an open settings view there is nothing to ask about.
        var view = _settingsView;
        if (view is null) return true;
        if (view.HasUnsavedChanges)
        {
            // Cancel keeps the page; Yes saves first; No and an unchanged view close the view and
            // allow the move.
            var result = MessageBox.Show(this, "Сохранить изменения?", "Настройки RalvaRel", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel) return false;
            if (result == MessageBoxResult.Yes)
            {
                // OnSettingsSaved finishes the save; the chosen page opens once it has.
                _settingsLeave = new TaskCompletionSource<bool>();
                // A commit that fails validation returns false at once. Otherwise the answer waits
                // for OnSettingsSaved: true when the settings were written, false when writing
                // failed, so the page stays open with the edits.
                try { return view.TryCommit() && await _settingsLeave.Task; }
                finally { _settingsLeave = null; }
            }
        }
        await CloseSettingsAsync();
        return true;
    }

    private async Task CloseSettingsAsync()
    {
        // The field is cleared before awaiting, so a second call meanwhile finds nothing to close.
        var view = _settingsView;
        _settingsView = null;
        if (view is null) return;
        // The microphone preview is stopped before the view is removed from the page.
        await view.StopMicrophonePreviewAsync();
        SettingsHost.Content = null;
    }

    /// <summary>
    /// The settings are written to disk first; on failure _settings stays unchanged and a waiting
    /// LeaveSettingsAsync gets false.
    /// </summary>
    private async void OnSettingsSaved(object? sender, EventArgs e)
    {
        if (sender is not SettingsView view) return;
        var settings = view.Settings;
        try
        {
            await _settingsService.SaveAsync(settings, _lifetime.Token);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowError("Не удалось сохранить настройки: " + exception.Message);
            _settingsLeave?.TrySetResult(false);
            return;
        }
        // From here on every part of the window reads the new settings.
        _settings = settings;
        await CloseSettingsAsync();
        // When the prompt triggered the save, completing the task lets Navigate open the chosen
        // page; a save from the view's own button returns to the record page.
        if (_settingsLeave is { } leave) leave.TrySetResult(true);
        else ShowPage("record");
        // An autostart change that fails is only reported; the rest of the settings still apply.
        try { AutostartService.Apply(settings.StartWithWindows); }
        catch (Exception exception) { ErrorReportService.Report("autostart", exception); }
        // Shortcuts are taken again from the new settings whether or not they changed.
        RegisterHotkeys();
        // Only settings the recorder says need a restart rebuild capture; a successful restart
        // zeroes the baseline, as clearing the buffer does.
        if (_recorder.RequiresRestart(settings))
        {
            try
            {
                await _recorder.RestartAsync(settings, _lifetime.Token);
                _savedBaseline = TimeSpan.Zero;
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (Exception exception)
            {
                ErrorReportService.Report("capture-restart", exception);
                ShowError("Не удалось перезапустить запись с новыми настройками: " + exception.Message);
            }
        }
        // The overlay, dashboard fields and screenshots page are rebuilt from the new settings
        // even when the restart failed.
        ApplyOverlay();
        ApplySettingsToDashboard();
        Screenshots.Reload();
        RefreshDashboard();
    }

    /// <summary>
    /// Called once the window has a handle and again after each settings save.
    /// </summary>
    private void RegisterHotkeys()
    {
        var failed = new List<string>();
        // All are released first, so chords swapped between the shortcuts can be taken again.
        _saveHotkey.Suspend();
        _pauseResumeHotkey.Suspend();
        _screenshotHotkey.Suspend();
        // The save and screenshot chords are always tried; a blank pause chord means no shortcut.
        // Chords that fail are gathered into one notice.
        if (!_saveHotkey.TrySet(_settings.Hotkey)) failed.Add(_settings.Hotkey);
        if (!string.IsNullOrWhiteSpace(_settings.PauseResumeHotkey) && !_pauseResumeHotkey.TrySet(_settings.PauseResumeHotkey)) failed.Add(_settings.PauseResumeHotkey);
        if (!_screenshotHotkey.TrySet(_settings.ScreenshotHotkey)) failed.Add(_settings.ScreenshotHotkey);
        if (failed.Count > 0)
            Notify("Не удалось назначить сочетания: " + string.Join(", ", failed) + ". Возможно, они заняты другой программой.", Forms.ToolTipIcon.Warning);
    }

    /// <summary>
    /// The overlay is closed and rebuilt on each call, so new settings reach it; a disabled overlay
    /// leaves none.
    /// </summary>
    private void ApplyOverlay()
    {
        _overlay?.Close();
        _overlay = null;
        if (!_settings.OverlayEnabled) return;
        _overlay = new OverlayWindow(_settings, placementMode: false);
        _overlay.Show();
    }

    /// <summary>
    /// Lost access hides the Disk item and moves an open Disk page to the record page; granted
    /// access activates the page if it is open.
    /// </summary>
    private void DiskAccessChanged(bool allowed)
    {
        Disk.SetAccess(allowed);
        DiskNav.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        if (allowed && _page == "disk") _ = Disk.ActivateAsync();
        else if (!allowed && _page == "disk") ShowPage("record");
    }

    /// <summary>
    /// The current user's id is passed, null when signed out, so the gate can tell users apart.
    /// </summary>
    private Task RefreshDiskAccessAsync(bool force = false)
        => _diskGate.RefreshAsync(_authentication.CurrentUser?.Id, _lifetime.Token, force);

    /// <summary>
    /// An update found while running is handled as at start: only the update window, then exit.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            // An update found earlier is used before asking online. After the update window closes
            // the program always exits.
            var update = _updates.GetPendingUpdate() ?? await _updates.CheckForUpdatesAsync(_lifetime.Token);
            if (update is null) return;
            // Stopping the timer keeps a second check from opening another update window.
            _updateCheck.Stop();
            ShowFromTray();
            new UpdateWindow(_updates, update) { Owner = this }.ShowDialog();
            await ExitAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) { ErrorReportService.Report("update-check", exception); }
    }

    /// <summary>
    /// Fields that change only with the settings.
    /// </summary>
    private void ApplySettingsToDashboard()
    {
        _viewModel.BufferWindow = $"{_settings.BufferMinutes} минут";
        _viewModel.SaveFolder = _settings.SaveFolder;
        _viewModel.Hotkey = _settings.Hotkey;
        _viewModel.PauseResumeHotkey = _settings.PauseResumeHotkey;
        // Separate tracks show their count; otherwise the text names system audio and adds the
        // microphone when it is captured.
        _viewModel.AudioSummary = _settings.SeparateAudioTracks
            ? $"Отдельные дорожки: {_settings.ActiveAudioTrackCount}"
            : (_settings.CaptureSystemAudio ? "Звук системы" : "Без звука системы") + (_settings.CaptureMicrophone ? " и микрофон" : string.Empty);
        // A monitor that cannot be resolved shows a dash instead of failing the dashboard.
        try { _viewModel.Monitor = MonitorService.Resolve(_settings.MonitorDeviceName).ToString(); }
        catch (InvalidOperationException) { _viewModel.Monitor = "—"; }
    }

    /// <summary>
    /// Figures read from the recorder on every tick, and the overlay fed from them.
    /// </summary>
    private void RefreshDashboard()
    {
        // Progress is the buffered share of the limit in percent, capped at 100: 2:30 buffered of
        // a 5:00 limit gives 50. A zero limit gives 0.
        var buffered = _recorder.BufferedDuration;
        var limit = _settings.EffectiveBufferDuration;
        var progress = limit > TimeSpan.Zero ? Math.Min(100, buffered / limit * 100) : 0;
        _viewModel.IsRecording = _recorder.IsRecording;
        _viewModel.IsPaused = _recorder.IsPaused;
        _viewModel.HasSaveableReplay = _recorder.HasSaveableBuffer;
        _viewModel.BufferDuration = buffered.ToString(@"hh\:mm\:ss");
        // Shown as total minutes and seconds, so a 90-minute limit reads 90:00.
        _viewModel.BufferMaximum = $"{(int)limit.TotalMinutes:00}:{limit.Seconds:00}";
        // Whole mebibytes, rounded down: 1,572,864 bytes shows 1 МБ.
        _viewModel.BufferSize = $"{_recorder.BufferedBytes / 1_048_576} МБ";
        _viewModel.BufferProgress = progress;
        // The encoder actually in use when the recorder reports one, otherwise the configured
        // encoder.
        _viewModel.Encoder = string.IsNullOrEmpty(_recorder.ActiveEncoder) ? _settings.Encoder : _recorder.ActiveEncoder;
        // The overlay gets the remaining time, never below zero once the buffer is full.
        _overlay?.Update(progress, limit > buffered ? limit - buffered : TimeSpan.Zero);
    }

    /// <summary>
    /// Errors go to a message box while the window is on screen; everything else, and anything
    /// that happens in the tray, goes to a tray balloon.
    /// </summary>
    private void Notify(string message, Forms.ToolTipIcon icon)
    {
        // Warnings and information always go to a five-second tray balloon, even while the window
        // is visible.
        if (IsVisible && icon == Forms.ToolTipIcon.Error) ShowError(message);
        else _tray.ShowBalloonTip(5000, "RalvaRel", message, icon);
    }

    private void ShowError(string message)
    {
        // With the window hidden, the error becomes a tray balloon with a warning icon.
        if (IsVisible) MessageBox.Show(this, message, "RalvaRel", MessageBoxButton.OK, MessageBoxImage.Warning);
        else _tray.ShowBalloonTip(5000, "RalvaRel", message, Forms.ToolTipIcon.Warning);
    }

    /// <summary>
    /// Lets the close through only once ExitAsync has set the exiting flag.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_exiting) return;
        // Closing the window keeps recording in the tray.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// A second call returns at once. Cancelling the lifetime token first makes running actions,
    /// recovery and update checks end silently before the recorder is disposed.
    /// </summary>
    private async Task ExitAsync()
    {
        if (_exiting) return;
        _exiting = true;
        _lifetime.Cancel();
        _tick.Stop();
        _updateCheck.Stop();
        _overlay?.Close();
        // A placement overlay closing with this window raises OverlayPlacementChanged(false).
        _overlay = null;
        Timers.Detach();
        _soundPlayer.Dispose();
        _cues.Dispose();
        // A failed shutdown of the recorder is reported, and the exit still goes on.
        try { await _recorder.DisposeAsync(); }
        catch (Exception exception) { ErrorReportService.Report("capture-shutdown", exception); }
        // OnClosing now lets the close through, and OnClosed releases the shortcuts and the tray
        // icon.
        Close();
        Application.Current.Shutdown();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _saveHotkey.Dispose();
        _pauseResumeHotkey.Dispose();
        _screenshotHotkey.Dispose();
        // The icon is hidden before disposal so it leaves the notification area.
        _tray.Visible = false;
        _tray.Dispose();
    }
}
