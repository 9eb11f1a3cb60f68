/*
 * Wraps one replay engine and runs all its start, stop, pause, save and rebuild work as tasks
 * queued on a dedicated pipeline scheduler. After each engine call, SyncStatus copies the engine's
 * state into volatile and interlocked fields, so any thread can read the status properties.
 * StartAsync reuses a healthy engine whose capture settings are unchanged and builds a new one
 * otherwise. RebuildAsync does the same for restarts and recovery, and uses EncoderRecoveryPolicy
 * to skip encoders that keep failing. Save methods request the snapshot on the scheduler and await
 * the file outside it. DisposeAsync destroys the engine on the scheduler before disposing the
 * scheduler itself.
 */
using System.IO;
using System.Runtime.Versioning;
using RalvaRel.App.Infrastructure;
using RalvaRel.Core.Models;
using RalvaRel.Core.Services;

namespace RalvaRel.App.Services;

public sealed class CaptureRecorder : IAsyncDisposable
{
    /// <summary>
    /// Choices offered for encoder selection; the "Software x264" entry is the same display name
    /// StartAsync checks to log the hardware fallback.
    /// </summary>
    public static IReadOnlyList<string> EncoderChoices { get; } = ["Auto", "NVIDIA NVENC", "Intel Quick Sync", "AMD AMF", "Software x264"];
    private readonly bool _diagnosticSource;
    /// <summary>
    /// Task factory bound to _scheduler; every RunAsync call goes through it, so engine and preview
    /// access is funnelled onto the pipeline scheduler.
    /// </summary>
    private readonly TaskFactory _tasks;
    private readonly SingleThreadTaskScheduler _scheduler = new("RalvaRel capture pipeline");
    /// <summary>
    /// Rolling diagnostic log, guarded by locking the list itself and capped at 80 entries in
    /// AddDiagnostic.
    /// </summary>
    private readonly List<string> _diagnostics = [];
    /// <summary>
    /// Tracks encoder failures across rebuilds. It is reset on explicit starts and restarts, fed on
    /// recovery rebuilds, and its exclusions are passed to engines built by RebuildAsync.
    /// </summary>
    private readonly EncoderRecoveryPolicy _encoderRecovery = new();
    private ObsReplayEngine? _engine;
    /// <summary>
    /// Volatile because MicrophonePreviewLevel reads it from any thread while the scheduler
    /// replaces or clears it.
    /// </summary>
    private volatile ObsMicrophonePreview? _microphonePreview;
    /// <summary>
    /// Clone of the settings the current engine was built with; null whenever no engine exists,
    /// which makes RequiresRestart return true.
    /// </summary>
    private AppSettings? _engineSettings;
    /// <summary>
    /// Set only after a successful Start; default means no running engine and disables the
    /// minimum-lifetime wait in DestroyEngineForRestart.
    /// </summary>
    private DateTime _engineStartedUtc;
    private bool _disposed;
    private volatile bool _isRecording;
    private volatile bool _isArmed;
    private volatile bool _isPaused;
    /// <summary>
    /// These 64-bit counters are written with Interlocked.Exchange in SyncStatus and read with
    /// Interlocked.Read, so readers never see a torn value.
    /// </summary>
    private long _bufferedBytes;
    private TimeSpan _bufferedDuration;
    private long _recordedDurationTicks;
    private long _encodedVideoPackets;
    /// <summary>
    /// Incremented each time DestroyEngine disposes an engine, so a changed value shows that the
    /// capture graph was replaced since it was last read.
    /// </summary>
    private int _graphGeneration;

    public CaptureRecorder(string? replayDirectory = null, bool diagnosticSource = false)
    {
        // A caller-supplied directory is resolved to a full path once, against the current
        // directory at construction time.
        ReplayDirectory = replayDirectory is null
            ? AppPaths.ObsReplayRoot
            : Path.GetFullPath(replayDirectory);
        _diagnosticSource = diagnosticSource;
        // The factory's own token is None; each RunAsync call supplies its own cancellation token
        // instead.
        _tasks = new(CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskContinuationOptions.None, _scheduler);
    }

    internal string ReplayDirectory { get; }

    public bool IsRecording => _isRecording;

    public bool IsArmed => _isArmed;

    public bool IsPaused => _isPaused;

