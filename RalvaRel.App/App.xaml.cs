/*
 * Runs either a diagnostic smoke test chosen by command-line flags, exiting with its result code,
 * or the normal guarded launch. The normal path claims a named mutex so only one instance runs,
 * and a second launch instead signals the first through an activation service. It then installs
 * crash logging and keeps a startup window visible while settings load, the site address is
 * resolved, updates are checked, a saved sign-in is restored and bundled tools are verified.
 * Several of these steps can end the app early. One cancellation source ties the startup window's
 * cancel request to the awaited steps, and OnExit releases the mutex and disposes the services
 * created along the way.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using RalvaRel.Core.Services;
using RalvaRel.App.Services;
using RalvaRel.App.Infrastructure;
using RalvaRel.App.Views;

namespace RalvaRel.App;

public partial class App : Application
{
    /// <summary>
    /// Called once at startup so Windows does not show its own dialogs for critical errors, faults
    /// or missing files; the previous mode it returns is discarded.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint mode);

    /// <summary>
    /// Standard Win32 SEM_ flags, combined with OR at startup into 0x8003.
    /// </summary>
    private const uint SemFailCriticalErrors = 0x0001;
    private const uint SemNoGpFaultErrorBox = 0x0002;
    private const uint SemNoOpenFileErrorBox = 0x8000;
    private Mutex? _singleInstance;
    /// <summary>
    /// True only when this process acquired the mutex, because ReleaseMutex in OnExit is valid only
    /// for the owner.
    /// </summary>
    private bool _ownsInstanceMutex;
    /// <summary>
    /// Each stays null if startup ends before it is created; OnExit disposes the activation and
    /// authentication services when present.
    /// </summary>
    private InstanceActivationService? _activation;
    private AuthenticationService? _authentication;
    private AppUpdateService? _updates;

    /// <summary>
    /// WPF does not await this async void override, so it returns to the dispatcher at the first
    /// await; the outer try/catch turns launch failures into a logged crash and a shutdown.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        SetErrorMode(SemFailCriticalErrors | SemNoGpFaultErrorBox | SemNoOpenFileErrorBox);
        base.OnStartup(e);

        // Flags match whole arguments case-insensitively; any argument starting with
        // --diagnostic-smoke also enters diagnostic mode.
        var runDiagnosticGame = e.Args.Any(argument => argument.Equals("--diagnostic-game-smoke", StringComparison.OrdinalIgnoreCase));
        var runDiagnosticNoise = e.Args.Any(argument => argument.Equals("--diagnostic-noise-smoke", StringComparison.OrdinalIgnoreCase));
        var runDiagnosticMicrophonePreview = e.Args.Any(argument => argument.Equals("--diagnostic-microphone-preview-smoke", StringComparison.OrdinalIgnoreCase));
        var runDiagnosticAudioTracks = e.Args.Any(argument => argument.Equals("--diagnostic-audio-tracks-smoke", StringComparison.OrdinalIgnoreCase));
        var runDiagnosticLiveAudio = e.Args.Any(argument => argument.Equals("--diagnostic-live-audio-smoke", StringComparison.OrdinalIgnoreCase));
        var runDiagnosticLiveSingle = e.Args.Any(argument => argument.Equals("--diagnostic-live-single-smoke", StringComparison.OrdinalIgnoreCase));
        if (runDiagnosticNoise || runDiagnosticMicrophonePreview || runDiagnosticAudioTracks || runDiagnosticLiveAudio || runDiagnosticLiveSingle || runDiagnosticGame || e.Args.Any(argument => argument.StartsWith("--diagnostic-smoke", StringComparison.OrdinalIgnoreCase)))
        {
            // Keeps the process alive with no windows open until Shutdown is called with the
            // diagnostic exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var reportArgument = e.Args.FirstOrDefault(argument => argument.StartsWith("--diagnostic-report=", StringComparison.OrdinalIgnoreCase));
            // Takes the text after the first '=' and trims quotes, so
            // --diagnostic-report="C:\r.txt" gives C:\r.txt; without the flag the report goes next
            // to the executable.
            var reportPath = reportArgument is null
                ? Path.Combine(AppContext.BaseDirectory, "RalvaRel-smoke-report.txt")
                : reportArgument[(reportArgument.IndexOf('=') + 1)..].Trim('"');
            var audioCaseArgument = e.Args.FirstOrDefault(argument => argument.StartsWith("--diagnostic-audio-case=", StringComparison.OrdinalIgnoreCase));
            // The live-single flag forces the case "single"; otherwise the
            // --diagnostic-audio-case= value is used, or "all" when absent.
            var audioCaseName = runDiagnosticLiveSingle
                ? "single"
                : audioCaseArgument is null ? "all" : audioCaseArgument[(audioCaseArgument.IndexOf('=') + 1)..];
            // When several flags are given, the first match wins in this order: microphone
            // preview, noise, audio tracks, live audio, then the general run, which receives the
            // game flag.
            var diagnosticExitCode = runDiagnosticMicrophonePreview
                ? await DiagnosticSmokeService.RunMicrophonePreviewAsync(reportPath)
                : runDiagnosticNoise
                ? await DiagnosticSmokeService.RunNoiseSuppressionAsync(reportPath)
                : runDiagnosticAudioTracks
                ? await DiagnosticSmokeService.RunAudioTracksAsync(new FfmpegService(), reportPath)
                : runDiagnosticLiveAudio || runDiagnosticLiveSingle
                ? await DiagnosticSmokeService.RunLiveAudioTracksAsync(reportPath, audioCaseName)
                : await DiagnosticSmokeService.RunAsync(new FfmpegService(), reportPath, runDiagnosticGame);
            Shutdown(diagnosticExitCode);
            return;
        }

        // Created before the mutex check because both outcomes need it: a losing instance signals
        // through it and the owner listens on it.
        _activation = new InstanceActivationService("Local\\RalvaRel-Activate-7D9EAA0D");
        _singleInstance = new Mutex(initiallyOwned: false, "Local\\RalvaRel-Recorder-7D9EAA0D");
        // WaitOne(0) does not block and succeeds only if the mutex is free. An abandoned mutex,
        // left by an owner that exited without releasing it, still passes ownership to this wait,
        // so it counts as owned.
        try { _ownsInstanceMutex = _singleInstance.WaitOne(0); }
        catch (AbandonedMutexException) { _ownsInstanceMutex = true; }
        if (!_ownsInstanceMutex)
        {
            _activation.RequestActivation();
            Shutdown();
            return;
        }
        // The callback may run off the UI thread, so it queues ActivateCurrentWindow on the
        // dispatcher and does nothing once shutdown has begun.
        _activation.StartListening(() => _ = Dispatcher.HasShutdownStarted
            ? null
            : Dispatcher.InvokeAsync(ActivateCurrentWindow));

        AppPaths.EnsureCreated();
        // Handlers for other threads and unobserved tasks only log, and the task exception is
        // marked observed. The dispatcher handler also shows the message and marks it handled so
        // the UI keeps running.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => { if (args.ExceptionObject is Exception exception) WriteCrashLog(exception); };
        TaskScheduler.UnobservedTaskException += (_, args) => { WriteCrashLog(args.Exception); args.SetObserved(); };
        DispatcherUnhandledException += (_, args) =>
        {
            WriteCrashLog(args.Exception);
            MessageBox.Show("RalvaRel столкнулся с ошибкой:\n" + args.Exception.Message, "RalvaRel", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        // Disposed when this method finishes, after the main window is shown or at an early exit.
        using var startupCancellation = new CancellationTokenSource();
        void cancelStartup(object? source, EventArgs args)
        {
            startupCancellation.Cancel();
        }
        var startup = new StartupWindow();
        startup.CancelRequested += cancelStartup;
        startup.Show();
        // Yielding at Render priority lets the startup window paint before any slow work starts.
        await Dispatcher.Yield(DispatcherPriority.Render);
        if (startupCancellation.IsCancellationRequested) { Shutdown(); return; }
        try
        {
            var settingsService = new SettingsService();
            var settings = await settingsService.LoadAsync();
            // Configured first with the stored address so failures during resolution can be
            // reported, then again with the resolved one.
            ErrorReportService.Configure(settings.WebsiteBaseUrl);
            startup.SetStatus("Проверяем адрес сайта…");
            var baseUrl = await WebsiteEndpointResolver.ResolveAsync(settings.WebsiteBaseUrl, startupCancellation.Token);
            ErrorReportService.Configure(baseUrl);
            startup.SetStatus("Проверяем готовность…");
            _updates = new AppUpdateService(baseUrl);
            AppUpdateInfo? preparedUpdate = null;
            try
            {
                // An already prepared update is used first. Only when there is none does a network
                // check run, bounded by an 8-second timer and by the user's cancel through the
                // linked source.
                preparedUpdate = _updates.GetPendingUpdate();
                if (preparedUpdate is null)
                {
                    using var updateCheck = CancellationTokenSource.CreateLinkedTokenSource(startupCancellation.Token);
                    updateCheck.CancelAfter(TimeSpan.FromSeconds(8));
                    preparedUpdate = await _updates.CheckForUpdatesAsync(updateCheck.Token);
                }
            }
            catch (OperationCanceledException) when (!startupCancellation.IsCancellationRequested)
            {
                // A cancellation the user did not request can only come from the 8-second timer,
                // so it is logged as a timeout and launch continues. A user cancel is rethrown to
                // the outer handler, and other update errors are logged without blocking launch.
                WriteUpdateLog(new TimeoutException("Update check timed out during startup."));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception updateException)
            {
                WriteUpdateLog(updateException);
            }
            if (startupCancellation.IsCancellationRequested) { Shutdown(); return; }
            if (preparedUpdate is not null)
            {
                // With an update available, the update dialog runs modally and the app then exits
                // whatever the dialog returns.
                startup.Hide();
                new UpdateWindow(_updates, preparedUpdate) { Owner = startup }.ShowDialog();
                startup.CloseForTransition();
                Shutdown();
                return;
            }
            startup.SetStatus("Подключаемся к RalvaRel…");
            _authentication = new AuthenticationService(baseUrl);
            var isSignedIn = false;
            using (var authenticationCheck = CancellationTokenSource.CreateLinkedTokenSource(startupCancellation.Token))
            {
                authenticationCheck.CancelAfter(TimeSpan.FromSeconds(10));
                // Restore is bounded to 10 seconds; a timeout leaves the user signed out instead
                // of failing the launch.
                try { isSignedIn = await _authentication.TryRestoreAsync(authenticationCheck.Token); }
                catch (OperationCanceledException) when (!startupCancellation.IsCancellationRequested)
                {
                    isSignedIn = false;
                    // Do not block launch merely because the server did not answer quickly.
                }
            }
            if (startupCancellation.IsCancellationRequested) { Shutdown(); return; }
            // Prompts only when restore failed and the user has not chosen to skip. Closing
            // without signing in or deferring exits. Deferring saves SkipSignInOnStartup so later
            // launches skip the prompt.
            if (!isSignedIn && !settings.SkipSignInOnStartup)
            {
                startup.Hide();
                var authentication = new AuthWindow(_authentication, tryRestoreOnOpen: false, allowSkipSignIn: true) { Owner = startup };
                var signedIn = authentication.ShowDialog();
                if (signedIn != true && !authentication.SignInDeferred)
                {
                    startup.CloseForTransition();
                    Shutdown();
                    return;
                }
                if (authentication.SignInDeferred)
                {
                    settings.SkipSignInOnStartup = true;
                    await settingsService.SaveAsync(settings, startupCancellation.Token);
                }
                startup.ShowStatus("Запускаем запись…");
                await Dispatcher.Yield(DispatcherPriority.Render);
            }
            var ffmpeg = new FfmpegService();
            // Both bundled tool checks end the app with a message when something is missing.
            if (!ffmpeg.IsAvailable)
            {
                MessageBox.Show("В поставке RalvaRel не найдены tools\\ffmpeg.exe и tools\\ffprobe.exe. Распакуйте portable ZIP полностью.",
                    "RalvaRel — неполная поставка", MessageBoxButton.OK, MessageBoxImage.Error);
                startup.CloseForTransition();
                Shutdown();
                return;
            }
            if (!CaptureRecorder.RuntimeIsPresent(AppContext.BaseDirectory, out _))
            {
                MessageBox.Show("В поставке RalvaRel отсутствует компонент записи. Распакуйте portable ZIP полностью.",
                    "RalvaRel — неполная поставка", MessageBoxButton.OK, MessageBoxImage.Error);
                startup.CloseForTransition();
                Shutdown();
                return;
            }
            // Unconfigured settings open the setup window, and cancelling it exits. The returned
            // settings replace the loaded ones, and an autostart failure is reported without
            // stopping launch.
            if (!settings.IsConfigured)
            {
                startup.Hide();
                var setupWindow = new SettingsWindow(settings, ffmpeg, _authentication) { Owner = startup };
                if (setupWindow.ShowDialog() != true)
                {
                    startup.CloseForTransition();
                    Shutdown();
                    return;
                }
                settings = setupWindow.Settings;
                try { AutostartService.Apply(settings.StartWithWindows); }
                catch (Exception exception) { ErrorReportService.Report("autostart", exception); }
                startup.ShowStatus("Запускаем запись…");
                await Dispatcher.Yield(DispatcherPriority.Render);
            }
            // Settings are saved on every successful launch, not only after setup.
            await settingsService.SaveAsync(settings);
            var window = new MainWindow(ffmpeg, settingsService, settings, _authentication, _updates);
            // The main window is shown before the startup window closes, so a window stays open
            // throughout and the default shutdown mode does not end the app in between.
            MainWindow = window;
            window.Show();
            startup.CloseForTransition();
        }
        catch (OperationCanceledException) when (startupCancellation.IsCancellationRequested) { Shutdown(); }
        catch (Exception exception) { startup.CloseForTransition(); WriteCrashLog(exception); MessageBox.Show("RalvaRel столкнулся с ошибкой:\n" + exception.Message, "RalvaRel", MessageBoxButton.OK, MessageBoxImage.Error); Shutdown(); }
    }

    private void ActivateCurrentWindow()
    {
        if (Dispatcher.HasShutdownStarted) return;
        // Picks the last visible, enabled, non-overlay window in the collection. The enabled check
        // skips an owner disabled by a modal dialog, so the dialog itself gets focus.
        var window = Windows.Cast<Window>().LastOrDefault(candidate => candidate.IsVisible && candidate.IsEnabled && candidate is not OverlayWindow);
        if (window is MainWindow mainWindow) { mainWindow.ShowFromTray(); return; }
        if (window is not null)
        {
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            return;
        }
        // With no visible window, for example when the main window is hidden to the tray, the main
        // window is brought back.
        if (MainWindow is MainWindow currentMainWindow) currentMainWindow.ShowFromTray();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _activation?.Dispose();
        // Released only when owned, because releasing a mutex this thread does not own throws.
        if (_ownsInstanceMutex) _singleInstance?.ReleaseMutex();
        _singleInstance?.Dispose();
        _authentication?.Dispose();
        base.OnExit(e);
    }

    private static void WriteCrashLog(Exception exception)
    {
        ErrorReportService.Report("application-crash", exception);
        // The report is sent first. The append uses an ISO 8601 "O" timestamp, and file errors are
        // swallowed so logging cannot throw from inside an exception handler.
        try { Directory.CreateDirectory(AppPaths.LogRoot); File.AppendAllText(Path.Combine(AppPaths.LogRoot, "crash.log"), $"[{DateTimeOffset.Now:O}]\n{exception}\n\n"); } catch { }
    }

    private static void WriteUpdateLog(Exception exception)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LogRoot);
            // Written when the update check failed or timed out and startup continued with the
            // installed version.
            File.AppendAllText(Path.Combine(AppPaths.LogRoot, "updates.log"),
                $"[{DateTimeOffset.Now:O}] Update check failed. The current version was started.\n{exception}\n\n");
        }
        catch { }
    }
}
