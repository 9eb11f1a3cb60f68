/*
 * Plays a chosen microphone through the default Windows monitoring device and reports its live
 * peak level, with optional rnnoise noise suppression. The constructor can start its own libobs
 * context. It then builds a WASAPI capture source and attaches a volume meter whose native
 * callback updates a level field, which Level reads from any thread. Dispose tears these down in
 * reverse, and the constructor calls it on any failure so a partly built instance releases what it
 * created.
 */
using System.Runtime.InteropServices;
using RalvaRel.App.Infrastructure;

namespace RalvaRel.App.Services;

internal sealed class ObsMicrophonePreview : IDisposable
{
    private const string NoiseFilterId = "noise_suppress_filter";
    /// <summary>
    /// When true, this instance starts libobs itself and must shut it down and unload the library
    /// in Dispose.
    /// </summary>
    private readonly bool _ownsContext;
    private readonly bool _hasNoiseFilter;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable and is not collected
    /// while the meter can still call it; Dispose removes this same instance.
    /// </summary>
    private readonly ObsNative.VolmeterCallback _meterCallback;
    private nint _source;
    private nint _meter;
    private nint _nativeModule;
    private bool _obsStarted;
    private bool _active;
    private bool _disposed;
    private DateTime _startedUtc;
    /// <summary>
    /// Normalized peak level from 0 to 1, written on the meter callback thread and read through
    /// Volatile.
    /// </summary>
    private float _level;

    public ObsMicrophonePreview(string deviceId, int volumePercent, bool suppressNoise, bool ownsContext)
    {
        _ownsContext = ownsContext;
        _hasNoiseFilter = suppressNoise;
        _meterCallback = OnMeterUpdated;

        try
        {
            if (_ownsContext)
                InitializeAudioContext();

            if (!ObsNative.obs_set_audio_monitoring_device("По умолчанию Windows", "default"))
                throw new InvalidOperationException("Не удалось выбрать устройство для прослушивания микрофона.");

            var settings = ObsNative.obs_data_create();
            try
            {
                ObsNative.obs_data_set_string(settings, "device_id", deviceId);
                ObsNative.obs_data_set_bool(settings, "use_device_timing", false);
                _source = ObsNative.obs_source_create("wasapi_input_capture", "RalvaRel Microphone Preview", settings, 0);
            }
            finally
            {
                ObsNative.obs_data_release(settings);
            }

            if (_source == 0)
                throw new InvalidOperationException("Не удалось открыть выбранный микрофон для прослушивания.");

            // A mixer mask of 0 keeps the source out of every output mix, so with MonitorOnly
            // below it is heard only through the monitoring device.
            ObsNative.obs_source_set_audio_mixers(_source, 0);
            // Percent becomes linear gain clamped to 0..2: 150 gives 1.5, 250 gives 2.0, and -5
            // gives 0.
            ObsNative.obs_source_set_volume(_source, Math.Clamp(volumePercent, 0, 200) / 100f);
            if (suppressNoise)
                AddNoiseSuppression();

            _meter = ObsNative.obs_volmeter_create(ObsNative.FaderType.Iec);
            if (_meter == 0 || !ObsNative.obs_volmeter_attach_source(_meter, _source))
                throw new InvalidOperationException("Не удалось показать уровень микрофона.");

            ObsNative.obs_volmeter_add_callback(_meter, _meterCallback, 0);
            ObsNative.obs_source_set_monitoring_type(_source, ObsNative.MonitoringType.MonitorOnly);
            // Starts the source capturing; Dispose balances this with obs_source_dec_active only
            // when _active was set.
            ObsNative.obs_source_inc_active(_source);
            _active = true;
            _startedUtc = DateTime.UtcNow;
        }
        catch
        {
            // Dispose checks each handle and flag, so it undoes only the steps reached before the
            // failure.
            Dispose();
            throw;
        }
    }

    public float Level => Volatile.Read(ref _level);

    public void SetVolume(int volumePercent)
    {
        if (_source != 0)
            ObsNative.obs_source_set_volume(_source, Math.Clamp(volumePercent, 0, 200) / 100f);
    }

