/*
 * Provides the desktop services for a screen-capture app: a per-user Windows autostart entry, a
 * rolling on-disk replay buffer of `segment-*.mp4` files, short sound cues, and a few exception
 * and result types. The buffer service probes each segment with FFmpeg and keeps only healthy
 * ones. It then prunes by time and size limits and copies the most recent segments into a target
 * folder, checking each copy. A single semaphore makes clearing, refreshing and copying run one at
 * a time. A duration cache and a protected-path set are shared between those operations.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Win32;
using RalvaRel.App.Infrastructure;
using RalvaRel.Core.Models;
using RalvaRel.Core.Services;
using Velopack.Sources;

namespace RalvaRel.App.Services;

public static class AutostartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Opens the per-user Run key for writing, creating it when absent. Enabling stores the quoted
    /// executable path plus `--autostart`. Disabling removes the value and does not fail if it was
    /// never set.
    /// </summary>
    public static void Apply(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true)
            ?? Registry.CurrentUser.CreateSubKey(RunKey, true);
        if (enabled)
        {
            // `ProcessPath` can be null, so the fallback builds the path from the app's base
            // directory.
            var executable = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "RalvaRel.exe");
            key.SetValue("RalvaRel", $"\"{executable}\" --autostart");
        }
        else
        {
            key.DeleteValue("RalvaRel", throwOnMissingValue: false);
        }
    }
}

/// <summary>
/// Segment list, total duration and size are snapshots replaced on each clear or refresh. They are
/// not live views of the folder.
/// </summary>
public sealed class BufferService : IDisposable
{
    private readonly FfmpegService _ffmpeg;
    private readonly string _sessionDirectory;
    private readonly Func<bool> _captureIsActive;
    private AppSettings _settings;
    /// <summary>
    /// Keyed by full path, ignoring case. Entries are dropped whenever this class deletes the file,
    /// so a reused path is probed again.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, MediaDurations> _durationCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _protectedPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BufferService(
        FfmpegService ffmpeg,
        AppSettings settings,
        string sessionDirectory,
        Func<bool>? captureIsActive = null)
    {
        _ffmpeg = ffmpeg;
        _settings = settings;
        _sessionDirectory = sessionDirectory;
        // Without a callback, capture counts as inactive, so the newest file and recently written
        // files are not held back.
        _captureIsActive = captureIsActive ?? (() => false);
        Directory.CreateDirectory(_sessionDirectory);
    }

    public IReadOnlyList<RecordingSegment> Segments { get; private set; } = [];
    public string SessionDirectory => _sessionDirectory;
    public TimeSpan AccumulatedDuration { get; private set; }
    public long SizeBytes { get; private set; }

    public void UpdateSettings(AppSettings settings) => _settings = settings;

    /// <summary>
    /// If cancelled mid-loop, some files are already deleted but the segment list and totals keep
    /// their old values, because they are reset only after the loop.
    /// </summary>
    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            foreach (var file in Directory.EnumerateFiles(_sessionDirectory, "segment-*.mp4"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                File.Delete(file);
                _durationCache.TryRemove(file, out _);
            }
            Segments = [];
            AccumulatedDuration = TimeSpan.Zero;
            SizeBytes = 0;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RefreshAndPruneAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var healthy = await ReadCompletedSegmentsAsync(cancellationToken);
            // Gigabytes become bytes by powers of 1024 and are truncated. For example, 2.5 gives
            // 2,684,354,560.
            var maxBytes = (long)(_settings.MaxBufferGigabytes * 1024.0 * 1024.0 * 1024.0);
            IReadOnlyList<RecordingSegment> deletable;
            lock (_protectedPaths)
            {
                // The segments `BufferPlanner.PlanCleanup` returns from the healthy list, window,
                // byte cap, protected paths and two spares are the ones deleted below.
                deletable = BufferPlanner.PlanCleanup(
                    healthy,
                    TimeSpan.FromMinutes(_settings.BufferMinutes),
                    maxBytes,
                    _protectedPaths,
                    technicalSpareSegments: 2);
            }

            foreach (var segment in deletable)
            {
                // A failed delete is ignored, yet the file is still dropped from the segment list
                // below and keeps its cache entry. A file that survives reappears on the next
                // refresh.
                try
                {
                    File.Delete(segment.Path);
                    _durationCache.TryRemove(segment.Path, out _);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            var deletedPaths = deletable.Select(s => s.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            Segments = healthy.Where(segment => !deletedPaths.Contains(segment.Path)).ToArray();
            AccumulatedDuration = TimeSpan.FromTicks(Segments.Sum(segment => segment.Duration.Ticks));
            SizeBytes = Segments.Sum(segment => segment.SizeBytes);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<RecordingSegment>> CopyRecentToAsync(
        string targetDirectory,
        TimeSpan requested,
        CancellationToken cancellationToken = default)
    {
        // The refresh takes and releases the gate itself. It must finish before the gate is taken
        // again, since `SemaphoreSlim` is not reentrant and waiting while holding it would
        // deadlock.
        await RefreshAndPruneAsync(cancellationToken);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var selected = BufferPlanner.SelectRecent(Segments, requested);
            // An empty selection returns at once, without creating the target directory.
            if (selected.Count == 0) return [];
            Directory.CreateDirectory(targetDirectory);
            lock (_protectedPaths)
            {
                // The selected paths stay in the protected set for the whole copy. The inner
                // `finally` removes them even when a copy or check throws.
                foreach (var item in selected) _protectedPaths.Add(item.Path);
            }

            var copies = new List<RecordingSegment>();
            try
            {
                for (var index = 0; index < selected.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var source = selected[index];
                    // Five-digit padding (`part-00000.mp4`, `part-00001.mp4`…) makes name order
                    // match selection order. Overwrite replaces leftovers from an earlier attempt.
                    var destination = Path.Combine(targetDirectory, $"part-{index:D5}.mp4");
                    File.Copy(source.Path, destination, overwrite: true);
                    var copiedSize = new FileInfo(destination).Length;
                    // The expected size is the one measured at the last refresh, so a source that
                    // changed since then also fails this check.
                    if (copiedSize != source.SizeBytes)
                        throw new IOException($"Сегмент {index + 1} скопирован не полностью.");
                    copies.Add(source with { Path = destination });
                }

                // Only the first and last copies are probed. With five copies that is indices 0
                // and 4. With a single copy both conditions match the same item, so it is probed
                // once.
                foreach (var copy in copies.Where((_, index) => index == 0 || index == copies.Count - 1))
                {
                    var durations = await _ffmpeg.ProbeMediaDurationsAsync(copy.Path, cancellationToken);
                    // The probed video length must be within 0.75 s of the recorded duration. A
                    // segment recorded at 10.0 s that probes at 9.2 s differs by 0.8 s and throws.
                    if (!IsHealthyVideo(durations) ||
                        Math.Abs((durations.Video - copy.Duration).TotalSeconds) > 0.75)
                        throw new InvalidDataException("Один из сегментов повтора повреждён или скопирован не полностью.");
                }

                return copies;
            }
            finally
            {
                lock (_protectedPaths)
                {
                    foreach (var item in selected) _protectedPaths.Remove(item.Path);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<IReadOnlyList<RecordingSegment>> ReadCompletedSegmentsAsync(CancellationToken cancellationToken)
    {
        var isCaptureActive = _captureIsActive();
        // Segments are ordered by file creation time, which becomes the segment order used for
        // pruning and selection.
        var files = new DirectoryInfo(_sessionDirectory)
            .EnumerateFiles("segment-*.mp4")
            .OrderBy(file => file.CreationTimeUtc)
            .ToArray();

        // While recording, the newest segment file may still be open and lack
        // reliable duration metadata, so it is skipped until a later poll.
        if (isCaptureActive && files.Length > 0) files = [.. files.Take(files.Length - 1)];

        // Files of 1024 bytes or less are ignored. During capture, so are files written within the
        // last 1.5 seconds.
        var candidates = files
            .Where(file => file.Length > 1024 &&
                (!isCaptureActive || DateTime.UtcNow - file.LastWriteTimeUtc > TimeSpan.FromSeconds(1.5)))
            .ToArray();
        var result = new List<RecordingSegment>();
        foreach (var file in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!_durationCache.TryGetValue(file.FullName, out var probe))
            {
                // Any probe failure becomes zero durations, which fails the health check. Only
                // results with positive video length are cached, so failed files are probed again
                // on the next refresh.
                try { probe = await _ffmpeg.ProbeMediaDurationsAsync(file.FullName, cancellationToken); }
                catch { probe = default; }
                if (probe.Video > TimeSpan.Zero) _durationCache[file.FullName] = probe;
            }
            if (IsHealthyVideo(probe))
                result.Add(new RecordingSegment(file.FullName, file.CreationTimeUtc, probe.Video, file.Length));
        }
        return result;
    }

    /// <summary>
    /// The container may exceed the video stream by at most one second. A 12.4 s container with
    /// 11.0 s of video is rejected, while video longer than the container passes.
    /// </summary>
    private static bool IsHealthyVideo(MediaDurations durations)
        => durations.Video > TimeSpan.Zero &&
           durations.Container > TimeSpan.Zero &&
           durations.Container - durations.Video <= TimeSpan.FromSeconds(1);

    /// <summary>
    /// Removes every buffer directory except the current session, comparing full paths without
    /// case. It also removes every draft directory. Failures are swallowed per directory.
    /// </summary>
    public static void CleanupStaleData(string currentSession)
    {
        AppPaths.EnsureCreated();
        foreach (var directory in Directory.EnumerateDirectories(AppPaths.BufferRoot))
        {
            if (string.Equals(Path.GetFullPath(directory), Path.GetFullPath(currentSession), StringComparison.OrdinalIgnoreCase))
                continue;
            TryDeleteDirectory(directory);
        }
        foreach (var draft in Directory.EnumerateDirectories(AppPaths.DraftRoot))
            TryDeleteDirectory(draft);
    }

    public static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch { }
    }

    public void Dispose() => _gate.Dispose();
}

/// <summary>
/// Only one cue plays at a time, and starting a new cue closes the previous player. A missing sound
/// file or playback error is reported through `PlaybackFailed` instead of thrown.
/// </summary>
public sealed class CaptureCueSoundService : IDisposable
{
    private readonly string _soundFolder;
    private System.Windows.Media.MediaPlayer? _player;
    private bool _disposed;

    public CaptureCueSoundService(string? soundFolder = null)
    {
        _soundFolder = soundFolder ?? Path.Combine(AppContext.BaseDirectory, "sound");
    }

    public event Action<Exception>? PlaybackFailed;

    public void Play(CaptureCue cue)
    {
        if (_disposed) return;

        // An unknown cue throws before the `try`, so it reaches the caller instead of
        // `PlaybackFailed`.
        var fileName = cue switch
        {
            CaptureCue.VideoStarted => "video_start.mp3",
            CaptureCue.VideoPaused => "video_pause.mp3",
            CaptureCue.VideoSaved => "video_save.mp3",
            CaptureCue.ScreenshotSaved => "screenshot.mp3",
            _ => throw new ArgumentOutOfRangeException(nameof(cue))
        };

        try
        {
            var path = Path.Combine(_soundFolder, fileName);
            if (!File.Exists(path)) throw new FileNotFoundException("Звук RalvaRel не найден.", path);

            Close(_player);
            var player = new System.Windows.Media.MediaPlayer { Volume = 1 };
            _player = player;
            player.MediaEnded += (_, _) => Close(player);
            player.MediaFailed += (_, args) =>
            {
                Close(player);
                PlaybackFailed?.Invoke(args.ErrorException);
            };
            player.Open(new Uri(path, UriKind.Absolute));
            player.Play();
        }
        catch (Exception ex)
        {
            Close(_player);
            PlaybackFailed?.Invoke(ex);
        }
    }

    private void Close(System.Windows.Media.MediaPlayer? player)
    {
        // The identity check stops a late `MediaEnded` or `MediaFailed` from an older player from
        // closing the newer current one.
        if (player is null || !ReferenceEquals(_player, player)) return;
        _player = null;
        player.Close();
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Close(_player);
    }
}

/// <summary>
/// Both exceptions derive from `InvalidOperationException`, so handlers for that type also catch
/// them. The second always carries the same user-facing message.
/// </summary>
internal sealed class DisplayCaptureUnavailableException(string message) : InvalidOperationException(message);
internal sealed class ReplayBufferNotReadyException() : InvalidOperationException("В буфере пока недостаточно нового материала. Подождите несколько секунд перед сохранением.");
public sealed record CapturedReplay(string FilePath, ReplaySaveWindow SaveWindow);
