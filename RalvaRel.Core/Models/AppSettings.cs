/*
 * Holds every user setting as one JSON-serialized object, plus values derived from those settings:
 * CRF, effective frame rate and resolution, video bitrate, and buffer size estimates. After a
 * load, Normalize should run before these values are relied on. It reads the stored Version,
 * migrates older layouts, clamps or replaces out-of-range values, and resets legacy fields so the
 * WhenWritingDefault attributes leave them out of the next save. Legacy single-track numbers are
 * folded into per-route bit masks, where bit n-1 stands for audio track n and only tracks 1–6
 * (mask 63) are kept.
 */
using System.Text.Json.Serialization;
using RalvaRel.Core.Services;

namespace RalvaRel.Core.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Normalize writes this onto every loaded object, but its migration steps are keyed on the
    /// version that was stored before that overwrite.
    /// </summary>
    public const int CurrentVersion = 13;
    public int Version { get; set; } = CurrentVersion;
    public bool IsConfigured { get; set; }
    public bool SkipSignInOnStartup { get; set; }
    public string SaveFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "RalvaRel");
    public string MonitorDeviceName { get; set; } = string.Empty;
    /// <summary>
    /// Normalize resets anything other than 5, 15, 30, 45 or 60 minutes back to 15.
    /// </summary>
    public int BufferMinutes { get; set; } = 15;
    public RecordingQuality Quality { get; set; } = RecordingQuality.Standard;
    public RecordingResolution Resolution { get; set; } = RecordingResolution.P1080;
    /// <summary>
    /// Only 60 survives Normalize as is; every other value becomes 30.
    /// </summary>
    public int FramesPerSecond { get; set; } = 30;
    /// <summary>
    /// When set, the effective frame rate becomes 30, the effective resolution 720p and the video
    /// bitrate base 8 Mbps, whatever Quality, Resolution and FramesPerSecond hold.
    /// </summary>
    public bool LowResourceMode { get; set; }

    // Текущий набор дорожек. Старые поля ниже остаются только чтобы корректно импортировать настройки старых версий.
    public bool CaptureSystemAudio { get; set; } = true;
    public bool CaptureMicrophone { get; set; }
    public bool SuppressMicrophoneNoise { get; set; }
    public bool SeparateAudioTracks { get; set; }
    /// <summary>
    /// Legacy flag: Normalize reads it in the v11 check and then always resets it to false, so it
    /// is left out of saved files.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    // Звук системы всегда живёт вместе с полной комбинированной дорожкой.
    public bool SeparateCaptureSystemAudio { get; set; }
    // Громкость отдельной системной дорожки. Полная комбинированная дорожка остаётся на 100%.
    public int SystemAudioVolumePercent { get; set; } = 100;
    // Громкость отдельной микрофонной дорожки.
    public int MicrophoneVolumePercent { get; set; } = 100;
    /// <summary>
    /// Normalize always sets this to 0, so it is not written back.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    // Совместимость с сохранёнными настройками до режима «несколько микрофонов». Звук системы больше не занимает дополнительные дорожки.
    public int SystemAudioTrackMask { get; set; }
    /// <summary>
    /// Legacy mask: pre-v9 settings rebuild it from MicrophoneAudioTrack. After masking to 63, it
    /// seeds the single microphone route that Normalize creates for pre-v10 settings.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    // До режима «несколько микрофонов» доступна только одна дополнительная дорожка; дорожка 1 всегда остаётся полной.
    public int MicrophoneTrackMask { get; set; } = 1 << 1;
    /// <summary>
    /// Normalize keeps at most 16 of these, one per executable name compared without regard to
    /// case.
    /// </summary>
    public List<ApplicationAudioRoute> ApplicationAudioRoutes { get; set; } = [];
    /// <summary>
    /// Normalize keeps at most 16 of these, one per device id, and counts a blank id as the default
    /// alias.
    /// </summary>
    public List<MicrophoneAudioRoute> MicrophoneAudioRoutes { get; set; } = [];
    public List<AudioTrackDefinition> AudioTracks { get; set; } = [];
    /// <summary>
    /// Allowed audio bitrates in kbps; Normalize replaces any other value with 128.
    /// </summary>
    public static IReadOnlyList<int> AudioBitrateChoices { get; } = [64, 96, 128, 160, 192, 224, 256, 288, 320];
    public int AudioBitrateKbps { get; set; } = 128;
    /// <summary>
    /// NormalizeEndpointId maps every device string that is neither this alias nor endpoint-id
    /// shaped onto this value, and microphone routes with a blank id group under it.
    /// </summary>
    public const string WasapiDefaultDevice = "default";
    public string SystemAudioDevice { get; set; } = string.Empty;
    public string MicrophoneDevice { get; set; } = string.Empty;
    /// <summary>
    /// Legacy single microphone track number, read only by the pre-v9 migration and then reset to
    /// 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int MicrophoneAudioTrack { get; set; }
    public string Encoder { get; set; } = "Auto";
    public string Hotkey { get; set; } = "Ctrl+Alt+F10";
    /// <summary>
    /// Legacy hotkey: Normalize copies it into PauseResumeHotkey when that is blank, preferring it
    /// over ResumeHotkey, and then sets both legacy hotkeys to null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? PauseHotkey { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? ResumeHotkey { get; set; }
    /// <summary>
    /// Empty after Normalize means no pause/resume hotkey is set.
    /// </summary>
    public string PauseResumeHotkey { get; set; } = string.Empty;
    public bool StartWithWindows { get; set; }
    public bool OverlayEnabled { get; set; }
    public OverlayDisplayMode OverlayMode { get; set; }
    /// <summary>
    /// Normalize clamps this to 0.6–2 and resets non-finite values to 1.
    /// </summary>
    public double OverlayScale { get; set; } = 1;
    public double OverlayLeft { get; set; } = 24;
    public double OverlayTop { get; set; } = 24;
    public bool OverlayPositionSet { get; set; }
    public string ScreenshotFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "RalvaRel", "Screenshots");
    public ScreenshotQuality ScreenshotQuality { get; set; } = ScreenshotQuality.Normal;
    public string ScreenshotHotkey { get; set; } = "PrintScreen";
    /// <summary>
    /// Disk cap for the buffer; Normalize clamps it to 1–200, and EffectiveBufferDuration shortens
    /// the buffer to fit it.
    /// </summary>
    public double MaxBufferGigabytes { get; set; } = 12;
    /// <summary>
    /// Normalize trims trailing slashes and falls back to DefaultWebsiteBaseUrl for blank,
    /// non-http(s) or loopback addresses.
    /// </summary>
    public string WebsiteBaseUrl { get; set; } = DefaultWebsiteBaseUrl;
    public const string DefaultWebsiteBaseUrl = "https://clips.example";

    // Одно качество заменяет раздельные видеорежим, битрейт и безопасность. CRF остаётся внутренней деталью кодирования.
    [JsonIgnore]
    public int Crf => Quality switch
    {
        RecordingQuality.Economy => 28,
        RecordingQuality.Standard => 26,
        _ => 23
    };

    /// <summary>
    /// Because low-resource mode pins 30 fps, it also never gets the 60 fps bitrate multiplier in
    /// VideoBitrateMbps.
    /// </summary>
    [JsonIgnore]
    public int EffectiveFramesPerSecond => LowResourceMode ? 30 : FramesPerSecond;

    [JsonIgnore]
    public RecordingResolution EffectiveResolution => LowResourceMode
        ? RecordingResolution.P720
        : Resolution;

    [JsonIgnore]
    public double VideoBitrateMbps
    {
        get
        {
            // Low-resource mode uses 8 Mbps regardless of Quality; otherwise Economy gives 12,
            // High gives 32 and any other value gives 20 Mbps.
            var baseRate = LowResourceMode
                ? 8.0
                : Quality switch
                {
                    RecordingQuality.Economy => 12.0,
                    RecordingQuality.High => 32.0,
                    _ => 20.0
                };
            // At 60 fps the base is raised by 35%, so High at 60 fps gives 32 × 1.35 = 43.2 Mbps.
            return EffectiveFramesPerSecond == 60 ? baseRate * 1.35 : baseRate;
        }
    }

    [JsonIgnore]
    public double EstimatedBufferGigabytes
    {
        get
        {
            var bytesPerSecond = EstimatedBytesPerSecond;
            // Example: Standard at 30 fps with one 128 kbps track is (20,000,000 + 128,000) / 8 =
            // 2,516,000 bytes/s. Over 15 minutes (900 s) that is about 2.26 billion bytes, and
            // dividing by 2^30 gives roughly 2.11 GB.
            return bytesPerSecond * TimeSpan.FromMinutes(BufferMinutes).TotalSeconds / 1_073_741_824.0;
        }
    }

    [JsonIgnore]
    public TimeSpan EffectiveBufferDuration
    {
        get
        {
            var requested = TimeSpan.FromMinutes(BufferMinutes);
            // Gives the seconds that fit in MaxBufferGigabytes at the estimated rate, with
            // Math.Max keeping the divisor at least 1. Example: High at 60 fps with one 128 kbps
            // track is 5,416,000 bytes/s, so 12 GB (12,884,901,888 bytes) holds about 2,379 s, and
            // a 60-minute request is cut to roughly 39.6 minutes.
            var gigabytesLimit = MaxBufferGigabytes * 1_073_741_824.0 / Math.Max(1.0, EstimatedBytesPerSecond);
            return TimeSpan.FromSeconds(Math.Min(requested.TotalSeconds, gigabytesLimit));
        }
    }

    /// <summary>
    /// Reports a limit only when the cut exceeds 5 seconds below the requested duration.
    /// </summary>
    [JsonIgnore]
    public bool IsBufferSizeLimited =>
        EffectiveBufferDuration < TimeSpan.FromMinutes(BufferMinutes) - TimeSpan.FromSeconds(5);

    /// <summary>
    /// Byte form of MaxBufferGigabytes, using the same 2^30 bytes per gigabyte as the estimates.
    /// </summary>
    [JsonIgnore]
    public long MaxBufferBytes => (long)(MaxBufferGigabytes * 1_073_741_824);

    /// <summary>
    /// Bitrates are converted as decimal bits per second (Mbps × 10^6, kbps × 10^3) and divided by
    /// 8 to get bytes. Each active audio track counts at the full audio bitrate.
    /// </summary>
    [JsonIgnore]
    private double EstimatedBytesPerSecond =>
        (VideoBitrateMbps * 1_000_000 + AudioBitrateKbps * 1_000.0 * ActiveAudioTrackCount) / 8.0;

    /// <summary>
    /// With separate tracks, this is the highest track number used by any microphone or application
    /// route, not the count of set bits, so routes on tracks 1 and 4 give 4. Without separate
    /// tracks, or with no route bits set, it is 1.
    /// </summary>
    [JsonIgnore]
    public int ActiveAudioTrackCount => SeparateAudioTracks
        ? HighestTrack(
            MicrophoneAudioRoutes.Aggregate(0, (mask, route) => mask | route.TrackMask) |
            ApplicationAudioRoutes.Aggregate(0, (mask, route) => mask | route.TrackMask))
        : 1;

    /// <summary>Возвращает номер старшей дорожки для обратной совместимости; без назначений всегда одна дорожка.</summary>
    public static int HighestTrack(int mask) => mask == 0 ? 1 : 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)mask);
    /// <summary>
    /// Brings loaded settings to CurrentVersion in place. The order of steps matters: the
    /// microphone mask migration must run before the pre-v10 route creation copies
    /// MicrophoneTrackMask, and both route lists must be final before their masks are combined for
    /// AudioTracks.
    /// </summary>
    public void Normalize()
    {
        // Captured before the overwrite so the migration checks below see the stored version.
        var loadedVersion = Version;
        Version = CurrentVersion;
        if (!(BufferMinutes is 5 or 15 or 30 or 45 or 60)) BufferMinutes = 15;
        FramesPerSecond = FramesPerSecond == 60 ? 60 : 30;
        AudioBitrateKbps = AudioBitrateChoices.Contains(AudioBitrateKbps) ? AudioBitrateKbps : 128;
        SystemAudioVolumePercent = Math.Clamp(SystemAudioVolumePercent, 0, 200);
        MicrophoneVolumePercent = Math.Clamp(MicrophoneVolumePercent, 0, 200);
        // Pre-v9 settings stored one microphone track number. It becomes track 1 plus that track,
        // with 0 read as 2 and the number clamped to 2–6. Example: MicrophoneAudioTrack 4 gives 1
        // | (1 << 3) = 9, meaning tracks 1 and 4.
        if (loadedVersion < 9 && SeparateAudioTracks)
            MicrophoneTrackMask = 1 | (1 << (Math.Clamp(MicrophoneAudioTrack == 0 ? 2 : MicrophoneAudioTrack, 2, 6) - 1));
        // Old configurations that separated only system audio, with no routes, fall back to one
        // combined track with system audio enabled. A pre-v10 microphone counts as a route, since
        // the migration below creates one for it.
        if (loadedVersion < 11 && SeparateAudioTracks && SeparateCaptureSystemAudio &&
            (MicrophoneAudioRoutes?.Count ?? 0) == 0 && (ApplicationAudioRoutes?.Count ?? 0) == 0 &&
            !(loadedVersion < 10 && CaptureMicrophone))
        {
            SeparateAudioTracks = false;
            CaptureSystemAudio = true;
        }
        // These legacy system-audio fields are reset only after the v11 check has read them, so
        // they are omitted on the next write.
        SeparateCaptureSystemAudio = false;
        SystemAudioTrackMask = 0;
        // Keeps only the bits for tracks 1–6.
        MicrophoneTrackMask &= 63;
        // Turns the legacy single microphone into one route carrying the mask migrated above; this
        // is skipped when routes already exist.
        if (loadedVersion < 10 && SeparateAudioTracks && CaptureMicrophone && (MicrophoneAudioRoutes?.Count ?? 0) == 0)
            MicrophoneAudioRoutes = [new MicrophoneAudioRoute { DeviceId = MicrophoneDevice, TrackMask = MicrophoneTrackMask, VolumePercent = MicrophoneVolumePercent }];
        // Cleared only now, after both migrations that read it.
        MicrophoneAudioTrack = 0;
        // Null entries are dropped. Routes are grouped by trimmed device id without regard to
        // case, with blank ids counted as the default alias, and the first route of each group
        // wins. Later duplicates are therefore discarded before the 16-route cap applies.
        MicrophoneAudioRoutes = (MicrophoneAudioRoutes ?? []).Where(route => route is not null)
            .GroupBy(route => string.IsNullOrWhiteSpace(route.DeviceId) ? WasapiDefaultDevice : route.DeviceId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First().Normalized()).Take(16).ToList();
        // Routes without an executable are dropped before grouping. For pre-v9 settings with
        // separate tracks, each route's legacy Track number is turned into a mask inside
        // Normalized.
        ApplicationAudioRoutes = (ApplicationAudioRoutes ?? []).Where(route => route is not null && !string.IsNullOrWhiteSpace(route.Executable))
            .GroupBy(route => route.Executable.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First().Normalized(loadedVersion < 9 && SeparateAudioTracks)).Take(16).ToList();
        // Track definitions are rebuilt from the union of all route masks, so the deduplicated
        // route lists must already be in place here.
        AudioTracks = AudioTrackDefinition.Normalize(AudioTracks,
            MicrophoneAudioRoutes.Aggregate(0, (mask, route) => mask | route.TrackMask) |
            ApplicationAudioRoutes.Aggregate(0, (mask, route) => mask | route.TrackMask));
        MaxBufferGigabytes = Math.Clamp(MaxBufferGigabytes, 1, 200);
        OverlayScale = double.IsFinite(OverlayScale) ? Math.Clamp(OverlayScale, 0.6, 2) : 1;
        OverlayLeft = double.IsFinite(OverlayLeft) ? OverlayLeft : 24;
        OverlayTop = double.IsFinite(OverlayTop) ? OverlayTop : 24;
        // Trailing slashes are removed before the comparisons below, so a stored address ending in
        // '/' still matches.
        WebsiteBaseUrl = string.IsNullOrWhiteSpace(WebsiteBaseUrl) ? DefaultWebsiteBaseUrl : WebsiteBaseUrl.Trim().TrimEnd('/');
        // Настройки до v12 могли хранить старый адрес сайта; заменяем его текущим.
        if (loadedVersion < 12 && string.Equals(WebsiteBaseUrl, "https://legacy-clips.example", StringComparison.OrdinalIgnoreCase))
            WebsiteBaseUrl = DefaultWebsiteBaseUrl;
        // Допускаются только абсолютные http(s)-адреса, не указывающие на локальный хост.
        if (!Uri.TryCreate(WebsiteBaseUrl, UriKind.Absolute, out var websiteUri) ||
            websiteUri.Scheme is not ("http" or "https") || websiteUri.IsLoopback)
            WebsiteBaseUrl = DefaultWebsiteBaseUrl;
        // Blank hotkeys fall back to their defaults; others are only trimmed.
        Hotkey = string.IsNullOrWhiteSpace(Hotkey) ? "Ctrl+Alt+F10" : Hotkey.Trim();
        // A non-blank combined hotkey wins; otherwise the legacy pause hotkey is used, then the
        // legacy resume hotkey, then an empty string.
        PauseResumeHotkey = !string.IsNullOrWhiteSpace(PauseResumeHotkey) ? PauseResumeHotkey.Trim() :
            string.IsNullOrWhiteSpace(PauseHotkey) ? ResumeHotkey?.Trim() ?? string.Empty : PauseHotkey.Trim();
        // Nulling the legacy hotkeys makes WhenWritingDefault omit them on save.
        PauseHotkey = ResumeHotkey = null;
        ScreenshotHotkey = string.IsNullOrWhiteSpace(ScreenshotHotkey) ? "PrintScreen" : ScreenshotHotkey.Trim();
        // Any numeric value that is not a declared ScreenshotQuality member falls back to Normal.
        ScreenshotQuality = Enum.IsDefined(ScreenshotQuality) ? ScreenshotQuality : ScreenshotQuality.Normal;
        Encoder = string.IsNullOrWhiteSpace(Encoder) ? "Auto" : Encoder.Trim();
        // Device ids are trimmed and passed through the text repair helper before the shape check,
        // so a null or empty id ends up as the default alias.
        SystemAudioDevice = NormalizeEndpointId(TextEncodingRepair.RepairUtf8DecodedAsWindows1251(
            SystemAudioDevice?.Trim() ?? string.Empty));
        MicrophoneDevice = NormalizeEndpointId(TextEncodingRepair.RepairUtf8DecodedAsWindows1251(
            MicrophoneDevice?.Trim() ?? string.Empty));
        // Environment variables are expanded and the path is made absolute, so a relative path
        // resolves against the process's current directory.
        SaveFolder = string.IsNullOrWhiteSpace(SaveFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "RalvaRel")
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(SaveFolder.Trim()));
        ScreenshotFolder = string.IsNullOrWhiteSpace(ScreenshotFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "RalvaRel", "Screenshots")
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(ScreenshotFolder.Trim()));
    }

    /// <summary>
    /// Keeps the default alias in any letter case, or a string that starts with '{' and contains
    /// '}.{'. Anything else, including the empty string, becomes the default alias. The text inside
    /// the braces is not checked.
    /// </summary>
    internal static string NormalizeEndpointId(string value)
    {
        var isDefaultAlias = string.Equals(value, WasapiDefaultDevice, StringComparison.OrdinalIgnoreCase);
        var isEndpointId = value.StartsWith('{') && value.Contains("}.{", StringComparison.Ordinal);
        return isDefaultAlias || isEndpointId ? value : WasapiDefaultDevice;
    }

    /// <summary>
    /// Route and track lists are rebuilt from per-item Clone calls, so edits to the copy's lists or
    /// entries leave the original alone; every other property is a value type or a string. A
    /// property added to the class must also be added here, or copies lose it.
    /// </summary>
    public AppSettings Clone() => new()
    {
        Version = Version,
        IsConfigured = IsConfigured,
        SkipSignInOnStartup = SkipSignInOnStartup,
        SaveFolder = SaveFolder,
        MonitorDeviceName = MonitorDeviceName,
        BufferMinutes = BufferMinutes,
        Quality = Quality,
        Resolution = Resolution,
        FramesPerSecond = FramesPerSecond,
        LowResourceMode = LowResourceMode,
        CaptureSystemAudio = CaptureSystemAudio,
        CaptureMicrophone = CaptureMicrophone,
        SuppressMicrophoneNoise = SuppressMicrophoneNoise,
        SeparateAudioTracks = SeparateAudioTracks,
        SeparateCaptureSystemAudio = SeparateCaptureSystemAudio,
        SystemAudioVolumePercent = SystemAudioVolumePercent,
        MicrophoneVolumePercent = MicrophoneVolumePercent,
        SystemAudioTrackMask = SystemAudioTrackMask,
        MicrophoneTrackMask = MicrophoneTrackMask,
        ApplicationAudioRoutes = ApplicationAudioRoutes.Select(route => route.Clone()).ToList(),
        MicrophoneAudioRoutes = MicrophoneAudioRoutes.Select(route => route.Clone()).ToList(),
        AudioTracks = AudioTracks.Select(track => track.Clone()).ToList(),
        AudioBitrateKbps = AudioBitrateKbps,
        SystemAudioDevice = SystemAudioDevice,
        MicrophoneDevice = MicrophoneDevice,
        Encoder = Encoder,
        Hotkey = Hotkey,
        PauseResumeHotkey = PauseResumeHotkey,
        PauseHotkey = PauseHotkey,
        ResumeHotkey = ResumeHotkey,
        ScreenshotFolder = ScreenshotFolder,
        ScreenshotQuality = ScreenshotQuality,
        ScreenshotHotkey = ScreenshotHotkey,
        MaxBufferGigabytes = MaxBufferGigabytes,
        StartWithWindows = StartWithWindows,
        OverlayEnabled = OverlayEnabled,
        OverlayMode = OverlayMode,
        OverlayScale = OverlayScale,
        OverlayLeft = OverlayLeft,
        OverlayTop = OverlayTop,
        OverlayPositionSet = OverlayPositionSet,
        WebsiteBaseUrl = WebsiteBaseUrl
    };

    /// <summary>
    /// Track numbers offered for separate tracks, matching the six bits kept by the 63 masks.
    /// </summary>
    public static IReadOnlyList<int> SeparateAudioTrackChoices { get; } = [1, 2, 3, 4, 5, 6];
}