    private void InitializeAudioContext()
    {
        var root = AppContext.BaseDirectory;
        var obsModulePath = Path.Combine(root, ObsNative.Library);
        if (!File.Exists(obsModulePath))
            throw new FileNotFoundException("Не найден компонент записи RalvaRel. Распакуйте portable-сборку полностью.", obsModulePath);

        _nativeModule = NativeLibrary.Load(obsModulePath);
        Directory.CreateDirectory(AppPaths.ObsConfigRoot);
        _obsStarted = ObsNative.obs_startup("ru-RU", AppPaths.ObsConfigRoot, 0);
        if (!_obsStarted)
            throw new InvalidOperationException("Не удалось запустить проверку микрофона.");

        var version = Marshal.PtrToStringUTF8(ObsNative.obs_get_version_string());
        // Requires an exact ordinal match with the version the replay engine expects; a null
        // version string also fails.
        if (!string.Equals(version, ObsReplayEngine.RequiredObsVersion, StringComparison.Ordinal))
            throw new InvalidOperationException("Версия звукового движка RalvaRel не совпадает с приложением.");
        var dataRoot = Path.Combine(root, "data");
        // libobs is given forward-slash paths, and this data path also ends with a slash.
        ObsNative.obs_add_data_path(Path.Combine(dataRoot, "libobs").Replace('\\', '/') + "/");
        var pluginDataRoot = ObsPluginDataCache.Prepare(dataRoot);

        // The renderer path is marshalled to native UTF-8 memory that only needs to last through
        // obs_reset_video and is freed right after.
        var renderer = Marshal.StringToCoTaskMemUTF8(Path.Combine(root, "libobs-d3d11.dll"));
        try
        {
            // Sets a small fixed video mode; a nonzero reset result is reported together with its
            // code.
            var videoInfo = new ObsNative.VideoInfo
            {
                GraphicsModule = renderer,
                FpsNum = 30,
                FpsDen = 1,
                BaseWidth = 320,
                BaseHeight = 180,
                OutputWidth = 320,
                OutputHeight = 180,
                OutputFormat = ObsNative.VideoFormat.Nv12,
                GpuConversion = true,
                ColorSpace = ObsNative.VideoColorSpace.Cs709,
                Range = ObsNative.VideoRange.Partial,
                ScaleType = ObsNative.ScaleType.Bilinear
            };
            var reset = ObsNative.obs_reset_video(ref videoInfo);
            if (reset != 0)
                throw new InvalidOperationException($"Не удалось запустить проверку микрофона. Код видеодвижка: {reset}.");
        }
        finally
        {
            Marshal.FreeCoTaskMem(renderer);
        }

        var audioInfo = new ObsNative.AudioInfo
        {
            SamplesPerSecond = 48000,
            Speakers = ObsNative.SpeakerLayout.Stereo
        };
        if (!ObsNative.obs_reset_audio(ref audioInfo))
            throw new InvalidOperationException("Не удалось запустить аудиограф для проверки микрофона.");

        // Plugin binaries load from the app folder while their data comes from the prepared cache,
        // with %module% filled in for each module.
        ObsNative.obs_add_module_path(
            Path.Combine(root, "obs-plugins", "64bit").Replace('\\', '/'),
            Path.Combine(pluginDataRoot, "obs-plugins", "%module%").Replace('\\', '/'));
        ObsNative.obs_load_all_modules();
        ObsNative.obs_post_load_modules();
    }

    private void AddNoiseSuppression()
    {
        var available = false;
        var index = 0UL;
        // Walks every registered filter type until enumeration returns false, and marks the filter
        // available if the noise filter id appears.
        while (ObsNative.obs_enum_filter_types((nuint)index, out var type))
        {
            if (string.Equals(Marshal.PtrToStringUTF8(type), NoiseFilterId, StringComparison.Ordinal))
                available = true;
            index++;
        }

        if (!available)
            throw new InvalidOperationException("Шумоподавление недоступно. Переустановите RalvaRel.");

        var settings = ObsNative.obs_data_create();
        try
        {
            ObsNative.obs_data_set_string(settings, "method", "rnnoise");
            var filter = ObsNative.obs_source_create(NoiseFilterId, "RalvaRel Preview Noise Suppression", settings, 0);
            if (filter == 0)
                throw new InvalidOperationException("Не удалось включить шумоподавление микрофона.");

            try
            {
                ObsNative.obs_source_filter_add(_source, filter);
                // The new source should carry exactly this one filter; any other count is treated
                // as failure.
                if (ObsNative.obs_source_filter_count(_source) != 1)
                    throw new InvalidOperationException("Не удалось применить шумоподавление к микрофону.");
            }
            finally
            {
                // Releases this method's reference; the filter stays attached to the source.
                ObsNative.obs_source_release(filter);
            }
        }
        finally
        {
            ObsNative.obs_data_release(settings);
        }
    }

    /// <summary>
    /// Called from native code. peak points to per-channel dBFS floats; only the first two channels
    /// are read.
    /// </summary>
    private void OnMeterUpdated(nint volmeter, nint magnitude, nint peak, nint inputPeak)
    {
        if (peak == 0)
            return;

        var left = BitConverter.Int32BitsToSingle(Marshal.ReadInt32(peak));
        var right = BitConverter.Int32BitsToSingle(Marshal.ReadInt32(peak, sizeof(float)));
        var db = Math.Max(left, right);
        // Maps the louder channel from a -60..0 dB window onto 0..1: -12 dB gives (-12+60)/60 =
        // 0.8, -70 clamps to 0, and a non-finite value such as negative infinity becomes 0.
        Volatile.Write(ref _level, float.IsFinite(db) ? Math.Clamp((db + 60f) / 60f, 0f, 1f) : 0f);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // With noise suppression on, teardown waits until at least one second has passed since
        // start; disposing 0.3 s after start sleeps 0.7 s.
        if (_active && _hasNoiseFilter)
        {
            var warmup = TimeSpan.FromSeconds(1) - (DateTime.UtcNow - _startedUtc);
            if (warmup > TimeSpan.Zero)
                Thread.Sleep(warmup);
        }
        if (_source != 0)
        {
            if (_active)
                ObsNative.obs_source_dec_active(_source);
            ObsNative.obs_source_set_monitoring_type(_source, ObsNative.MonitoringType.None);
        }
        // The callback is removed before the meter is detached and destroyed, so no update reaches
        // a destroyed meter.
        if (_meter != 0)
        {
            ObsNative.obs_volmeter_remove_callback(_meter, _meterCallback, 0);
            ObsNative.obs_volmeter_detach_source(_meter);
            ObsNative.obs_volmeter_destroy(_meter);
            _meter = 0;
        }
        if (_source != 0)
        {
            // Removes the source, then drops this instance's reference to it.
            ObsNative.obs_source_remove(_source);
            ObsNative.obs_source_release(_source);
            _source = 0;
        }
        // Only a context this instance started is shut down, and only after pending destructions
        // have finished.
        if (_obsStarted)
        {
            ObsNative.obs_wait_for_destroy_queue();
            ObsNative.obs_shutdown();
            _obsStarted = false;
        }
        // The library is freed last, after libobs has shut down.
        if (_nativeModule != 0)
        {
            NativeLibrary.Free(_nativeModule);
            _nativeModule = 0;
        }
    }
}
