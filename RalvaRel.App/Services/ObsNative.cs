/*
 * Declares the P/Invoke bindings to the native libobs library, plus one C runtime formatting entry
 * point. It also declares the structs, enums and callback delegate types those signatures need.
 * The class holds no state: callers keep every native object as an nint handle and hand it back to
 * the matching release, destroy or remove function. Calls follow the libobs lifecycle: obs_startup
 * first, then module and data paths, module loading and video and audio resets, before any
 * sources, scenes, encoders or outputs are created. Every binding uses Cdecl, UTF-8 strings and
 * one-byte bools.
 */
using System;
using System.Runtime.InteropServices;

namespace RalvaRel.App.Services;

internal static class ObsNative
{
    /// <summary>
    /// Every DllImport except FormatLogMessage refers to this name, so changing it retargets all
    /// libobs bindings at once.
    /// </summary>
    internal const string Library = "obs.dll";

    /// <summary>
    /// Passed by ref to obs_reset_video and marshalled field by field into the native video
    /// settings struct, so field order and types must stay exactly as declared; inserting or
    /// reordering a field shifts every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct VideoInfo
    {
        /// <summary>
        /// A raw pointer rather than a string, so the caller must allocate the native graphics
        /// module name and keep it valid for the call.
        /// </summary>
        internal nint GraphicsModule;
        /// <summary>
        /// The frame rate is FpsNum divided by FpsDen, so 30 and 1 gives 30 fps and 60000 and 1001
        /// gives about 59.94 fps.
        /// </summary>
        internal uint FpsNum;
        internal uint FpsDen;
        /// <summary>
        /// BaseWidth and BaseHeight are the canvas size, and OutputWidth and OutputHeight the
        /// encoded size; with a 1920x1080 base and 1280x720 output, frames are scaled by two thirds
        /// using ScaleType.
        /// </summary>
        internal uint BaseWidth;
        internal uint BaseHeight;
        internal uint OutputWidth;
        internal uint OutputHeight;
        /// <summary>
        /// Sent as its underlying int, so the enum's ordinal positions must match the native format
        /// enum.
        /// </summary>
        internal VideoFormat OutputFormat;
        internal uint Adapter;
        /// <summary>
        /// Marshalled as one byte to match a C bool; the default four-byte Win32 BOOL would shift
        /// ColorSpace, Range and ScaleType out of place.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        internal bool GpuConversion;
        internal VideoColorSpace ColorSpace;
        internal VideoRange Range;
        internal ScaleType ScaleType;
    }

    /// <summary>
    /// Passed by ref to obs_reset_audio; SamplesPerSecond is a rate such as 48000, and Speakers
    /// picks the channel layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AudioInfo
    {
        internal uint SamplesPerSecond;
        internal SpeakerLayout Speakers;
    }

    /// <summary>
    /// Only the first three native formats are listed, with implicit values 0, 1 and 2, so any
    /// member added must keep the native numbering.
    /// </summary>
    internal enum VideoFormat
    {
        None,
        I420,
        Nv12
    }

    /// <summary>
    /// Values 0 to 3 are sent as ints, so the order of members carries their meaning.
    /// </summary>
    internal enum VideoColorSpace
    {
        Default,
        Cs601,
        Cs709,
        Srgb
    }

    internal enum VideoRange
    {
        Default,
        Partial,
        Full
    }

    /// <summary>
    /// Members are numbered from 0 in declaration order, and that number is the one sent to libobs.
    /// </summary>
    internal enum ScaleType
    {
        Disable,
        Point,
        Bicubic,
        Bilinear,
        Lanczos,
        Area
    }

    /// <summary>
    /// Mono and Stereo are set explicitly to 1 and 2, so each value equals its channel count, and
    /// Unknown stays 0.
    /// </summary>
    internal enum SpeakerLayout
    {
        Unknown,
        Mono = 1,
        Stereo = 2
    }