    public bool IsVideoSourceReady { get; private set; }

    public string ActiveEncoder { get; private set; } = string.Empty;

    public string ActiveCaptureBackend { get; private set; } = "DESKTOP DUPLICATION · GPU · БЕЗ РАМКИ";

    public string ActiveOutputResolution { get; private set; } = string.Empty;

    public int ActiveFramesPerSecond { get; private set; }

    public TimeSpan BufferedDuration => _bufferedDuration;

    /// <summary>
    /// True once the engine's buffered duration reaches the engine's minimum save length.
    /// </summary>
    internal bool HasSaveableBuffer => BufferedDuration >= ObsReplayEngine.MinimumSaveBufferDuration;

    internal long EncodedVideoPackets => Interlocked.Read(ref _encodedVideoPackets);

    internal int GraphGeneration => Volatile.Read(ref _graphGeneration);

    public TimeSpan RecordedDuration => TimeSpan.FromTicks(Interlocked.Read(ref _recordedDurationTicks));

    public long BufferedBytes => Interlocked.Read(ref _bufferedBytes);

    /// <summary>
    /// Reads the volatile field once, so a preview cleared concurrently yields 0 instead of
    /// throwing.
    /// </summary>
    public float MicrophonePreviewLevel => _microphonePreview?.Level ?? 0;

    public string RecentDiagnostics
    {
        get
        {
            // Joins entries oldest first, one per line, under the same lock AddDiagnostic uses.
            lock (_diagnostics) return string.Join(Environment.NewLine, _diagnostics);
        }
    }

    /// <summary>
    /// Raised only when a replay was saved but the output could not be returned to pause.
    /// </summary>
    public event EventHandler<string>? Warning;

    /// <summary>
    /// Raised from OnEngineFaulted, on whichever thread the engine raises its Faulted event.
    /// </summary>
    public event EventHandler<string>? UnexpectedExit;