/// <summary>
/// One application's audio route, identified by its executable name. TrackMask selects tracks 1–6,
/// with bit n-1 standing for track n.
/// </summary>
public sealed class ApplicationAudioRoute
{
    /// <summary>
    /// Normalized does not carry this over, so after normalization it is back to 0 and omitted when
    /// written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    // Номер оставлен только для чтения старых настроек. Значения 1–6 переносятся в битовую маску.
    public int Track { get; set; }
    /// <summary>
    /// Track1–Track6 are bool views over TrackMask; setting one changes only its own bit.
    /// </summary>
    [JsonIgnore]
    public bool Track1 { get => HasTrack(1); set => SetTrack(1, value); }
    [JsonIgnore]
    public bool Track2 { get => HasTrack(2); set => SetTrack(2, value); }
    [JsonIgnore]
    public bool Track3 { get => HasTrack(3); set => SetTrack(3, value); }
    [JsonIgnore]
    public bool Track4 { get => HasTrack(4); set => SetTrack(4, value); }
    [JsonIgnore]
    public bool Track5 { get => HasTrack(5); set => SetTrack(5, value); }
    [JsonIgnore]
    public bool Track6 { get => HasTrack(6); set => SetTrack(6, value); }

    /// <summary>
    /// Track n is bit n-1, so track 3 tests 1 &lt;&lt; 2 = 4.
    /// </summary>
    private bool HasTrack(int track) => (TrackMask & (1 << (track - 1))) != 0;