    /// <summary>
    /// Has no StructLayout attribute, but C# structs are sequential by default, so the two floats
    /// are passed as X then Y through obs_sceneitem_set_bounds.
    /// </summary>
    internal struct Vec2
    {
        internal float X;
        internal float Y;
    }

    /// <summary>
    /// Passed by value to obs_sceneitem_set_bounds_type; the ordinal of each member is the native
    /// value.
    /// </summary>
    internal enum BoundsType
    {
        None,
        Stretch,
        ScaleInner,
        ScaleOuter,
        ScaleToWidth,
        ScaleToHeight,
        MaxOnly
    }

    /// <summary>
    /// Passed to obs_source_set_monitoring_type as its ordinal, with None as 0.
    /// </summary>
    internal enum MonitoringType
    {
        None,
        MonitorOnly,
        MonitorAndOutput
    }

    /// <summary>
    /// Sequential layout that mirrors the native encoder packet, so a packet pointer can be read
    /// through it as long as the field order is kept.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct EncoderPacket
    {
        /// <summary>
        /// Data points to Size bytes of unmanaged payload; the struct only holds the address, not
        /// the bytes.
        /// </summary>
        internal nint Data;
        internal nuint Size;
        /// <summary>
        /// Pts and Dts count in TimebaseNum/TimebaseDen units, so a Pts of 90 with a timebase of
        /// 1/30 is 3 seconds.
        /// </summary>
        internal long Pts;
        internal long Dts;
        internal int TimebaseNum;
        internal int TimebaseDen;
        internal int Type;
        /// <summary>
        /// One byte to match a C bool; with the default four-byte marshalling, DtsMicroseconds
        /// would be read from the wrong offset.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        internal bool Keyframe;
        internal long DtsMicroseconds;
    }

    /// <summary>
    /// libobs stores the function pointer made from this delegate, so the caller must keep the
    /// delegate instance referenced for as long as it is registered, or the garbage collector can
    /// free it while native code still calls it. The magnitude, peak and inputPeak arguments are
    /// native pointers to per-channel values.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void VolmeterCallback(nint data, nint magnitude, nint peak, nint inputPeak);

    /// <summary>
    /// Mirrors the native calldata header and is passed by ref to the proc_handler_call and
    /// calldata_get_* overloads, which read or fill Stack, Size and Capacity in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CallData
    {
        internal nint Stack;
        internal nuint Size;
        internal nuint Capacity;
        /// <summary>
        /// One byte, as a C bool, so the struct size matches the native one.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        internal bool Fixed;
    }

    internal enum FaderType
    {
        Cubic,
        Iec,
        Log
    }

    /// <summary>
    /// format is a pointer to a C printf format string and arguments a native va_list, which
    /// FormatLogMessage can expand into text; the delegate must stay referenced while set as the
    /// handler.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void LogCallback(int level, nint format, nint arguments, nint data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void SignalCallback(nint data, nint callData);

    /// <summary>
    /// Gets pointers to the output, an encoder packet and its timing, plus the data value given at
    /// registration.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void PacketCallback(nint output, nint packet, nint timing, nint data);

    /// <summary>
    /// Returns the current handler and its data as raw pointers so they can be kept and given back
    /// to base_set_log_handler later.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "base_get_log_handler")]
    internal static extern void base_get_log_handler(out nint handler, out nint data);

    /// <summary>
    /// The delegate passed here is turned into a function pointer that libobs keeps, so it must
    /// stay referenced until another handler replaces it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "base_set_log_handler")]
    internal static extern void base_set_log_handler(LogCallback handler, nint data);

    /// <summary>
    /// Binds the UCRT's common vsprintf entry point so a log format string and va_list from
    /// LogCallback can be formatted into a caller-supplied byte buffer; count is the buffer length
    /// in bytes and options carries the CRT formatting flags.
    /// </summary>
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__stdio_common_vsprintf")]
    internal static extern int FormatLogMessage(
        ulong options,
        [Out] byte[] buffer,
        nuint count,
        nint format,
        nint locale,
        nint arguments);