    public async Task StartAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await RunAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Existing exclusions are noted before Reset clears them. They force a fresh engine,
            // because the current one may have been built while skipping a preferred encoder.
            bool hadPersistentFailures = _encoderRecovery.ExcludedEncoders.Count > 0;
            _encoderRecovery.Reset();
            // Arming reuses a healthy engine with unchanged settings and only starts
            // its output, so the capture graph and warm buffer stay alive.
            if (hadPersistentFailures ||
                _engine is null ||
                _engineSettings is null ||
                !CaptureSettingsEqual(_engineSettings, settings) ||
                _engine.HasOutputFailure ||
                !_engine.IsVideoSourceReady)
            {
                // Also stops any microphone preview, because the preview may share the old
                // engine's context.
                DestroyEngineForRestart();
                _engine = new ObsReplayEngine(settings, _diagnosticSource);
                _engine.Faulted += OnEngineFaulted;
                // The stored clone is the baseline for later CaptureSettingsEqual checks in
                // StartAsync and RequiresRestart.
                _engineSettings = settings.Clone();
                // A failed Start destroys the half-built engine, so _engine is never left pointing
                // at it, and the exception reaches the caller.
                try { _engine.Start(); }
                catch { DestroyEngine(); throw; }
                _engineStartedUtc = DateTime.UtcNow;
                AddDiagnostic($"RalvaRel capture graph created: {_engine.ActiveEncoderDisplayName}, {_engine.OutputResolution}, {_engine.FrameRate} FPS");
                if (string.Equals(_engine.ActiveEncoderDisplayName, "Software x264", StringComparison.OrdinalIgnoreCase))
                    AddDiagnostic("Hardware encoder unavailable; recording continues with Software x264.");
            }
            else
            {
                // The reuse path keeps the capture graph and buffer and only restarts output.
                // _engineStartedUtc keeps the original start time.
                _engine.StartOutput();
                AddDiagnostic("RalvaRel replay output resumed on the existing Desktop Duplication graph.");
            }
            // Publishes the new state to the lock-free status fields only after the engine work
            // has finished.
            SyncStatus();
        }, cancellationToken);
    }

    public async Task StopAsync()
    {
        // Unlike StartAsync, stopping after disposal is a silent no-op instead of an exception.
        if (_disposed) return;
        await RunAsync(() => { _engine?.StopOutput(); SyncStatus(); AddDiagnostic("RalvaRel replay output paused; capture graph retained."); });
    }

    public Task StartMicrophonePreviewAsync(string? deviceId, int volumePercent, bool suppressNoise, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return RunAsync(() =>
        {
            // The old preview is disposed before the cancellation check, so even a cancelled
            // request leaves no stale preview running.
            StopMicrophonePreviewCore();
            cancellationToken.ThrowIfCancellationRequested();
            // The preview starts its own libobs context only when no engine exists. When an engine
            // is present, it joins the engine's context.
            _microphonePreview = new(deviceId ?? "default", volumePercent, suppressNoise, ownsContext: _engine is null);
        }, cancellationToken);
    }

    /// <summary>
    /// Both preview helpers return an already completed task after disposal instead of throwing.
    /// </summary>
    public Task StopMicrophonePreviewAsync()
        => _disposed ? Task.CompletedTask : RunAsync(StopMicrophonePreviewCore);

    public Task SetMicrophonePreviewVolumeAsync(int volumePercent)
        => _disposed ? Task.CompletedTask : RunAsync(() => _microphonePreview?.SetVolume(volumePercent));

    public async Task PauseAsync()
    {
        ThrowIfDisposed();
        await RunAsync(() =>
        {
            if (_engine is null) throw new InvalidOperationException("Движок записи не запущен.");
            _engine.PauseOutput();
            SyncStatus();
            AddDiagnostic("RalvaRel replay output paused; accumulated buffer retained.");
        });
    }

    public async Task ResumeAsync()
    {
        ThrowIfDisposed();
        await RunAsync(() =>
        {
            if (_engine is null) throw new InvalidOperationException("Движок записи не запущен.");
            _engine.ResumeOutput();
            SyncStatus();
            AddDiagnostic("RalvaRel replay output resumed; accumulated buffer retained.");
        });
    }

    public async Task ClearBufferAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await RunAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_engine is null) throw new InvalidOperationException("Движок записи не запущен.");
            // The paused state is read only to choose the diagnostic message; clearing does not
            // change it.
            bool wasPaused = _engine.IsPaused;
            // Never pause or resume OBS here. The operator may have paused/resumed
            // the stream while this preparation request was waiting in the queue;
            // clearing must operate against the latest intent, not a stale callback.
            _engine.ClearBuffer();
            SyncStatus();
            AddDiagnostic(wasPaused
                ? "RalvaRel replay buffer cleared and left paused."
                : "RalvaRel replay buffer cleared and restarted from zero.");
        }, cancellationToken);
    }

    public async Task<string> SaveReplayAndPauseAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // The lambda returns the engine's save task without awaiting it, so the scheduler is free
        // while the file is written. The outer await yields that inner task.
        var request = await RunAsync<Task<string>>(() =>
        {
            if (_engine is null) throw new InvalidOperationException("Движок записи не запущен.");
            AddDiagnostic("Replay snapshot requested.");
            string path = NewReplaySnapshotPath();
            // Snapshot the live graph without pausing or recreating it.
            return _engine.BeginSaveReplay(path, cancellationToken);
        }, cancellationToken);
        string path = await request;
        // A second queued step, because the engine may have been destroyed or replaced while the
        // save was running.
        await RunAsync(() =>
        {
            if (_engine is null) throw new InvalidOperationException("Движок записи был закрыт во время сохранения.");
            _engine.StopOutput();
            SyncStatus();
            AddDiagnostic($"Replay committed and output paused: {Path.GetFileName(path)}");
        }, cancellationToken);
        return path;
    }

    /// <summary>
    /// A zero baseline counts the whole recorded duration as new, and only the file path is
    /// returned.
    /// </summary>
    public async Task<string> SaveReplayAsync(CancellationToken cancellationToken = default)
        => (await SaveNewReplayAsync(TimeSpan.Zero, cancellationToken: cancellationToken)).FilePath;

    /// <summary>
    /// Runs on the caller's thread, not the scheduler. Leftover snapshots are moved aside before
    /// the size estimate, then the estimate is checked against free space for ReplayDirectory and
    /// saveFolder.
    /// </summary>
    internal void EnsureSaveSpace(string saveFolder, TimeSpan newDuration)
    {
        ReplaySaveStorage.EnsureOutputDirectory(saveFolder);
        PreserveInterruptedReplays();
        long currentBytes = BufferedBytes;
        long requiredBytes = ReplaySaveStorage.EstimateOutputBytes(currentBytes, BufferedDuration, newDuration);
        // Check the projected output size against the free space before the snapshot.
        ReplaySaveStorage.EnsureBeforeSnapshot(ReplayDirectory, saveFolder, currentBytes, requiredBytes, null);
    }

    /// <summary>
    /// Saves a snapshot and reports the unsaved interval since savedBaseline. boundaryAccepted
    /// receives the recorded-time boundary the save covers. Paused output is resumed briefly so the
    /// snapshot gets its closing tail, then returned to pause.
    /// </summary>
    public async Task<CapturedReplay> SaveNewReplayAsync(
        TimeSpan savedBaseline,
        Action<TimeSpan>? boundaryAccepted = null,
        CancellationToken cancellationToken = default,
        TimeSpan minimumNewDuration = default)
    {
        ThrowIfDisposed();
        var request = await RunAsync(() =>
        {
            var engine = _engine ?? throw new InvalidOperationException("Движок записи не запущен.");
            bool wasPaused = engine.IsPaused;
            // Recorded time at the moment the request reaches the scheduler; for paused output
            // this stays the saved-through boundary.
            TimeSpan requestedAt = engine.RecordedDuration;
            var window = ReplaySaveWindow.Since(requestedAt, savedBaseline);
            try
            {
                // A positive minimumNewDuration rejects requests with less unsaved time than that
                // threshold. The catch below then restores pause if needed.
                if (window.NewDuration < minimumNewDuration)
                    throw new ReplayBufferNotReadyException();

                string path = NewReplaySnapshotPath();
                if (wasPaused)
                {
                    // Only the initial qualification before a multi-part task requires a
                    // ready muxer. A following interval may be shorter than that threshold.
                    if (minimumNewDuration > TimeSpan.Zero)
                        engine.EnsureReplayBufferReady();
                    // These sleeps block the pipeline scheduler for about 650 ms in total, and
                    // every other queued operation waits behind them.
                    Thread.Sleep(150);
                    // Resume briefly so the paused buffer can emit its closing tail.
                    engine.ResumeOutput();
                    Thread.Sleep(500);
                }
                AddDiagnostic("Replay snapshot requested without resetting buffer.");
                if (wasPaused)
                {
                    // Paused case: the boundary stays at the pause point, and the time recorded
                    // during the brief resume becomes the trailing part. For example, paused at
                    // 60.0 s and reading 60.5 s after the resume gives TrailingDuration 0.5 s.
                    window = window with { TrailingDuration = engine.RecordedDuration - requestedAt };
                }
                else
                {
                    // Live case: the boundary is re-read just before the snapshot, so the window
                    // runs up to the latest recorded time.
                    requestedAt = engine.RecordedDuration;
                    window = ReplaySaveWindow.Since(requestedAt, savedBaseline);
                }
                Task<string> completion = engine.BeginSaveReplay(path, cancellationToken);
                SyncStatus();
                // The tuple keeps the engine reference, so the later re-pause step can tell
                // whether that engine is still the installed one.
                return (Engine: engine,
                        Completion: completion,
                        WasPaused: wasPaused,
                        SavedThrough: requestedAt,
                        Window: window,
                        Path: path);
            }
            catch
            {
                // Return a resumed output to pause; a failure to do so is ignored
                // so the original error is reported.
                if (wasPaused && !engine.IsPaused)
                {
                    try { engine.PauseOutput(); }
                    catch { }
                }
                SyncStatus();
                throw;
            }
        }, cancellationToken);
        // Invoked off the scheduler with the first boundary. Paused saves invoke it a second time
        // after pause is restored.
        boundaryAccepted?.Invoke(request.SavedThrough);
        if (request.WasPaused)
        {
            // Wait briefly for the snapshot file to appear, then return the output
            // to pause so the ring does not keep advancing.
            await Task.WhenAny(WaitForReplayFileCreationAsync(request.Path, request.Completion), request.Completion);
            try
            {
                TimeSpan boundary = await RunAsync(() =>
                {
                    try
                    {
                        // Pauses only when the same engine is still installed, still active and
                        // not already paused; a replaced engine is left untouched.
                        if (ReferenceEquals(_engine, request.Engine) && request.Engine.IsActive && !request.Engine.IsPaused)
                            request.Engine.PauseOutput();
                        return request.Engine.RecordedDuration;
                    }
                    finally
                    {
                        SyncStatus();
                    }
                });
                boundaryAccepted?.Invoke(boundary);
                AddDiagnostic("Replay output returned to pause after the snapshot was taken.");
            }
            catch (Exception pauseException)
            {
                // A failure to re-pause is logged and raised as a warning but does not fail the
                // save; the path is still returned.
                AddDiagnostic($"Replay snapshot taken, but pause could not be restored: {pauseException.Message}");
                Warning?.Invoke(this, "Повтор сохранён, но RalvaRel не смог вернуть запись на паузу.");
            }
        }
        // Rethrows here if the engine's save failed or was cancelled.
        string path = await request.Completion;
        AddDiagnostic($"Replay committed; unsaved interval={request.Window.NewDuration.TotalSeconds:0.###} s: {Path.GetFileName(path)}");
        return new CapturedReplay(path, request.Window);
    }

    /// <summary>
    /// Polls every 50 ms; it returns early when the file exists, or without it once the save task
    /// has completed.
    /// </summary>
    private static async Task WaitForReplayFileCreationAsync(string replayPath, Task<string> completion)
    {
        while (!completion.IsCompleted)
        {
            if (File.Exists(replayPath))
                return;
            await Task.Delay(50);
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) return;
        // Queries the engine's status and copies it into the status fields; does nothing after
        // disposal or without an engine.
        await RunAsync(() => { _engine?.RefreshStatus(); SyncStatus(); }, cancellationToken);
    }

    /// <summary>
    /// An explicit restart clears encoder exclusions; ReconnectAsync marks a recovery rebuild and
    /// keeps them.
    /// </summary>
    public Task RestartAsync(AppSettings settings, CancellationToken cancellationToken = default)
        => RebuildAsync(settings, recovering: false, preserveRecoveredDisplay: false, cancellationToken);

    public Task ReconnectAsync(
        AppSettings settings,
        CancellationToken cancellationToken = default,
        bool preserveRecoveredDisplay = false)
        => RebuildAsync(
            settings,
            recovering: true,
            preserveRecoveredDisplay,
            cancellationToken);

    /// <summary>
    /// Shared by restart and reconnect. It either keeps a recovered healthy engine or destroys and
    /// recreates the engine, with encoder exclusions chosen by the recovering flag.
    /// </summary>
    private async Task RebuildAsync(
        AppSettings settings,
        bool recovering,
        bool preserveRecoveredDisplay,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        await RunAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // If the existing engine is still armed, active and healthy, keep it and
            // only refresh its status. Any output/source failure takes the rebuild path.
            if (preserveRecoveredDisplay &&
                _engine is { IsArmed: true, IsActive: true } engine &&
                !engine.HasOutputFailure &&
                engine.IsVideoSourceReady)
            {
                _engine.RefreshStatus();
                SyncStatus();
                AddDiagnostic("OBS display recovered on the existing graph; replay buffer retained.");
                return;
            }

            if (!recovering)
            {
                // Only an explicit operator settings change may retry a once-failed
                // higher-priority encoder. Automatic recreation preserves exclusions.
                _encoderRecovery.Reset();
            }
            else if (_engine?.HasEncoderFailure == true)
            {
                _encoderRecovery.RecordFailure(_engine.ActiveEncoder, DateTime.UtcNow);
                if (_encoderRecovery.ExcludedEncoders.Contains(_engine.ActiveEncoder))
                    AddDiagnostic($"Repeated encoder failure; recovery will skip {_engine.ActiveEncoderDisplayName} until an explicit restart.");
            }

            DestroyEngineForRestart();
            // Unlike StartAsync, this constructor call passes the excluded encoders, so a
            // recovered engine can choose a lower-priority encoder.
            _engine = new(settings, _diagnosticSource, _encoderRecovery.ExcludedEncoders);
            _engine.Faulted += OnEngineFaulted;
            _engineSettings = settings.Clone();
            try { _engine.Start(); }
            catch { DestroyEngine(); throw; }
            _engineStartedUtc = DateTime.UtcNow;
            SyncStatus();
            AddDiagnostic(recovering ? "RalvaRel capture graph rebuilt after a capture failure." : "RalvaRel capture graph rebuilt after an explicit settings change.");
        }, cancellationToken);
    }

    /// <summary>
    /// True when no engine exists or any capture-relevant setting differs from the running
    /// engine's.
    /// </summary>
    public bool RequiresRestart(AppSettings settings)
        => _engineSettings is null || !CaptureSettingsEqual(_engineSettings, settings);

    /// <summary>
    /// Entries under "data/" must exist as directories and all others as files; slashes are
    /// converted to the platform separator first.
    /// </summary>
    public static bool RuntimeIsPresent(string directory, out string missing)
    {
        string[] required =
        [
            "obs.dll", "libobs-d3d11.dll", "obs-plugins/64bit/win-capture.dll",
            "obs-plugins/64bit/win-wasapi.dll", "obs-plugins/64bit/obs-ffmpeg.dll",
            "obs-plugins/64bit/obs-filters.dll", "obs-plugins/64bit/image-source.dll",
            "data/libobs", "data/obs-plugins/win-capture", "data/obs-plugins/image-source",
            "data/obs-plugins/obs-filters"
        ];
        // missing receives the first absent entry, so a directory without obs.dll yields "obs.dll"
        // and false. When nothing is missing it is empty and the method returns true.
        missing = required.FirstOrDefault(path => path.StartsWith("data/", StringComparison.OrdinalIgnoreCase)
            ? !Directory.Exists(Path.Combine(directory, path.Replace('/', Path.DirectorySeparatorChar)))
            : !File.Exists(Path.Combine(directory, path.Replace('/', Path.DirectorySeparatorChar)))) ?? string.Empty;
        return missing.Length == 0;
    }

    /// <summary>
    /// Must run on the scheduler after each engine change. With no engine it zeroes the flags and
    /// counters, but leaves the encoder, backend, resolution and frame-rate properties at their
    /// last values.
    /// </summary>
    private void SyncStatus()
    {
        if (_engine is null)
        {
            _isRecording = false;
            _isArmed = false;
            _isPaused = false;
            IsVideoSourceReady = false;
            _bufferedDuration = TimeSpan.Zero;
            Interlocked.Exchange(ref _encodedVideoPackets, 0);
            Interlocked.Exchange(ref _recordedDurationTicks, 0);
            Interlocked.Exchange(ref _bufferedBytes, 0);
            return;
        }
        _isArmed = _engine.IsArmed;
        // An output failure clears both the paused and recording flags, so neither reports a
        // healthy state.
        _isPaused = !_engine.HasOutputFailure && _engine.IsPaused;
        _isRecording = !_engine.HasOutputFailure && _engine.IsActive && !_isPaused;
        IsVideoSourceReady = _engine.IsVideoSourceReady;
        _bufferedDuration = _engine.BufferedDuration;
        Interlocked.Exchange(ref _encodedVideoPackets, _engine.EncodedVideoPackets);
        Interlocked.Exchange(ref _recordedDurationTicks, _engine.RecordedDuration.Ticks);
        // Values above long.MaxValue are clamped before the cast, so they do not wrap to a
        // negative byte count.
        Interlocked.Exchange(ref _bufferedBytes, _engine.BufferedBytes > long.MaxValue ? long.MaxValue : (long)_engine.BufferedBytes);
        ActiveEncoder = _engine.ActiveEncoderDisplayName;
        ActiveCaptureBackend = _engine.ActiveCaptureBackend;
        ActiveOutputResolution = _engine.OutputResolution;
        ActiveFramesPerSecond = _engine.FrameRate;
    }

    /// <summary>
    /// Does not touch _engine. It only clears the published flags, logs the fault and raises
    /// UnexpectedExit; rebuilding is left to ReconnectAsync.
    /// </summary>
    private void OnEngineFaulted(string message)
    {
        _isRecording = false;
        _isPaused = false;
        AddDiagnostic($"RalvaRel capture fault: {message}");
        UnexpectedExit?.Invoke(this, message);
    }

    /// <summary>
    /// Stops the preview first, then unsubscribes before Dispose, so faults raised during disposal
    /// do not reach UnexpectedExit. Clearing the settings makes RequiresRestart true, and
    /// SyncStatus zeroes the published state.
    /// </summary>
    private void DestroyEngine()
    {
        // The microphone preview is stopped before the engine is released.
        StopMicrophonePreviewCore();
        if (_engine is null) return;
        _engine.Faulted -= OnEngineFaulted;
        _engine.Dispose();
        Interlocked.Increment(ref _graphGeneration);
        _engine = null;
        _engineSettings = null;
        _engineStartedUtc = default;
        SyncStatus();
    }

    /// <summary>
    /// Clears the field before disposing, so MicrophonePreviewLevel stops reading the preview
    /// before it is released.
    /// </summary>
    private void StopMicrophonePreviewCore()
    {
        var preview = _microphonePreview;
        _microphonePreview = null;
        preview?.Dispose();
    }

    private void DestroyEngineForRestart()
    {
        // With a noise-suppressed microphone, keep an engine alive for at least one
        // second before tearing it down.
        if (_engine is { } && _engineSettings is { CaptureMicrophone: true, SuppressMicrophoneNoise: true } &&
            _engineStartedUtc != default)
        {
            TimeSpan lifecycleAge = DateTime.UtcNow - _engineStartedUtc;
            TimeSpan minimumLifetime = TimeSpan.FromSeconds(1);
            // For example, an engine started 300 ms earlier makes the scheduler sleep 700 ms
            // before the teardown.
            if (lifecycleAge < minimumLifetime) Thread.Sleep(minimumLifetime - lifecycleAge);
        }
        DestroyEngine();
    }

    /// <summary>
    /// A local timestamp to the second plus a GUID keeps snapshots from the same second distinct.
    /// The "RalvaRel-" prefix matches the enumeration pattern in PreserveInterruptedReplays.
    /// </summary>
    private string NewReplaySnapshotPath()
        => Path.Combine(ReplayDirectory, $"RalvaRel-{DateTime.Now:yyyy-MM-dd-HHmmss}-{Guid.NewGuid():N}.mp4");

    /// <summary>
    /// Enumeration errors are only logged, so the space check in EnsureSaveSpace still runs.
    /// </summary>
    private void PreserveInterruptedReplays()
    {
        // Move leftover unpublished snapshots into the recovery folder instead of
        // deleting them.
        try
        {
            if (!Directory.Exists(ReplayDirectory))
                return;
            // The pattern picks up all RalvaRel-prefixed files, and the filter then keeps only
            // .mp4 and .mkv extensions, compared case-sensitively.
            foreach (string candidate in Directory.EnumerateFiles(ReplayDirectory, "RalvaRel-*.*")
                .Where(path => Path.GetExtension(path) is ".mp4" or ".mkv"))
            {
                PreserveReplayFile(candidate);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            AddDiagnostic($"Could not enumerate interrupted replay snapshots: {error.Message}");
        }
    }

    /// <summary>
    /// Moves a file into a "Recovery" folder beside its own folder: …\Replays\RalvaRel-a.mp4
    /// becomes …\Recovery\RalvaRel-a-&lt;guid&gt;.capture.mp4. Returns the original path when the
    /// file is missing, already in a Recovery folder, or its folder has no parent.
    /// </summary>
    public string PreserveReplayFile(string path)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        string parent = Path.GetDirectoryName(directory)!;
        if (parent is null
            || string.Equals(Path.GetFileName(directory), "Recovery", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(path))
        {
            return path;
        }

        string recoveryDirectory = Path.Combine(parent, "Recovery");
        try
        {
            Directory.CreateDirectory(recoveryDirectory);
            string stem = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            // The GUID suffix keeps repeated preservations of the same name from colliding.
            string destination = Path.Combine(recoveryDirectory, $"{stem}-{Guid.NewGuid():N}.capture{extension}");
            File.Move(path, destination);
            AddDiagnostic($"Unpublished replay snapshot preserved for recovery: {Path.GetFileName(destination)}");
            return destination;
        }
        catch (IOException)
        {
            // The file may still be in use; keep it in place.
            return path;
        }
        catch (UnauthorizedAccessException)
        {
            return path;
        }
    }

    /// <summary>
    /// Only the settings listed here decide whether StartAsync may reuse an engine. Device IDs
    /// compare ordinally, monitor and encoder names ignore case, and buffer size allows a 0.001 GB
    /// tolerance.
    /// </summary>
    private static bool CaptureSettingsEqual(AppSettings left, AppSettings right) =>
        left.BufferMinutes == right.BufferMinutes &&
        left.Quality == right.Quality &&
        left.Resolution == right.Resolution &&
        left.FramesPerSecond == right.FramesPerSecond &&
        left.LowResourceMode == right.LowResourceMode &&
        left.CaptureSystemAudio == right.CaptureSystemAudio &&
        left.CaptureMicrophone == right.CaptureMicrophone &&
        left.SuppressMicrophoneNoise == right.SuppressMicrophoneNoise &&
        left.SeparateAudioTracks == right.SeparateAudioTracks &&
        left.SystemAudioVolumePercent == right.SystemAudioVolumePercent &&
        left.MicrophoneVolumePercent == right.MicrophoneVolumePercent &&
        left.MicrophoneTrackMask == right.MicrophoneTrackMask &&
        AudioRoutesEqual(left.ApplicationAudioRoutes, right.ApplicationAudioRoutes) &&
        MicrophoneRoutesEqual(left.MicrophoneAudioRoutes, right.MicrophoneAudioRoutes) &&
        left.AudioBitrateKbps == right.AudioBitrateKbps &&
        string.Equals(left.SystemAudioDevice, right.SystemAudioDevice, StringComparison.Ordinal) &&
        string.Equals(left.MicrophoneDevice, right.MicrophoneDevice, StringComparison.Ordinal) &&
        string.Equals(left.MonitorDeviceName, right.MonitorDeviceName, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Encoder, right.Encoder, StringComparison.OrdinalIgnoreCase) &&
        Math.Abs(left.MaxBufferGigabytes - right.MaxBufferGigabytes) < 0.001;

    /// <summary>
    /// Routes are compared by position, so the same routes in a different order count as changed
    /// and force a rebuild.
    /// </summary>
    private static bool AudioRoutesEqual(IReadOnlyList<ApplicationAudioRoute> left, IReadOnlyList<ApplicationAudioRoute> right) =>
        left.Count == right.Count && left.Zip(right).All(pair =>
            string.Equals(pair.First.WindowTitle, pair.Second.WindowTitle, StringComparison.Ordinal) &&
            string.Equals(pair.First.WindowClass, pair.Second.WindowClass, StringComparison.Ordinal) &&
            string.Equals(pair.First.Executable, pair.Second.Executable, StringComparison.OrdinalIgnoreCase) &&
            pair.First.TrackMask == pair.Second.TrackMask &&
            pair.First.VolumePercent == pair.Second.VolumePercent);

    private static bool MicrophoneRoutesEqual(IReadOnlyList<MicrophoneAudioRoute> left, IReadOnlyList<MicrophoneAudioRoute> right) =>
        left.Count == right.Count && left.Zip(right).All(pair =>
            string.Equals(pair.First.DeviceId, pair.Second.DeviceId, StringComparison.OrdinalIgnoreCase) &&
            pair.First.TrackMask == pair.Second.TrackMask &&
            pair.First.VolumePercent == pair.Second.VolumePercent);

    /// <summary>
    /// A token that is already cancelled when the task is queued keeps the action from running, and
    /// the returned task ends as canceled.
    /// </summary>
    private Task RunAsync(Action action, CancellationToken cancellationToken = default)
        => _tasks.StartNew(action, cancellationToken);

    private Task<T> RunAsync<T>(Func<T> action, CancellationToken cancellationToken = default)
        => _tasks.StartNew(action, cancellationToken);

    /// <summary>
    /// Each entry gets a round-trip timestamp; once the count passes 80, the oldest entry is
    /// dropped.
    /// </summary>
    private void AddDiagnostic(string message)
    {
        lock (_diagnostics)
        {
            _diagnostics.Add($"[{DateTimeOffset.Now:O}] {message}");
            if (_diagnostics.Count > 80) _diagnostics.RemoveAt(0);
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Destroys the engine on the scheduler first. The finally block marks the recorder disposed
    /// and disposes the scheduler even if that teardown throws. Later calls return at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        try { await RunAsync(DestroyEngine); }
        finally
        {
            _disposed = true;
            _scheduler.Dispose();
        }
    }
}
