/*
 * Runs an embedded libobs instance as a screen replay buffer and exposes its state to the app.
 * Start claims a process-wide context, loads and initializes the native library, builds the
 * capture and audio sources, then loops over encoder candidates: it creates the encoders and the
 * replay_buffer output and tries to start it, until an output start succeeds. StartOutput,
 * StopOutput, PauseOutput and ResumeOutput move the output between armed, paused and stopped
 * states and keep a managed recording clock in step. Native callbacks on OBS threads only publish
 * into fields: the failure text, the encoder-failure flag, the packet counter, the buffer
 * statistics and the pending save task. RefreshStatus and BeginSaveReplay later surface those
 * fields as exceptions or results. Dispose releases every graph reference before obs_shutdown and
 * then gives the context claim back.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RalvaRel.App.Infrastructure;
using RalvaRel.Core.Models;
using RalvaRel.Core.Services;

namespace RalvaRel.App.Services;

internal sealed class ObsReplayEngine : IDisposable
{
    /// <summary>
    /// InitializeObs compares this ordinally with obs_get_version_string, and any other version
    /// aborts startup.
    /// </summary>
    internal const string RequiredObsVersion = "32.1.2";
    /// <summary>
    /// Written as the monitor_capture "method" setting in ConfigureDisplaySource.
    /// </summary>
    private const long CaptureMethodDxgi = 1;
    /// <summary>
    /// Used both to check that the filter type is registered and to create the microphone filter,
    /// so the two stay in agreement.
    /// </summary>
    private const string NoiseSuppressionFilterId = "noise_suppress_filter";
    /// <summary>
    /// ContextGate and _contextOwned are static, so at most one engine per process can hold the
    /// libobs context at a time.
    /// </summary>
    private static readonly object ContextGate = new();
    /// <summary>
    /// BeginSaveReplay refuses to save until the packet statistics cover at least this long.
    /// </summary>
    internal static readonly TimeSpan MinimumSaveBufferDuration = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Set under ContextGate by the instance that claims the context, and cleared only by that
    /// instance's Dispose.
    /// </summary>
    private static bool _contextOwned;
    /// <summary>
    /// Guards _pendingSave between the caller's thread and the OBS signal thread that completes or
    /// fails a save.
    /// </summary>
    private readonly object _saveGate = new();
    /// <summary>
    /// Taken from settings.Clone() in the constructor and read for every native configuration step.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly bool _diagnosticSource;
    /// <summary>
    /// Holds the source references created in CreateSources so Dispose can remove and release each
    /// one.
    /// </summary>
    private readonly List<nint> _audioSources = [];
    /// <summary>
    /// Holds scene items so Dispose can remove them before it releases the audio scene.
    /// </summary>
    private readonly List<nint> _audioSceneItems = [];
    /// <summary>
    /// Audio encoders in track order; the list index becomes the output's audio track index in
    /// CreateReplayBuffer.
    /// </summary>
    private readonly List<nint> _audioEncoders = [];
    // Delegates must outlive every native registration but need no per-event native memory.
    // The callbacks only publish small managed fields, which restricts OBS worker-thread work.
    private readonly ObsNative.SignalCallback _savedCallback;
    private readonly ObsNative.SignalCallback _stoppedCallback;
    private readonly ObsNative.PacketCallback _packetCallback;
    /// <summary>
    /// Started right after the native library loads; its snapshot is appended to the diagnostics
    /// and to the stop messages.
    /// </summary>
    private readonly ObsLogCapture _nativeLog = new();
    /// <summary>
    /// Fed only by OnPacket and reset at every output start, stop and release, so its duration
    /// describes the current run only.
    /// </summary>
    private readonly ReplayBufferStatistics _buffer;
    /// <summary>
    /// Incremented with Interlocked on the packet callback thread and read through
    /// EncodedVideoPackets.
    /// </summary>
    private long _encodedVideoPackets;
    /// <summary>
    /// Encoder ids that failed at output start; Start adds to it on each retry, and CreateEncoders
    /// skips these ids.
    /// </summary>
    private readonly HashSet<string> _excludedEncoders;
    /// <summary>
    /// The monitor resolved during InitializeObs, kept for the diagnostics text.
    /// </summary>
    private MonitorInfo? _captureMonitor;
    private nint _obsLibrary;
    private nint _videoSource;
    private nint _audioScene;
    private nint _videoEncoder;
    private nint _output;
    private nint _outputSignals;
    /// <summary>
    /// True once obs_startup succeeds; Dispose uses it to decide whether shutdown and graph release
    /// are needed.
    /// </summary>
    private bool _obsStarted;
    /// <summary>
    /// Records that this instance set _contextOwned, so a Dispose after a refused claim does not
    /// clear another instance's claim.
    /// </summary>
    private bool _contextClaimed;
    private bool _started;
    /// <summary>
    /// Raised while StopReplayOutput runs, so that OnOutputStopped ignores the stop signal the
    /// engine itself caused.
    /// </summary>
    private bool _expectedStop;
    private bool _disposed;
    /// <summary>
    /// Whether the caller wants the buffer running, which is separate from IsActive;
    /// OnOutputStopped treats a stop as a fault only while this is set.
    /// </summary>
    private bool _armed;
    /// <summary>
    /// The first unexpected stop message, set once by CompareExchange from the signal thread;
    /// StartOutput and RefreshStatus rethrow it.
    /// </summary>
    private string? _outputFailure;
    /// <summary>
    /// An int instead of a bool so it can be read and written with Volatile; it is set to 1 when
    /// the stop code is -8.
    /// </summary>
    private int _encoderFailed;
    /// <summary>
    /// Completed by OnReplaySaved, failed by FailPendingSave, or canceled in Dispose; at most one
    /// save is pending at a time.
    /// </summary>
    private TaskCompletionSource<string>? _pendingSave;
    /// <summary>
    /// Start of the current unpaused run; default means no run is being timed.
    /// </summary>
    private DateTime _recordingSinceUtc;
    /// <summary>
    /// Time accumulated by runs that ended with a pause; RecordedDuration adds the current run to
    /// it.
    /// </summary>
    private TimeSpan _recordedBeforePause;
    /// <summary>
    /// When the current not-ready period began; default means no period is being timed.
    /// </summary>
    private DateTime _sourceNotReadySinceUtc;
    /// <summary>
    /// Last value passed to the health check, shown in the diagnostics; null means unknown or the
    /// diagnostic source.
    /// </summary>
    private bool? _desktopReceivingInput;
    /// <summary>
    /// Limits the display source rebind to one per not-ready period; it is cleared only when the
    /// source becomes ready.
    /// </summary>
    private bool _displayRefreshAttempted;
    /// <summary>
    /// Canvas size, equal to the monitor size resolved at startup.
    /// </summary>
    private uint _baseWidth;
    private uint _baseHeight;
    /// <summary>
    /// Scaled, even-sized output frame, computed by ResolveOutputSize.
    /// </summary>
    private uint _outputWidth;
    private uint _outputHeight;

    /// <summary>
    /// Starts with an empty, case-insensitive exclusion set, so every available encoder candidate
    /// is eligible.
    /// </summary>
    public ObsReplayEngine(AppSettings settings, bool diagnosticSource = false)
        : this(settings, diagnosticSource, new HashSet<string>(StringComparer.OrdinalIgnoreCase))
    {
    }

    /// <summary>
    /// Lets a caller pass in encoders that are already known to fail, so the fallback order starts
    /// past them.
    /// </summary>
    internal ObsReplayEngine(AppSettings settings, bool diagnosticSource, IReadOnlySet<string> excludedEncoders)
    {
        _settings = settings.Clone();
        _diagnosticSource = diagnosticSource;
        // The delegates are stored in fields because native code keeps pointers to them after
        // registration.
        _savedCallback = OnReplaySaved;
        _stoppedCallback = OnOutputStopped;
        _packetCallback = OnPacket;
        _buffer = new ReplayBufferStatistics(
            settings.MaxBufferBytes,
            TimeSpan.FromMinutes(settings.BufferMinutes));
        // Copied into a mutable set so that Start can add failing encoders without changing the
        // caller's set.
        _excludedEncoders = new HashSet<string>(excludedEncoders, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// False before CreateReplayBuffer and after ReleaseOutputAndEncoders, because the handle is
    /// zero then.
    /// </summary>
    public bool IsActive => _output != 0 && ObsNative.obs_output_active(_output);
    public bool IsPaused => IsActive && ObsNative.obs_output_paused(_output);
    public bool IsArmed => _armed;
    public bool HasOutputFailure => Volatile.Read(ref _outputFailure) is not null;
    public bool HasEncoderFailure => Volatile.Read(ref _encoderFailed) != 0;
    /// <summary>
    /// The diagnostic source always counts as ready; otherwise the source must report a non-zero
    /// width and height.
    /// </summary>
    public bool IsVideoSourceReady => _diagnosticSource || _videoSource != 0 && ObsNative.obs_source_get_width(_videoSource) > 0 && ObsNative.obs_source_get_height(_videoSource) != 0;
    public string ActiveCaptureBackend => _diagnosticSource
        ? "RALVAREL DIAGNOSTIC SOURCE"
        : "RALVAREL DESKTOP DUPLICATION · GPU · БЕЗ РАМКИ";
    /// <summary>
    /// Reads 0×0 until InitializeObs has computed the output size.
    /// </summary>
    public string OutputResolution => $"{_outputWidth}×{_outputHeight}";
    public int FrameRate => _settings.EffectiveFramesPerSecond;
    public ulong BufferedBytes => (ulong)_buffer.Snapshot().Bytes;
    /// <summary>
    /// Example: resumed at 10:00:00 after 30 s before a pause, read at 10:00:20, gives 50 s; while
    /// paused only the accumulated 30 s is returned.
    /// </summary>
    public TimeSpan RecordedDuration
    {
        get
        {
            if (!IsActive) return TimeSpan.Zero;
            var total = _recordedBeforePause;
            if (!IsPaused && _recordingSinceUtc != default)
                total += DateTime.UtcNow - _recordingSinceUtc;
            return total;
        }
    }
    public TimeSpan BufferedDuration => _buffer.Snapshot().Duration;
    internal long EncodedVideoPackets => Interlocked.Read(ref _encodedVideoPackets);
    public string ActiveEncoder { get; private set; } = string.Empty;
    public string ActiveEncoderDisplayName { get; private set; } = string.Empty;

    public event Action<string>? Faulted;

    /// <summary>
    /// A second call after a successful start only re-arms the output. Otherwise the context is
    /// claimed, the graph is built, and encoders are tried in order until the output starts. The
    /// loop ends because CreateEncoders throws once every available candidate is excluded.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The graph already exists, so only the output needs starting.
        if (_started)
        {
            StartOutput();
            return;
        }

        lock (ContextGate)
        {
            // A static claim, so a second engine in the same process fails here before it touches
            // native state.
            if (_contextOwned)
                throw new InvalidOperationException("Компонент записи RalvaRel уже используется другим экземпляром приложения.");

            _contextOwned = _contextClaimed = true;
        }

        try
        {
            InitializeObs();
            CreateSources();
            // Each pass rebuilds the encoders and the output but keeps the sources from
            // CreateSources.
            while (true)
            {
                CreateEncoders();
                CreateReplayBuffer();
                _started = true;
                try
                {
                    StartOutput();
                    break;
                }
                catch (EncoderStartException exception) when (ActiveEncoder != EncoderCandidates(_settings.Encoder).Last().Id)
                {
                    _nativeLog.Record(200, $"{ActiveEncoderDisplayName} could not initialize: {exception.Message}. Trying the next encoder.");
                    _excludedEncoders.Add(ActiveEncoder);
                    ReleaseOutputAndEncoders();
                    _started = false;
                    // A failed start can already have reported a stop while armed, so stale
                    // failure flags must be cleared or the next StartOutput would rethrow them.
                    _outputFailure = null;
                    _encoderFailed = 0;
                }
            }
        }
        catch (Exception exception)
        {
            // The diagnostics are built before Dispose because Dispose zeroes the handles and
            // sizes they read.
            var details = new InvalidOperationException(exception.Message + Environment.NewLine + BuildCaptureDiagnostics(), exception);
            Dispose();
            throw details;
        }
    }

    /// <summary>
    /// Requires a completed Start. _armed is set before the native start, so a stop during startup
    /// is treated as a fault, and a stored failure is rethrown before anything restarts. The native
    /// start runs only if the output is not active. RefreshStatus then runs, which can throw
    /// display-health errors; any failure disarms the engine and stops the output.
    /// </summary>
    public void StartOutput()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_started || _output == 0)
            throw new InvalidOperationException("Запись RalvaRel ещё не подготовлена.");

        _armed = true;
        try
        {
            var failure = Volatile.Read(ref _outputFailure);
            if (failure is not null)
                throw new InvalidOperationException(failure);

            if (!IsActive)
                StartReplayOutput();

            RefreshStatus();
        }
        catch
        {
            // A failed transient arming must not leave OBS running invisibly or
            // make the next preview attempt believe that background capture is
            // active. Releasing only the replay output does not disturb preview.
            _armed = false;
            try { StopReplayOutput(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Disarms first, so later RefreshStatus calls reset the clock instead of throwing; this works
    /// without a started graph because StopReplayOutput returns early when the handle is zero.
    /// </summary>
    public void StopOutput()
    {
        _armed = false;
        StopReplayOutput();
    }

    /// <summary>
    /// Freezes the clock. Example: a run that started 40 s ago is added to _recordedBeforePause,
    /// and _recordingSinceUtc goes back to default. A second pause returns without changing
    /// anything.
    /// </summary>
    public void PauseOutput()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_armed || !IsActive)
            throw new InvalidOperationException("Кольцевой буфер ещё не запущен.");
        if (IsPaused)
            return;
        // Checks that the output supports pausing before asking for it; a refusal leaves the clock
        // running.
        if (!ObsNative.obs_output_can_pause(_output) || !ObsNative.obs_output_pause(_output, true))
            throw new InvalidOperationException("RalvaRel не смог поставить кольцевой буфер на паузу.");
        if (_recordingSinceUtc != default)
            _recordedBeforePause += DateTime.UtcNow - _recordingSinceUtc;
        _recordingSinceUtc = default;
    }

    /// <summary>
    /// Starts a new timed run from now; the time accumulated before the pause is kept. Calling this
    /// while not paused does nothing.
    /// </summary>
    public void ResumeOutput()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_armed || !IsActive)
            throw new InvalidOperationException("Приостановленный кольцевой буфер недоступен.");
        if (!IsPaused)
            return;
        if (!ObsNative.obs_output_pause(_output, false))
            throw new InvalidOperationException("RalvaRel не смог продолжить кольцевой буфер после паузы.");
        _recordingSinceUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Stopping and restarting the output begins a fresh buffer, and the statistics are reset along
    /// the way. A disarmed engine stays stopped, a paused one is paused again, and any failure
    /// leaves the engine disarmed.
    /// </summary>
    public void ClearBuffer()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_started || _output == 0)
            throw new InvalidOperationException("Движок записи не запущен.");

        // Captured before the stop, because IsPaused reads false once the output is inactive.
        var wasArmed = _armed;
        var wasPaused = IsPaused;
        _armed = false;
        StopReplayOutput();
        if (!wasArmed)
            return;

        try
        {
            StartOutput();
            if (wasPaused)
                PauseOutput();
        }
        catch
        {
            _armed = false;
            throw;
        }
    }

    /// <summary>
    /// Fails the pending save, stops gracefully, escalates to a force stop, and always resets the
    /// clock and _expectedStop, whether the stop succeeds or throws.
    /// </summary>
    private void StopReplayOutput()
    {
        // A timed-out native save finishes some time after OBS reports the file.
        // Do not let that delayed success resolve a later save on a restarted buffer.
        FailPendingSave(new InvalidOperationException("Кольцевой буфер остановлен во время сохранения повтора."));
        if (_output == 0 || !IsActive)
        {
            ResetOutputClock();
            return;
        }
        // Set before obs_output_stop so the stop signal this call provokes is ignored by
        // OnOutputStopped.
        _expectedStop = true;
        try
        {
            ObsNative.obs_output_stop(_output);
            // Polls up to 600 times at 25 ms, about 15 seconds, for the graceful stop.
            for (var attempt = 0; attempt < 600 && IsActive; attempt++)
                Thread.Sleep(25);
            // An output can become idle without ever having reached OBS_WANT_STOP,
            // for example while libobs-d3d11/NVENC is still performing a first
            // runtime capture reset.  Ask OBS to tear down the same native output
            // after the graceful path has had a fair chance to complete.
            if (IsActive)
            {
                ObsNative.obs_output_force_stop(_output);
                // Up to 200 more polls at 25 ms, about 5 seconds, after the force stop.
                for (var attempt = 0; attempt < 200 && IsActive; attempt++)
                    Thread.Sleep(25);
            }
            if (IsActive)
                throw new TimeoutException("RalvaRel не завершил буфер за отведённое время.");
        }
        finally
        {
            // A timed-out OBS stop can still finish later. Never let that late
            // internal stop cancel a subsequent foreground-transient arming.
            ResetOutputClock();
            _expectedStop = false;
        }
    }

    /// <summary>
    /// Disarmed: resets the clock and returns. Armed: rethrows a stored failure, and reports an
    /// inactive output using OBS's last error. It then starts the clock lazily if no unpaused run
    /// is timed, and runs the display health check, which may throw.
    /// </summary>
    public void RefreshStatus()
    {
        if (!_armed)
        {
            ResetOutputClock();
            return;
        }
        var failure = Volatile.Read(ref _outputFailure);
        if (failure is not null)
            throw new InvalidOperationException(failure);
        if (!IsActive)
            throw new InvalidOperationException(BuildOutputStopMessage(null, OutputError(string.Empty)));
        if (!IsPaused && _recordingSinceUtc == default)
            _recordingSinceUtc = DateTime.UtcNow;
        UpdateDisplayCaptureHealth();
    }

    /// <summary>
    /// Resets the stop flag and statistics before the start, so packets from the new run land in
    /// empty statistics. The clock is set only after the start succeeds.
    /// </summary>
    private void StartReplayOutput()
    {
        _expectedStop = false;
        _buffer.Reset();
        if (!ObsNative.obs_output_start(_output))
            throw new EncoderStartException(OutputError($"RalvaRel не смог запустить кольцевой буфер ({ActiveEncoderDisplayName})."));
        _recordedBeforePause = TimeSpan.Zero;
        _recordingSinceUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears both clock fields and the packet statistics together, so RecordedDuration and
    /// BufferedDuration both read zero until the next run.
    /// </summary>
    private void ResetOutputClock()
    {
        _recordingSinceUtc = default;
        _recordedBeforePause = TimeSpan.Zero;
        _buffer.Reset();
    }

    /// <summary>
    /// RefreshStatus surfaces any pending fault first, and the statistics must cover the minimum
    /// duration. The returned task completes through OnReplaySaved with the full path of the saved
    /// file. Canceling the token ends only the wait; _pendingSave stays until the native save
    /// reports or fails, so a new save is refused until then.
    /// </summary>
    public Task<string> BeginSaveReplay(string replayPath, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        RefreshStatus();
        if (!IsActive)
            throw new InvalidOperationException("Кольцевой буфер RalvaRel остановлен.");

        EnsureReplayBufferReady();

        Task<string> task;
        lock (_saveGate)
        {
            if (_pendingSave is not null)
                throw new InvalidOperationException("Предыдущее сохранение RalvaRel ещё не закончено.");

            // The path must contain a directory part; a root-only path yields null here.
            var directory = Path.GetDirectoryName(replayPath)!;
            EnsureWritableDirectory(directory);
            var settings = ObsNative.obs_data_create();
            try
            {
                ObsNative.obs_data_set_string(settings, "directory", directory);
                // OBS receives the directory and the file name without extension separately; the
                // "mp4" extension comes from the output settings.
                ObsNative.obs_data_set_string(settings, "format", Path.GetFileNameWithoutExtension(replayPath));
                ObsNative.obs_output_update(_output, settings);
            }
            finally
            {
                ObsNative.obs_data_release(settings);
            }

            // Created before "save" is called while the lock is held, so a saved signal that
            // arrives quickly blocks on _saveGate until the task exists. Asynchronous
            // continuations keep awaiting code off the OBS signal thread.
            _pendingSave = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            task = _pendingSave.Task;
            var handler = ObsNative.obs_output_get_proc_handler(_output);
            if (handler == 0 || !ObsNative.proc_handler_call(handler, "save", 0))
            {
                // Cleared so a rejected request does not block the next save.
                _pendingSave = null;
                throw new InvalidOperationException("RalvaRel отклонил запрос на сохранение повтора.");
            }
        }

        return task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Loads the library from the app directory, starts log capture, starts OBS with the config
    /// root, and checks the version. It then registers data paths, prepares the writable plugin
    /// data, resets video to the monitor size, resets audio, loads modules, and checks for the
    /// noise filter. Any throw leaves cleanup to Start's catch.
    /// </summary>
    private void InitializeObs()
    {
        var baseDirectory = AppContext.BaseDirectory;
        var obsPath = Path.Combine(baseDirectory, ObsNative.Library);
        if (!File.Exists(obsPath))
            throw new FileNotFoundException("Не найден компонент записи RalvaRel. Распакуйте portable-сборку полностью.", obsPath);
        _obsLibrary = NativeLibrary.Load(obsPath);
        _nativeLog.Start();

        Directory.CreateDirectory(AppPaths.ObsConfigRoot);
        // _obsStarted is set as soon as startup succeeds, so Dispose shuts OBS down even if a
        // later step in this method throws.
        _obsStarted = ObsNative.obs_startup("ru-RU", AppPaths.ObsConfigRoot, 0);
        if (!_obsStarted)
            throw new InvalidOperationException("Не удалось инициализировать компонент записи RalvaRel.");

        var version = PtrToString(ObsNative.obs_get_version_string());
        if (!string.Equals(version, RequiredObsVersion, StringComparison.Ordinal))
            throw new InvalidOperationException($"Требуется версия компонента записи RalvaRel {RequiredObsVersion}, найдена {version}.");

        var dataDirectory = Path.Combine(baseDirectory, "data");
        // OBS receives forward-slash paths, and the data path is given with a trailing slash.
        ObsNative.obs_add_data_path(ToObsPath(Path.Combine(dataDirectory, "libobs")) + "/");
        // Signed MSIX payloads are intentionally read-only. Copy mutable
        // plugin support data into LocalAppData before OBS registers it.
        var pluginDataDirectory = ObsPluginDataCache.Prepare(dataDirectory);

        // Duplication backend outputs the selected monitor's exact desktop resolution.
        var monitor = MonitorService.Resolve(_settings.MonitorDeviceName);
        _captureMonitor = monitor;
        // checked makes a negative monitor dimension throw OverflowException instead of wrapping
        // to a huge unsigned size.
        _baseWidth = checked((uint)monitor.Width);
        _baseHeight = checked((uint)monitor.Height);
        (_outputWidth, _outputHeight) = ResolveOutputSize(_baseWidth, _baseHeight, _settings.EffectiveResolution);
        // The UTF-8 copy must live until obs_reset_video returns; the finally block frees it
        // whether the reset succeeds or not.
        var graphicsModule = Marshal.StringToCoTaskMemUTF8(Path.Combine(baseDirectory, "libobs-d3d11.dll"));
        try
        {
            var video = new ObsNative.VideoInfo
            {
                GraphicsModule = graphicsModule,
                FpsNum = checked((uint)_settings.EffectiveFramesPerSecond),
                FpsDen = 1,
                BaseWidth = _baseWidth,
                BaseHeight = _baseHeight,
                OutputWidth = _outputWidth,
                OutputHeight = _outputHeight,
                OutputFormat = ObsNative.VideoFormat.Nv12,
                Adapter = 0,
                GpuConversion = true,
                ColorSpace = ObsNative.VideoColorSpace.Cs709,
                Range = ObsNative.VideoRange.Partial,
                ScaleType = _settings.LowResourceMode ? ObsNative.ScaleType.Bilinear : ObsNative.ScaleType.Bicubic,
            };
            var reset = ObsNative.obs_reset_video(ref video);
            // obs_reset_video reports success as 0; any other code is put into the exception text.
            if (reset != 0)
                throw new InvalidOperationException($"RalvaRel не смог создать D3D11-видеограф. Код ошибки: {reset}.");
        }
        finally
        {
            Marshal.FreeCoTaskMem(graphicsModule);
        }

        var audio = new ObsNative.AudioInfo { SamplesPerSecond = 48000, Speakers = ObsNative.SpeakerLayout.Stereo };
        if (!ObsNative.obs_reset_audio(ref audio))
            throw new InvalidOperationException("RalvaRel не смог создать аудиограф.");

        // Binaries load from the app directory, while module data resolves through the %module%
        // placeholder under the writable copy.
        ObsNative.obs_add_module_path(
            ToObsPath(Path.Combine(baseDirectory, "obs-plugins", "64bit")),
            ToObsPath(Path.Combine(pluginDataDirectory, "obs-plugins", "%module%")));
        ObsNative.obs_load_all_modules();
        ObsNative.obs_post_load_modules();
        // Checked on every start, so a missing filter fails startup even when microphone noise
        // suppression is turned off.
        EnsureNoiseSuppressionFilterAvailable();
    }

    /// <summary>
    /// Channel 0 always gets the video source. With separate tracks, one scene on channel 1 holds
    /// every routed application and microphone source, each with its own mixer mask. Otherwise
    /// system audio goes on channel 1 and the microphone on channel 2, both on mixer 1. Routes with
    /// a zero mask are skipped. Each source is added to _audioSources before any later step can
    /// throw, so Dispose still releases it.
    /// </summary>
    private void CreateSources()
    {
        var settings = ObsNative.obs_data_create();
        try
        {
            if (_diagnosticSource)
            {
                // The diagnostic colour source is sized to the canvas, so it scales the same way
                // as a captured monitor.
                ObsNative.obs_data_set_int(settings, "width", _baseWidth);
                ObsNative.obs_data_set_int(settings, "height", _baseHeight);
                ObsNative.obs_data_set_int(settings, "color", 4280295456);
                _videoSource = ObsNative.obs_source_create("color_source_v3", "RalvaRel Diagnostic Source", settings, 0);
            }
            else
            {
                ConfigureDisplaySource(settings);
                _videoSource = ObsNative.obs_source_create("monitor_capture", "RalvaRel Display Capture", settings, 0);
            }
        }
        finally
        {
            ObsNative.obs_data_release(settings);
        }
        if (_videoSource == 0)
            throw new InvalidOperationException(_diagnosticSource ? "Диагностический источник RalvaRel недоступен." : "Захват экрана RalvaRel недоступен. Проверьте файлы win-capture в portable-сборке.");
        ObsNative.obs_set_output_source(0, _videoSource);

        if (_settings.SeparateAudioTracks)
        {
            // The platform and plugin check runs only when at least one application route is
            // actually used.
            if (_settings.ApplicationAudioRoutes.Any(route => route.TrackMask != 0))
                EnsureApplicationAudioCaptureAvailable();

            _audioScene = ObsNative.obs_scene_create("RalvaRel Audio Sources");
            if (_audioScene == 0)
                throw new InvalidOperationException("RalvaRel не смог создать звуковой микшер.");
            ObsNative.obs_set_output_source(1, ObsNative.obs_scene_get_source(_audioScene));

            foreach (var route in _settings.ApplicationAudioRoutes.Where(route => route.TrackMask != 0))
            {
                var source = CreateApplicationAudioSource(route);
                _audioSources.Add(source);
                var item = ObsNative.obs_scene_add(_audioScene, source);
                if (item == 0)
                    throw new InvalidOperationException("Не удалось добавить звук приложения " + route.Executable + " в запись.");
                _audioSceneItems.Add(item);
            }

            foreach (var route in _settings.MicrophoneAudioRoutes.Where(route => route.TrackMask != 0))
            {
                var source = CreateAudioSource("wasapi_input_capture", "RalvaRel " + route.DisplayName, route.DeviceId, (uint)route.TrackMask, route.VolumePercent);
                _audioSources.Add(source);
                if (_settings.SuppressMicrophoneNoise)
                    AddMicrophoneNoiseSuppression(source);
                var item = ObsNative.obs_scene_add(_audioScene, source);
                if (item == 0)
                    throw new InvalidOperationException("Не удалось добавить микрофон " + route.DisplayName + " в запись.");
                _audioSceneItems.Add(item);
            }
        }
        else if (_settings.CaptureSystemAudio)
        {
            var system = CreateAudioSource("wasapi_output_capture", "RalvaRel System Audio", _settings.SystemAudioDevice, 1, _settings.SystemAudioVolumePercent);
            _audioSources.Add(system);
            ObsNative.obs_set_output_source(1, system);
        }

        // In separate-track mode microphones come from MicrophoneAudioRoutes instead, so this
        // single microphone is used only in mixed mode.
        if (!_settings.SeparateAudioTracks && _settings.CaptureMicrophone)
        {
            var microphone = CreateAudioSource("wasapi_input_capture", "RalvaRel Microphone", _settings.MicrophoneDevice, 1, _settings.MicrophoneVolumePercent);
            _audioSources.Add(microphone);
            if (_settings.SuppressMicrophoneNoise)
                AddMicrophoneNoiseSuppression(microphone);
            ObsNative.obs_set_output_source(2, microphone);
        }
    }

    /// <summary>
    /// Example: 1.5 s of statistics throws ReplayBufferNotReadyException; 2 s or more passes.
    /// </summary>
    internal void EnsureReplayBufferReady()
    {
        if (BufferedDuration < MinimumSaveBufferDuration)
            throw new ReplayBufferNotReadyException();
    }

    private void UpdateDisplayCaptureHealth()
    {
        // The diagnostic source has no desktop to probe, so it passes null instead of the input
        // state.
        CheckDisplayCaptureHealth(DateTime.UtcNow, _diagnosticSource ? null : InputDesktopService.IsReceivingInput());
    }

    private void CheckDisplayCaptureHealth(DateTime utcNow, bool? desktopReceivingInput)
    {
        // No refresh delegate is passed when there is no video source, so the core goes straight
        // to the fault after the timeout.
        CheckDisplayCaptureHealthCore(
            utcNow,
            desktopReceivingInput,
            IsVideoSourceReady,
            _videoSource == 0 ? null : RefreshDisplaySource);
    }

    // Keep the timing transition testable without embedding libobs in the test process.
    internal void CheckDisplayCaptureHealthCore(DateTime utcNow, bool? desktopReceivingInput, bool sourceReady, Action? refreshSource)
    {
        _desktopReceivingInput = desktopReceivingInput;

        if (_diagnosticSource || desktopReceivingInput == false || sourceReady)
        {
            _sourceNotReadySinceUtc = default;
            if (_diagnosticSource || sourceReady)
                _displayRefreshAttempted = false;
            return;
        }

        if (_sourceNotReadySinceUtc == default)
        {
            _sourceNotReadySinceUtc = utcNow;
            return;
        }

        if (utcNow - _sourceNotReadySinceUtc >= TimeSpan.FromSeconds(5))
        {
            // Resume/DWM transitions can require the graphics-source path to rebind
            // once. A real headless or unsupported ready-state then faults within
            // one explicit retry instead of producing an empty video.mp4 forever.
            if (!_displayRefreshAttempted && refreshSource is not null)
            {
                _displayRefreshAttempted = true;
                refreshSource();
                _sourceNotReadySinceUtc = utcNow;
                return;
            }

            throw new DisplayCaptureUnavailableException("Desktop Duplication: OBS не предоставляет изображение монитора более 5 секунд." + Environment.NewLine + BuildCaptureDiagnostics());
        }
    }

    /// <summary>
    /// The monitor is resolved again on every call, so a refresh targets the current device name.
    /// The same four settings are written for both creation and update.
    /// </summary>
    private void ConfigureDisplaySource(nint settings)
    {
        // OBS only performs its rare monitor-ID fallback scan when
        // capturing the primary display. Resolve the selected monitor to
        // OBS's stable DISPLAY ID, irrespective of Windows' current GDI
        // primary-surface origin, before creating the IDXGIOutputDuplication.
        var monitor = MonitorService.Resolve(_settings.MonitorDeviceName);
        ObsNative.obs_data_set_int(settings, "method", CaptureMethodDxgi);
        ObsNative.obs_data_set_string(settings, "monitor_id", monitor.DeviceName);
        ObsNative.obs_data_set_bool(settings, "capture_cursor", true);
        ObsNative.obs_data_set_bool(settings, "force_sdr", true);
    }

    /// <summary>
    /// Pushes freshly built settings into the existing source instead of creating a new one, so the
    /// channel 0 binding and handle stay valid.
    /// </summary>
    private void RefreshDisplaySource()
    {
        var settings = ObsNative.obs_data_create();
        try
        {
            ConfigureDisplaySource(settings);
            ObsNative.obs_source_update(_videoSource, settings);
        }
        finally
        {
            ObsNative.obs_data_release(settings);
        }
    }

    /// <summary>
    /// Every handle read is guarded by a zero check, so this can run at any point in startup. A
    /// monitor enumeration error becomes part of the text instead of an exception.
    /// </summary>
    private string BuildCaptureDiagnostics()
    {
        var sourceWidth = _videoSource == 0 ? 0 : ObsNative.obs_source_get_width(_videoSource);
        var sourceHeight = _videoSource == 0 ? 0 : ObsNative.obs_source_get_height(_videoSource);
        string monitors;
        try
        {
            monitors = string.Join("; ", MonitorService.GetMonitors()
                .Select(monitor => $"{monitor.DeviceName} {monitor.Width}x{monitor.Height} at {monitor.X},{monitor.Y}{(monitor.IsPrimary ? " primary" : string.Empty)}"));
        }
        catch (Exception exception)
        {
            monitors = "enumeration failed: " + exception.Message;
        }
        // Example: a 620-character monitor list keeps its first 500 characters followed by an
        // ellipsis.
        if (monitors.Length > 500)
            monitors = monitors[..500] + " …";
        return "Capture: monitor_capture / DXGI; OBS 32.1.2." + Environment.NewLine
            + $"Monitor requested: {_settings.MonitorDeviceName}; resolved at start: {_captureMonitor?.DeviceName ?? "unavailable"}." + Environment.NewLine
            + $"Source: {sourceWidth}x{sourceHeight}; canvas: {_baseWidth}x{_baseHeight}; output: {OutputResolution}, {FrameRate} FPS; encoder: {ActiveEncoderDisplayName} ({ActiveEncoder})." + Environment.NewLine
            + $"Output active: {IsActive}; paused: {IsPaused}; OBS output error: {OutputError("none reported")}." + Environment.NewLine
            + "Desktop receiving input: " + (_desktopReceivingInput?.ToString() ?? "unknown") + "." + Environment.NewLine
            + $"Monitors now: {monitors}." + Environment.NewLine
            + "Native OBS log (UTC; newest capture diagnostics/errors first, then recent messages):" + Environment.NewLine
            + _nativeLog.Snapshot();
    }

    /// <summary>
    /// Device timing is turned on only for output (loopback) capture. mixers is a bitmask of audio
    /// tracks, and volume is a fraction: 80 becomes 0.8. The settings are released in every case,
    /// and a creation failure throws.
    /// </summary>
    private static nint CreateAudioSource(string id, string name, string deviceId, uint mixers, int volumePercent)
    {
        var settings = ObsNative.obs_data_create();
        try
        {
            ObsNative.obs_data_set_string(settings, "device_id", deviceId);
            ObsNative.obs_data_set_bool(settings, "use_device_timing", id == "wasapi_output_capture");
            var source = ObsNative.obs_source_create(id, name, settings, 0);
            if (source == 0)
                throw new InvalidOperationException("RalvaRel не смог открыть источник звука «" + name + "».");
            ObsNative.obs_source_set_audio_mixers(source, mixers);
            ObsNative.obs_source_set_volume(source, volumePercent / 100f);
            return source;
        }
        finally
        {
            ObsNative.obs_data_release(settings);
        }
    }

    private static nint CreateApplicationAudioSource(ApplicationAudioRoute route)
    {
        // '#' is replaced before ':' because the ':' replacement inserts '#', which would
        // otherwise be encoded again. Example: "a:b" becomes "a#3Ab".
        static string Encode(string value) => value.Replace("#", "#22", StringComparison.Ordinal).Replace(":", "#3A", StringComparison.Ordinal);
        var settings = ObsNative.obs_data_create();
        try
        {
            // Title, class and executable are joined with literal colons, which the encoding keeps
            // apart from colons inside the values.
            ObsNative.obs_data_set_string(settings, "window", $"{Encode(route.WindowTitle)}:{Encode(route.WindowClass)}:{Encode(route.Executable)}");
            // Most stable match for the ordinarily singular, Universal Windows, and browser render processes.
            ObsNative.obs_data_set_int(settings, "priority", 2);
            var source = ObsNative.obs_source_create("wasapi_process_output_capture", "RalvaRel " + route.Executable, settings, 0);
            if (source == 0)
                throw new InvalidOperationException("RalvaRel не смог захватить звук приложения " + route.Executable + ".");
            ObsNative.obs_source_set_audio_mixers(source, (uint)route.TrackMask);
            ObsNative.obs_source_set_volume(source, route.VolumePercent / 100f);
            return source;
        }
        finally
        {
            ObsNative.obs_data_release(settings);
        }
    }

    private static void EnsureApplicationAudioCaptureAvailable()
    {
        // Process audio capture needs build 19041 or later; older systems fail before any source
        // is created.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            throw new InvalidOperationException("Запись звука отдельных приложений требует Windows 10 версии 2004 или новее.");

        var index = UIntPtr.Zero;
        // Enumeration by increasing index ends when OBS returns false, and that is the point where
        // the type counts as missing.
        while (ObsNative.obs_enum_input_types(index, out var identifierPointer))
        {
            if (string.Equals(PtrToString(identifierPointer), "wasapi_process_output_capture", StringComparison.Ordinal))
                return;
            index = new UIntPtr(index.ToUInt64() + 1);
        }

        throw new InvalidOperationException("Захват звука приложений недоступен. Переустановите RalvaRel.");
    }

    /// <summary>
    /// Same index walk as the input check, over filter types; the first match returns.
    /// </summary>
    private static void EnsureNoiseSuppressionFilterAvailable()
    {
        var index = UIntPtr.Zero;
        while (ObsNative.obs_enum_filter_types(index, out var identifierPointer))
        {
            if (string.Equals(PtrToString(identifierPointer), NoiseSuppressionFilterId, StringComparison.Ordinal))
                return;
            index = new UIntPtr(index.ToUInt64() + 1);
        }

        throw new InvalidOperationException("Шумоподавление недоступно. Переустановите RalvaRel.");
    }

    /// <summary>
    /// Creates an rnnoise filter, attaches it, and requires exactly one filter on the microphone
    /// afterwards. The settings and the local filter reference are released on every path.
    /// </summary>
    private static void AddMicrophoneNoiseSuppression(nint microphone)
    {
        var settings = ObsNative.obs_data_create();
        try
        {
            ObsNative.obs_data_set_string(settings, "method", "rnnoise");
            var filter = ObsNative.obs_source_create(
                NoiseSuppressionFilterId,
                "RalvaRel Microphone Noise Suppression",
                settings,
                0);
            if (filter == 0)
                throw new InvalidOperationException("Не удалось включить шумоподавление микрофона.");

            try
            {
                // A source may hold only one filter with this public identifier.
                // Zero or two installed filters therefore means the intended
                // operation did not succeed and the recording must fail closed.
                ObsNative.obs_source_filter_add(microphone, filter);
                if (ObsNative.obs_source_filter_count(microphone) != 1)
                    throw new InvalidOperationException("Не удалось применить шумоподавление к микрофону.");
            }
            finally
            {
                // obs_source_filter_add calls obs_source_get_ref(). Retain only
                // that attached reference, never leak this factory reference.
                ObsNative.obs_source_release(filter);
            }
        }
        finally
        {
            ObsNative.obs_data_release(settings);
        }
    }

    /// <summary>
    /// Builds the set of registered encoder ids, then walks the candidates in preference order,
    /// skipping unavailable and excluded ids. The first successful creation wins, and a failed
    /// creation moves on to the next id. It then creates one AAC encoder per active audio track and
    /// binds each to the global audio.
    /// </summary>
    private void CreateEncoders()
    {
        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = UIntPtr.Zero;
        while (ObsNative.obs_enum_encoder_types(index, out var idPointer))
        {
            var id = PtrToString(idPointer);
            // Empty ids from null pointers are skipped, so they cannot match a candidate.
            if (id.Length > 0)
                available.Add(id);
            index = new UIntPtr(index.ToUInt64() + 1);
        }

        foreach (var candidate in EncoderCandidates(_settings.Encoder).Where(candidate => available.Contains(candidate.Id) && !_excludedEncoders.Contains(candidate.Id)))
        {
            var settings = ObsNative.obs_data_create();
            try
            {
                ConfigureVideoEncoder(settings, candidate.Id);
                _videoEncoder = ObsNative.obs_video_encoder_create(candidate.Id, "RalvaRel " + candidate.DisplayName, settings, 0);
            }
            finally
            {
                ObsNative.obs_data_release(settings);
            }

            if (_videoEncoder == 0)
                continue;

            ActiveEncoder = candidate.Id;
            ActiveEncoderDisplayName = candidate.DisplayName;
            break;
        }

        if (_videoEncoder == 0)
            throw new InvalidOperationException("RalvaRel не нашёл доступный H.264-кодировщик.");

        // Binds the chosen encoder to the video mix configured by obs_reset_video.
        ObsNative.obs_encoder_set_video(_videoEncoder, ObsNative.obs_get_video());
        // One dedicated AAC encoder per audio track keeps each track independently
        // routable inside the single fragmented-MP4 buffer.
        for (var track = 0; track < _settings.ActiveAudioTrackCount; track++)
        {
            var settings = ObsNative.obs_data_create();
            try
            {
                ObsNative.obs_data_set_int(settings, "bitrate", _settings.AudioBitrateKbps);
                // The track number is passed as the mixer index, so encoder 0 encodes mixer 0, and
                // so on; this matches the mixer masks set on the sources.
                var encoder = ObsNative.obs_audio_encoder_create("ffmpeg_aac", $"RalvaRel AAC {track + 1}", settings, checked((nuint)track), 0);
                if (encoder == 0)
                    throw new InvalidOperationException("RalvaRel не смог создать AAC-кодировщик.");
                ObsNative.obs_encoder_set_audio(encoder, ObsNative.obs_get_audio());
                _audioEncoders.Add(encoder);
            }
            finally
            {
                ObsNative.obs_data_release(settings);
            }
        }
    }

    /// <summary>
    /// Every encoder gets CBR, the high profile and a 2-second keyframe interval. Example: 12.5
    /// Mbps becomes a bitrate of 12500. The encoder family is chosen by a substring of its id, and
    /// any id without nvenc, amf or qsv, such as obs_x264, takes the x264-style branch.
    /// </summary>
    private void ConfigureVideoEncoder(nint settings, string encoderId)
    {
        ObsNative.obs_data_set_int(settings, "bitrate", (long)Math.Round(_settings.VideoBitrateMbps * 1000));
        ObsNative.obs_data_set_int(settings, "keyint_sec", 2);
        ObsNative.obs_data_set_string(settings, "rate_control", "CBR");
        ObsNative.obs_data_set_string(settings, "profile", "high");

        // B-frames are turned off in all three hardware branches.
        if (encoderId.Contains("nvenc", StringComparison.OrdinalIgnoreCase))
        {
            // p3 keeps the low-latency tune while giving the encoder more work;
            // p1 is the explicit low-resource mode.
            ObsNative.obs_data_set_string(settings, "preset", _settings.LowResourceMode ? "p1" : "p3");
            ObsNative.obs_data_set_string(settings, "tune", "ll");
            ObsNative.obs_data_set_string(settings, "multipass", "disabled");
            ObsNative.obs_data_set_bool(settings, "lookahead", false);
            ObsNative.obs_data_set_bool(settings, "adaptive_quantization", false);
            ObsNative.obs_data_set_int(settings, "bf", 0);
        }
        else if (encoderId.Contains("amf", StringComparison.OrdinalIgnoreCase))
        {
            ObsNative.obs_data_set_string(settings, "preset", "speed");
            ObsNative.obs_data_set_bool(settings, "pre_analysis", false);
            ObsNative.obs_data_set_int(settings, "bf", 0);
        }
        else if (encoderId.Contains("qsv", StringComparison.OrdinalIgnoreCase))
        {
            // TU7 is only selected by the explicit low-resource setting. The
            // default stays on an interactive quality/latency target.
            ObsNative.obs_data_set_string(settings, "target_usage", _settings.LowResourceMode ? "TU7" : "TU6");
            ObsNative.obs_data_set_string(settings, "latency", "ultra-low");
            ObsNative.obs_data_set_int(settings, "bframes", 0);
        }
        else
        {
            ObsNative.obs_data_set_string(settings, "preset", _settings.LowResourceMode ? "ultrafast" : "veryfast");
            ObsNative.obs_data_set_string(settings, "tune", "zerolatency");
        }
    }

    /// <summary>
    /// Sets the time limit in seconds, computed as a long. The size limit is GiB × 1024 clamped to
    /// at least 256 MB: 0.1 GiB gives 102, then 256; 4 GiB gives 4096. Encoders are attached, and
    /// the callbacks are registered through the delegate fields.
    /// </summary>
    private void CreateReplayBuffer()
    {
        var settings = ObsNative.obs_data_create();
        try
        {
            ObsNative.obs_data_set_int(settings, "max_time_sec", _settings.BufferMinutes * 60L);
            ObsNative.obs_data_set_int(settings, "max_size_mb", Math.Clamp((long)(_settings.MaxBufferGigabytes * 1024), 256, int.MaxValue));
            ObsNative.obs_data_set_string(settings, "extension", "mp4");
            ObsNative.obs_data_set_bool(settings, "allow_spaces", false);
            // mp4_output's movflags are copied verbatim to libavformat.
            ObsNative.obs_data_set_string(settings, "muxer_settings", "movflags=frag_keyframe+empty_moov+delay_moov");
            _output = ObsNative.obs_output_create("replay_buffer", "RalvaRel Replay Buffer", settings, 0);
        }
        finally
        {
            ObsNative.obs_data_release(settings);
        }
        if (_output == 0)
            throw new InvalidOperationException("Кольцевой буфер RalvaRel недоступен.");
        ObsNative.obs_output_set_video_encoder(_output, _videoEncoder);
        for (var index = 0; index < _audioEncoders.Count; index++)
            ObsNative.obs_output_set_audio_encoder(_output, _audioEncoders[index], checked((nuint)index));
        // The signal handler is stored so ReleaseOutputAndEncoders can disconnect the same
        // callbacks before it releases the output.
        _outputSignals = ObsNative.obs_output_get_signal_handler(_output);
        ObsNative.signal_handler_connect(_outputSignals, "saved", _savedCallback, 0);
        ObsNative.signal_handler_connect(_outputSignals, "stop", _stoppedCallback, 0);
        ObsNative.obs_output_add_packet_callback(_output, _packetCallback, 0);
    }

    /// <summary>
    /// Runs on an OBS encoder thread for each packet. Packets with Type 1 are counted as video, and
    /// only non-empty ones raise the counter.
    /// </summary>
    private void OnPacket(nint output, nint packet, nint timing, nint data)
    {
        // Every block returned by OBS must be consumed synchronously. Copying its
        // descriptor is bounded and allocation-free; pool bytes stay native.
        try
        {
            var value = Marshal.PtrToStructure<ObsNative.EncoderPacket>(packet);
            // Only video keyframes are marked, because the statistics trim whole keyframe groups so
            // the counted buffer always starts where decoding can start.
            _buffer.Add(checked((long)value.Size), value.DtsMicroseconds, value.Type == 1 && value.Keyframe);
            if (value.Type == 1 && value.Size != 0)
                Interlocked.Increment(ref _encodedVideoPackets);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Asks the output for the last replay path before taking the lock, then takes and clears the
    /// pending save. An empty path fails the save; otherwise the task gets the full path. If no
    /// save is pending, for example after it was failed, the result is dropped.
    /// </summary>
    private void OnReplaySaved(nint data, nint callData)
    {
        var path = ReadStringProcedure(ObsNative.obs_output_get_proc_handler(_output), "get_last_replay", "path");
        lock (_saveGate)
        {
            var source = _pendingSave;
            _pendingSave = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                source?.TrySetException(new IOException("RalvaRel сохранил повтор, но не сообщил путь к файлу."));
                return;
            }

            source?.TrySetResult(Path.GetFullPath(path));
        }
    }

    /// <summary>
    /// Ignores stops the engine caused itself, stops after Dispose, and stops while disarmed. Only
    /// the first unexpected stop is recorded; it fails any pending save and raises Faulted on the
    /// thread that emitted the signal, not the caller's thread.
    /// </summary>
    private void OnOutputStopped(nint data, nint callData)
    {
        if (_expectedStop || _disposed || !_armed)
            return;

        long? stopCode = null;
        var nativeError = string.Empty;
        if (callData != 0)
        {
            // Reads the 8-byte "code" value; if it is absent, stopCode stays null and the message
            // shows "unavailable".
            if (ObsNative.calldata_get_data(callData, "code", out long code, 8))
                stopCode = code;
            if (ObsNative.calldata_get_string(callData, "last_error", out var errorPointer))
                nativeError = PtrToString(errorPointer);
        }

        var message = BuildOutputStopMessage(stopCode, nativeError);
        // CompareExchange keeps the first failure message, so a second stop signal returns here
        // without raising Faulted again.
        if (Interlocked.CompareExchange(ref _outputFailure, message, null) is not null)
            return;
        // -8 is the code that BuildOutputStopMessage names OBS_OUTPUT_ENCODE_ERROR;
        // HasEncoderFailure exposes it.
        if (stopCode == -8)
            Volatile.Write(ref _encoderFailed, 1);
        FailPendingSave(new IOException(message));
        Faulted?.Invoke(message);
    }

    /// <summary>
    /// Maps the code to its name, with null or unlisted codes falling into UNKNOWN. It adds the
    /// encoder, frame and buffer limits, adds the native error text if it is not blank, and always
    /// appends the log snapshot.
    /// </summary>
    private string BuildOutputStopMessage(long? stopCode, string nativeError)
    {
        var codeName = stopCode switch
        {
            0 => "OBS_OUTPUT_SUCCESS",
            -1 => "OBS_OUTPUT_BAD_PATH",
            -2 => "OBS_OUTPUT_CONNECT_FAILED",
            -3 => "OBS_OUTPUT_INVALID_STREAM",
            -4 => "OBS_OUTPUT_ERROR",
            -5 => "OBS_OUTPUT_DISCONNECTED",
            -6 => "OBS_OUTPUT_UNSUPPORTED",
            -7 => "OBS_OUTPUT_NO_SPACE",
            -8 => "OBS_OUTPUT_ENCODE_ERROR",
            -9 => "OBS_OUTPUT_HDR_DISABLED",
            _ => "UNKNOWN",
        };
        var message = "Кольцевой буфер RalvaRel неожиданно остановился." + Environment.NewLine
            + $"OBS stop code: {stopCode?.ToString() ?? "unavailable"} ({codeName})." + Environment.NewLine
            + $"Video encoder: {ActiveEncoderDisplayName} ({ActiveEncoder}); "
            + $"video: {OutputResolution}, {FrameRate} FPS; "
            + $"buffer limits: {_settings.BufferMinutes} min, {_settings.MaxBufferGigabytes:0.##} GiB.";
        if (!string.IsNullOrWhiteSpace(nativeError))
            message += Environment.NewLine + "OBS error: " + nativeError;
        message += Environment.NewLine + "Native OBS log (UTC):" + Environment.NewLine + _nativeLog.Snapshot();
        return message;
    }

    /// <summary>
    /// TrySetException does nothing if the task already completed, and the field is cleared either
    /// way, so a later saved signal finds nothing to complete.
    /// </summary>
    private void FailPendingSave(Exception exception)
    {
        lock (_saveGate)
        {
            _pendingSave?.TrySetException(exception);
            _pendingSave = null;
        }
    }

    /// <summary>
    /// Returns fallback when there is no output handle or OBS reports a blank error.
    /// </summary>
    private string OutputError(string fallback)
    {
        var error = _output == 0 ? string.Empty : PtrToString(ObsNative.obs_output_get_last_error(_output));
        return string.IsNullOrWhiteSpace(error) ? fallback : error;
    }

    /// <summary>
    /// The fixed order is NVENC, Quick Sync, AMF, x264. Either an FFmpeg-style name or the display
    /// name picks a preferred candidate, ignoring case and surrounding spaces. OrderBy is stable,
    /// so only the preferred entry moves: "AMD AMF" gives AMF, NVENC, Quick Sync, x264. Unknown
    /// names keep the fixed order.
    /// </summary>
    private static IEnumerable<(string Id, string DisplayName)> EncoderCandidates(string requested)
    {
        var candidates = new (string Id, string DisplayName)[]
        {
            ("obs_nvenc_h264_tex", "NVIDIA NVENC"),
            ("obs_qsv11_v2", "Intel Quick Sync"),
            ("h264_texture_amf", "AMD AMF"),
            ("obs_x264", "Software x264"),
        };

        var preferred = requested.Trim().ToLowerInvariant() switch
        {
            "h264_nvenc" or "nvidia nvenc" => "obs_nvenc_h264_tex",
            "h264_qsv" or "intel quick sync" => "obs_qsv11_v2",
            "h264_amf" or "amd amf" => "h264_texture_amf",
            "libx264" or "software x264" => "obs_x264",
            _ => string.Empty,
        };
        return preferred.Length == 0 ? candidates : candidates.OrderBy(candidate => candidate.Id == preferred ? 0 : 1);
    }

    /// <summary>
    /// Never upscales: when the native height is at or below the target, only the sizes are made
    /// even. Otherwise the width is scaled proportionally and rounded. Example: 3440×1440 with
    /// P1080 gives a scale of 0.75, so the output is 2580×1080; 1365×767 with P1080 becomes
    /// 1364×766.
    /// </summary>
    private static (uint Width, uint Height) ResolveOutputSize(uint width, uint height, RecordingResolution resolution)
    {
        var target = resolution switch
        {
            RecordingResolution.P720 => 720u,
            RecordingResolution.P1080 => 1080u,
            _ => height,
        };

        if (height <= target)
            return (Even(width), Even(height));

        var scale = (double)target / height;
        return (Even((uint)Math.Round(width * scale)), Even(target));
    }

    /// <summary>
    /// Clears the lowest bit and keeps at least 2: 7 becomes 6, and 1 becomes 0 and then 2.
    /// </summary>
    private static uint Even(uint value) => Math.Max(2, value & ~1U);

    /// <summary>
    /// Only IO and access errors are wrapped in the user-facing message; other exceptions pass
    /// through unchanged.
    /// </summary>
    private static void EnsureWritableDirectory(string directory)
    {
        try
        {
            AppPaths.EnsureWritableDirectory(directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Не удалось записать временный снимок повтора в «" + directory + "». Проверьте доступ к этой папке и свободное место.", exception);
        }
    }

    private static string ToObsPath(string path) => path.Replace('\\', '/');

    /// <summary>
    /// A zero pointer and a failed UTF-8 conversion both give an empty string.
    /// </summary>
    private static string PtrToString(nint value) => value == 0 ? string.Empty : Marshal.PtrToStringUTF8(value) ?? string.Empty;

    /// <summary>
    /// Calls a procedure through a zero-filled, fixed 256-byte native call-data buffer. It returns
    /// true only if the call succeeds, the named one-byte value exists, and that value is non-zero.
    /// The buffer is freed on every path.
    /// </summary>
    private static bool ReadBoolProcedure(nint handler, string procedure, string name)
    {
        if (handler == 0)
            return false;
        var pointer = Marshal.AllocHGlobal(256);
        try
        {
            // Zero-fills in 8-byte writes; 256 is a multiple of 8, so the whole buffer is covered.
            for (var offset = 0; offset < 256; offset += 8)
                Marshal.WriteInt64(pointer, offset, 0);
            var data = new ObsNative.CallData
            {
                Stack = pointer,
                Size = (nuint)IntPtr.Size,
                Capacity = 256,
                Fixed = true,
            };
            return ObsNative.proc_handler_call(handler, procedure, ref data) &&
                ObsNative.calldata_get_data(ref data, name, out byte value, 1) &&
                value != 0;
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Same pattern as ReadBoolProcedure with a 4096-byte buffer; any failed step gives an empty
    /// string. The managed string is built before the finally block frees the native buffer.
    /// </summary>
    private static string ReadStringProcedure(nint handler, string procedure, string name)
    {
        if (handler == 0)
            return string.Empty;
        var pointer = Marshal.AllocHGlobal(4096);
        try
        {
            for (var offset = 0; offset < 4096; offset += 8)
                Marshal.WriteInt64(pointer, offset, 0);
            var data = new ObsNative.CallData
            {
                Stack = pointer,
                Size = (nuint)IntPtr.Size,
                Capacity = 4096,
                Fixed = true,
            };
            return ObsNative.proc_handler_call(handler, procedure, ref data) &&
                ObsNative.calldata_get_string(ref data, name, out var value)
                ? PtrToString(value)
                : string.Empty;
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Runs once, guarded by _disposed. It cancels any pending save, and without a started OBS it
    /// only stops the log and returns its own context claim. Otherwise it stops the output and
    /// ignores errors. It then releases the output and encoders, clears output channels 0 to 5, and
    /// removes the scene items, the scene and all sources. After waiting for the destroy queue it
    /// shuts OBS down and frees the context.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        lock (_saveGate)
        {
            _pendingSave?.TrySetCanceled();
            _pendingSave = null;
        }

        // If startup never completed, there is no graph to release and obs_shutdown must not run;
        // only a context claim this engine made is returned.
        if (!_obsStarted)
        {
            _nativeLog.Dispose();
            lock (ContextGate)
                if (_contextClaimed) _contextOwned = false;
            return;
        }

        _armed = false;
        // Disarmed first, so the stop cannot be reported as a fault; a stop timeout must not
        // prevent the releases that follow.
        try { StopReplayOutput(); } catch { }

        // obs_shutdown leaves references held by this app's source/output objects
        // behind as process leaks. Release every graph reference explicitly first.
        ReleaseOutputAndEncoders();
        // Clearing the channels drops the references OBS holds to the sources assigned through
        // obs_set_output_source.
        for (uint channel = 0; channel < 6; channel++)
            ObsNative.obs_set_output_source(channel, 0);

        foreach (var item in _audioSceneItems)
            ObsNative.obs_sceneitem_remove(item);
        _audioSceneItems.Clear();
        if (_audioScene != 0)
        {
            ObsNative.obs_scene_release(_audioScene);
            _audioScene = 0;
        }

        if (_videoSource != 0)
        {
            ObsNative.obs_source_remove(_videoSource);
            ObsNative.obs_source_release(_videoSource);
            _videoSource = 0;
        }
        foreach (var source in _audioSources)
        {
            ObsNative.obs_source_remove(source);
            ObsNative.obs_source_release(source);
        }
        _audioSources.Clear();

        // Waits for queued native destruction before shutdown.
        ObsNative.obs_wait_for_destroy_queue();
        ObsNative.obs_shutdown();
        _nativeLog.Dispose();
        _obsStarted = false;
        _started = false;
        lock (ContextGate)
            _contextOwned = false;
    }

    /// <summary>
    /// Signals are disconnected before the output is released, so no saved or stop callback reaches
    /// an output that is being freed. It then removes the packet callback and releases the output,
    /// the video encoder and each audio encoder, and resets the statistics. Sources are left alone,
    /// so Start's retry loop can reuse them.
    /// </summary>
    private void ReleaseOutputAndEncoders()
    {
        if (_outputSignals != 0)
        {
            ObsNative.signal_handler_disconnect(_outputSignals, "saved", _savedCallback, 0);
            ObsNative.signal_handler_disconnect(_outputSignals, "stop", _stoppedCallback, 0);
            _outputSignals = 0;
        }
        if (_output != 0)
        {
            ObsNative.obs_output_remove_packet_callback(_output, _packetCallback, 0);
            ObsNative.obs_output_release(_output);
            _output = 0;
        }
        if (_videoEncoder != 0)
        {
            ObsNative.obs_encoder_release(_videoEncoder);
            _videoEncoder = 0;
        }
        foreach (var encoder in _audioEncoders)
            ObsNative.obs_encoder_release(encoder);
        _audioEncoders.Clear();
        _buffer.Reset();
    }

    /// <summary>
    /// A separate type, so Start's retry filter catches only output-start failures and lets every
    /// other startup error fall through to the general handler.
    /// </summary>
    private sealed class EncoderStartException : InvalidOperationException
    {
        public EncoderStartException(string message)
            : base(message)
        {
        }
    }
}