    /// <summary>
    /// Example: SetTrack(3, true) on mask 1 gives 5, and SetTrack(1, false) then gives 4.
    /// </summary>
    private void SetTrack(int track, bool enabled) =>
        TrackMask = enabled ? TrackMask | (1 << (track - 1)) : TrackMask & ~(1 << (track - 1));

    /// <summary>
    /// Shows the executable alone, or the executable and the window title joined by " · " when a
    /// title is set.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(WindowTitle) ? Executable : Executable + " · " + WindowTitle;
    public string WindowTitle { get; set; } = string.Empty;
    public string WindowClass { get; set; } = string.Empty;
    public string Executable { get; set; } = string.Empty;
    /// <summary>
    /// The default is track 3 only.
    /// </summary>
    public int TrackMask { get; set; } = 1 << 2;
    public int VolumePercent { get; set; } = 100;
    /// <summary>
    /// Copies everything except the legacy Track number.
    /// </summary>
    public ApplicationAudioRoute Clone() => new() { WindowTitle = WindowTitle, WindowClass = WindowClass, Executable = Executable, TrackMask = TrackMask, VolumePercent = VolumePercent };
    /// <summary>
    /// Returns a new route with trimmed strings and the volume clamped to 0–200. Executable is
    /// trimmed directly, and AppSettings.Normalize drops blank executables before calling this.
    /// With migrateLegacyTrack, the mask becomes track 1 plus the legacy Track (0 read as 2,
    /// clamped 2–6); for example, Track 5 gives 1 | 16 = 17. Otherwise the mask is cut to bits 0–5.
    /// </summary>
    public ApplicationAudioRoute Normalized(bool migrateLegacyTrack = false) => new()
    {
        WindowTitle = WindowTitle?.Trim() ?? string.Empty,
        WindowClass = WindowClass?.Trim() ?? string.Empty,
        Executable = Executable.Trim(),
        TrackMask = migrateLegacyTrack ? 1 | (1 << (Math.Clamp(Track == 0 ? 2 : Track, 2, 6) - 1)) : TrackMask & 63,
        VolumePercent = Math.Clamp(VolumePercent, 0, 200)
    };
}