    /// <summary>
    /// Returns false if libobs fails to start; profilerStore may be zero when no profiler is used.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_startup")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool obs_startup([MarshalAs(UnmanagedType.LPUTF8Str)] string locale, [MarshalAs(UnmanagedType.LPUTF8Str)] string moduleConfigPath, nint profilerStore);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_shutdown")]
    internal static extern void obs_shutdown();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_wait_for_destroy_queue")]
    internal static extern void obs_wait_for_destroy_queue();

    /// <summary>
    /// Returned as nint rather than string so the marshaller does not try to free memory that
    /// libobs owns; read it with a UTF-8 pointer-to-string conversion.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_get_version_string")]
    internal static extern nint obs_get_version_string();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_add_data_path")]
    internal static extern void obs_add_data_path([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    /// <summary>
    /// bin and data name a module binary directory and its matching data directory, and must be
    /// added before obs_load_all_modules runs.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_add_module_path")]
    internal static extern void obs_add_module_path(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string bin,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_load_all_modules")]
    internal static extern void obs_load_all_modules();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_post_load_modules")]
    internal static extern void obs_post_load_modules();

    /// <summary>
    /// Call with index 0, 1, 2 and so on until it returns false; each id is a native string owned
    /// by libobs, so it must not be freed. The input and filter enumerators below work the same
    /// way.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_enum_encoder_types")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool obs_enum_encoder_types(nuint index, out nint id);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_enum_input_types")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool obs_enum_input_types(nuint index, out nint id);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_enum_filter_types")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool obs_enum_filter_types(nuint index, out nint id);

    /// <summary>
    /// Returns an int status code rather than a bool, where 0 means the video subsystem was reset
    /// successfully.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_reset_video")]
    internal static extern int obs_reset_video(ref VideoInfo videoInfo);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_reset_audio")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool obs_reset_audio(ref AudioInfo audioInfo);

    /// <summary>
    /// The handles from obs_get_video and obs_get_audio are what obs_encoder_set_video and
    /// obs_encoder_set_audio expect.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_get_video")]
    internal static extern nint obs_get_video();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_get_audio")]
    internal static extern nint obs_get_audio();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_set_audio_monitoring_device")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool obs_set_audio_monitoring_device(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_get_total_frames")]
    internal static extern uint obs_get_total_frames();

    /// <summary>
    /// Each settings object created here must be released with obs_data_release once the source,
    /// encoder or output that used it has been created or updated.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_data_create")]
    internal static extern nint obs_data_create();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_data_release")]
    internal static extern void obs_data_release(nint data);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_data_set_string")]
    internal static extern void obs_data_set_string(nint data, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    /// <summary>
    /// The value is a 64-bit long, matching the native long long parameter.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_data_set_int")]
    internal static extern void obs_data_set_int(nint data, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, long value);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_data_set_bool")]
    internal static extern void obs_data_set_bool(nint data, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.I1)] bool value);

    /// <summary>
    /// Returns a new source handle, or zero on failure; release it with obs_source_release.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_create")]
    internal static extern nint obs_source_create(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        nint settings,
        nint hotkeyData);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_remove")]
    internal static extern void obs_source_remove(nint source);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_release")]
    internal static extern void obs_source_release(nint source);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_update")]
    internal static extern void obs_source_update(nint source, nint settings);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_get_width")]
    internal static extern uint obs_source_get_width(nint source);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_get_height")]
    internal static extern uint obs_source_get_height(nint source);

    /// <summary>
    /// Showing and active counts are reference counts, so every inc call needs a matching dec call,
    /// or the source stays shown or active.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_inc_showing")]
    internal static extern void obs_source_inc_showing(nint source);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_dec_showing")]
    internal static extern void obs_source_dec_showing(nint source);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_inc_active")]
    internal static extern void obs_source_inc_active(nint source);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_dec_active")]
    internal static extern void obs_source_dec_active(nint source);

    /// <summary>
    /// mixers is a bitmask where bit n enables mixer n, so 1 sends audio to mixer 0 only and 3 to
    /// mixers 0 and 1.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_set_audio_mixers")]
    internal static extern void obs_source_set_audio_mixers(nint source, uint mixers);

    /// <summary>
    /// volume is a linear multiplier, where 1.0 leaves the level unchanged and 0.5 halves the
    /// amplitude.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_set_volume")]
    internal static extern void obs_source_set_volume(nint source, float volume);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_set_monitoring_type")]
    internal static extern void obs_source_set_monitoring_type(nint source, MonitoringType type);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_filter_add")]
    internal static extern void obs_source_filter_add(nint source, nint filter);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_filter_count")]
    internal static extern nuint obs_source_filter_count(nint source);

    /// <summary>
    /// The volmeter returned must be detached and destroyed with obs_volmeter_destroy; the
    /// FaderType picks the curve used to map levels.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_volmeter_create")]
    internal static extern nint obs_volmeter_create(FaderType type);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_volmeter_destroy")]
    internal static extern void obs_volmeter_destroy(nint volmeter);

    /// <summary>
    /// Returns false when the source cannot be attached.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_volmeter_attach_source")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool obs_volmeter_attach_source(nint volmeter, nint source);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_volmeter_detach_source")]
    internal static extern void obs_volmeter_detach_source(nint volmeter);

    /// <summary>
    /// The same delegate instance and data must be passed to obs_volmeter_remove_callback, since
    /// removal matches on the function pointer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_volmeter_add_callback")]
    internal static extern void obs_volmeter_add_callback(nint volmeter, VolmeterCallback callback, nint data);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_volmeter_remove_callback")]
    internal static extern void obs_volmeter_remove_callback(nint volmeter, VolmeterCallback callback, nint data);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_source_get_proc_handler")]
    internal static extern nint obs_source_get_proc_handler(nint source);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_scene_create")]
    internal static extern nint obs_scene_create([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_scene_get_source")]
    internal static extern nint obs_scene_get_source(nint scene);
    /// <summary>
    /// Returns the scene item handle that obs_sceneitem_set_bounds_type, obs_sceneitem_set_bounds
    /// and obs_sceneitem_remove work on.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_scene_add")]
    internal static extern nint obs_scene_add(nint scene, nint source);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_sceneitem_remove")]
    internal static extern void obs_sceneitem_remove(nint item);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_sceneitem_set_bounds_type")]
    internal static extern void obs_sceneitem_set_bounds_type(nint item, BoundsType boundsType);

    /// <summary>
    /// Bounds take effect only with a bounds type other than None; for example, ScaleInner with
    /// bounds of 1920 by 1080 fits the source inside that box and keeps its aspect ratio.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_sceneitem_set_bounds")]
    internal static extern void obs_sceneitem_set_bounds(nint item, ref Vec2 bounds);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_scene_release")]
    internal static extern void obs_scene_release(nint scene);
    /// <summary>
    /// Binds a source to an output channel by number; the channel number is passed straight through
    /// as a uint.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_set_output_source")]
    internal static extern void obs_set_output_source(uint channel, nint source);


    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_video_encoder_create")]
    internal static extern nint obs_video_encoder_create(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        nint settings,
        nint hotkeyData);

    /// <summary>
    /// mixerIndex picks one mixer by number, so index 0 reads the mixer that bit 1 enables in
    /// obs_source_set_audio_mixers.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_audio_encoder_create")]
    internal static extern nint obs_audio_encoder_create(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        nint settings,
        nuint mixerIndex,
        nint hotkeyData);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_encoder_set_video")]
    internal static extern void obs_encoder_set_video(nint encoder, nint video);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_encoder_set_audio")]
    internal static extern void obs_encoder_set_audio(nint encoder, nint audio);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_encoder_release")]
    internal static extern void obs_encoder_release(nint encoder);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_create")]
    internal static extern nint obs_output_create(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        nint settings,
        nint hotkeyData);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_update")]
    internal static extern void obs_output_update(nint output, nint settings);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_release")]
    internal static extern void obs_output_release(nint output);

    /// <summary>
    /// Returns false when the output fails to start; obs_output_get_last_error can then return a
    /// native message pointer, which may be zero.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_start")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool obs_output_start(nint output);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_stop")]
    internal static extern void obs_output_stop(nint output);

    /// <summary>
    /// Stops without the wait that obs_output_stop allows.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_force_stop")]
    internal static extern void obs_output_force_stop(nint output);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_active")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool obs_output_active(nint output);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_can_pause")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool obs_output_can_pause(nint output);

    /// <summary>
    /// Pausing applies only when obs_output_can_pause returns true; the bool result reports whether
    /// the pause state changed.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_pause")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool obs_output_pause(nint output, [MarshalAs(UnmanagedType.I1)] bool pause);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_paused")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool obs_output_paused(nint output);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_get_total_bytes")]
    internal static extern ulong obs_output_get_total_bytes(nint output);

    /// <summary>
    /// The delegate must stay referenced while registered, and the same instance and data must be
    /// passed to obs_output_remove_packet_callback.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_add_packet_callback")]
    internal static extern void obs_output_add_packet_callback(nint output, PacketCallback callback, nint data);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_remove_packet_callback")]
    internal static extern void obs_output_remove_packet_callback(nint output, PacketCallback callback, nint data);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_get_last_error")]
    internal static extern nint obs_output_get_last_error(nint output);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_set_video_encoder")]
    internal static extern void obs_output_set_video_encoder(nint output, nint encoder);

    /// <summary>
    /// index chooses the audio track slot the encoder feeds, so two encoders on indexes 0 and 1
    /// fill two tracks.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_set_audio_encoder")]
    internal static extern void obs_output_set_audio_encoder(nint output, nint encoder, nuint index);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_get_proc_handler")]
    internal static extern nint obs_output_get_proc_handler(nint output);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obs_output_get_signal_handler")]
    internal static extern nint obs_output_get_signal_handler(nint output);

    /// <summary>
    /// Both proc_handler_call overloads bind the same native function: this one takes a calldata
    /// pointer that already exists, and the next passes a managed CallData by reference so the
    /// native side can fill it in place.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "proc_handler_call")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool proc_handler_call(
        nint handler,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        nint callData);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "proc_handler_call")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool proc_handler_call(
        nint handler,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        ref CallData callData);

    /// <summary>
    /// The callback and data must be the same ones later passed to signal_handler_disconnect, and
    /// the delegate must stay referenced until then.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "signal_handler_connect")]
    internal static extern void signal_handler_connect(
        nint handler,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string signal,
        SignalCallback callback,
        nint data);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "signal_handler_disconnect")]
    internal static extern void signal_handler_disconnect(
        nint handler,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string signal,
        SignalCallback callback,
        nint data);

    /// <summary>
    /// Reads a named string parameter from a managed CallData; value receives a native pointer, not
    /// a copied string.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "calldata_get_string")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool calldata_get_string(ref CallData callData, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out nint value);

    /// <summary>
    /// Writes size bytes at the address of value, so size must be 1 to match the single out byte,
    /// as with a C bool parameter.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "calldata_get_data")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool calldata_get_data(ref CallData callData, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out byte value, nuint size);

    /// <summary>
    /// Takes the calldata as a raw pointer, which is the form a SignalCallback receives in its
    /// callData argument.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "calldata_get_string")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool calldata_get_string(nint callData, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out nint value);

    /// <summary>
    /// Writes size bytes into value, so size must be 8, the size of a long, for example when
    /// reading a 64-bit integer parameter.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "calldata_get_data")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool calldata_get_data(nint callData, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out long value, nuint size);
}
