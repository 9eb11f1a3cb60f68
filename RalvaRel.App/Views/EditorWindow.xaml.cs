/*
 * Code-behind of the editor window: construction sets up a working folder, two preview slots and
 * two timers, and seeds the timeline from an optional draft. On load it lists the save folder's
 * MP4 files into a library, then starts preview preparation and thumbnail strips for the
 * timeline's sources. Library thumbnails are made lazily: scroll events queue the files whose rows
 * are visible, and a single worker drains that queue. Timeline strips and library thumbnails are
 * cached as JPEGs keyed by hashed path, size and write time, and are also kept in memory
 * dictionaries. Their FFmpeg runs pass one at a time through a shared gate, while background
 * trimming keeps the thumbnail and preview caches within size budgets.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RalvaRel.App.Infrastructure;
using RalvaRel.App.Services;
using RalvaRel.Core.Models;
using RalvaRel.Core.Services;

namespace RalvaRel.App.Views;

public partial class EditorWindow : Window
{
    /// <summary>
    /// Folder for the editor's scratch files, such as the single frames extracted for timeline
    /// strips; it comes from the draft, or is created per window under the draft root with a
    /// timestamp and a GUID so two editors do not share one.
    /// </summary>
    private readonly string _workingDirectory;
    private readonly VideoMetadataService _videoMetadata = new();
    private readonly FfmpegService _ffmpeg;
    private readonly AppSettings _settings;
    private readonly VideoExporter _exporter;
    private readonly ObservableCollection<MediaFileRow> _library = [];
    private readonly ObservableCollection<IntervalRow> _rows = [];
    private readonly ObservableCollection<TimelineMarker> _markers = [];
    private readonly Stack<TimelineSnapshot> _undo = [];
    /// <summary>
    /// Finished timeline strips per source path, compared without regard to case like every
    /// path-keyed collection here; a hit lets GenerateThumbnailStripAsync skip both the gate and
    /// the disk.
    /// </summary>
    private readonly Dictionary<string, BitmapSource?> _thumbnails = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Library thumbnails per file path; LoadLibraryAsync drops the entry of a file that is new or
    /// rewritten, so an older bitmap is not reused for it.
    /// </summary>
    private readonly Dictionary<string, BitmapSource?> _libraryThumbnails = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _previewSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Task<string>> _previewPreparationTasks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _previewPreparationErrors = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _previewAudioGate = new(1, 1);
    /// <summary>
    /// Shared by every FFmpeg run for timeline strips and library thumbnails, so only one such
    /// process runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _previewProcessingGate = new(1, 1);
    /// <summary>
    /// Serialises strip generation so two requests for one source do not both extract frames; the
    /// second finds the first's result once it gets the gate.
    /// </summary>
    private readonly SemaphoreSlim _timelineThumbnailGate = new(1, 1);
    private readonly SemaphoreSlim _libraryThumbnailGate = new(1, 1);
    /// <summary>
    /// Files waiting for a library thumbnail, in the order their rows were found visible;
    /// _queuedLibraryThumbnails mirrors the queue to reject duplicates, and
    /// _attemptedLibraryThumbnails remembers what was already tried since the last library load.
    /// </summary>
    private readonly Queue<MediaFileRow> _libraryThumbnailQueue = [];
    private readonly HashSet<string> _queuedLibraryThumbnails = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _attemptedLibraryThumbnails = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Token observed by the window's background work: FFmpeg runs, cache reads, the sidecar file
    /// I/O and the subscription refresh.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly AuthenticationService? _authentication;
    private readonly WebsiteUploadService? _websiteUploader;
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _scrubDebounce;
    /// <summary>
    /// Each slot pairs a video player with its audio player; _activePreview and _standbyPreview
    /// start out pointing at the primary and the secondary slot.
    /// </summary>
    private readonly PreviewSlot _primaryPreview;
    private readonly PreviewSlot _secondaryPreview;
    private PreviewSlot _activePreview;
    private PreviewSlot _standbyPreview;
    private CancellationTokenSource? _operation;
    private TimeSpan _timelinePosition;
    private int _activeClipIndex;
    /// <summary>
    /// Timeline scale, passed to each clip row's UpdateVisuals together with its strip bitmap.
    /// </summary>
    private double _pixelsPerSecond = 22;
    private Point _dragStart;
    private Point _libraryDragStart;
    private MediaFileRow? _libraryDragItem;
    private Point _dragGhostAnchor;
    private IntervalRow? _draggedClip;
    private AdornerLayer? _dragLayer;
    private ClipDragAdorner? _dragAdorner;
    private bool _pressedOnTrim;
    private TimeSpan _trimOriginStart;
    private bool _draggingProgress;
    private bool _resumePlaybackAfterScrub;
    private bool _playing;
    private bool _busy;
    private bool _openingPublication;
    private bool _closing;
    private bool _updatingProgress;
    private bool _ready;
    private bool _waitingForClip;
    private readonly WebsiteReportType _reportType = WebsiteReportType.Forum;
    private TimelineMarker? _selectedMarker;
    private TimelineMarker? _editingMarker;
    private TimelineMarker? _markerDraft;
    private TimelineMarker? _draggedMarker;
    private FrameworkElement? _draggedMarkerVisual;
    private Point _markerDragStart;
    private bool _markerDragging;
    private bool _draggingPlayhead;
    private bool _draggingVolume;
    private bool _draggingPreviewPan;
    private bool _libraryThumbnailWorkerRunning;
    private bool _libraryVisibilityRefreshPending;
    private double _volumeBeforeMute = 0.8;
    private double _previewZoom = 1;
    private Point _previewPanStart;
    private double _previewPanStartX;
    private double _previewPanStartY;
    private int _markerSequence = 1;

    public bool WasSavedSuccessfully { get; private set; }

    /// <summary>
    /// The public constructors only reorder arguments into the private one; without a draft the
    /// editor starts with an empty timeline.
    /// </summary>
    public EditorWindow(ReplayDraft draft, FfmpegService ffmpeg, AppSettings settings)
        : this(ffmpeg, settings, draft)
    {
    }

    public EditorWindow(FfmpegService ffmpeg, AppSettings settings)
        : this(ffmpeg, settings, draft: null)
    {
    }

    public EditorWindow(FfmpegService ffmpeg, AppSettings settings, AuthenticationService authentication)
        : this(ffmpeg, settings, draft: null, authentication)
    {
    }

    private EditorWindow(FfmpegService ffmpeg, AppSettings settings, ReplayDraft? draft, AuthenticationService? authentication = null)
    {
        InitializeComponent();
        WindowWorkArea.Attach(this);
        _workingDirectory = draft?.WorkingDirectory
            ?? Path.Combine(AppPaths.DraftRoot, $"editor-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(_workingDirectory);
        _ffmpeg = ffmpeg;
        _settings = settings;
        _authentication = authentication;
        if (_authentication is not null)
        {
            _authentication.SubscriptionChanged += AuthenticationSubscriptionChanged;
        }
        // The uploader is built on the authentication service, so it exists only when one was
        // given.
        _websiteUploader = authentication is null ? null : new WebsiteUploadService(authentication);
        _exporter = new VideoExporter(ffmpeg);
        _primaryPreview = new PreviewSlot(Player, PlayerAudio);
        _secondaryPreview = new PreviewSlot(PreloadPlayer, PreloadPlayerAudio);
        _activePreview = _primaryPreview;
        _standbyPreview = _secondaryPreview;
        // The seek-step choices are labelled from SeekStepSeconds and the 5-second entry is
        // preselected; if the array lacked 5, IndexOf would return -1 and leave nothing selected.
        SeekStepBox.ItemsSource = SeekStepSeconds.Select(seconds => FormatSeekStep(seconds) + " сек").ToArray();
        SeekStepBox.SelectedIndex = Array.IndexOf(SeekStepSeconds, 5d);
        LibraryList.ItemsSource = _library;

        ClipsList.ItemsSource = _rows;
        // The 25 ms render-priority timer drives OnTimer at roughly 40 ticks a second.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(25), DispatcherPriority.Render, OnTimer, Dispatcher);
        _scrubDebounce = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(140)
        };
        // The debounce timer fires once per start because it stops itself, and it seeks to the
        // slider's value only if the progress drag is still under way.
        _scrubDebounce.Tick += (_, _) =>
        {
            _scrubDebounce.Stop();
            if (_draggingProgress)
            {
                SeekTimeline(TimeSpan.FromSeconds(PlayerProgress.Value));
            }
        };
        _ready = true;
        if (draft is not null)
        {
            // A draft becomes one clip spanning its whole file, from zero to the draft's duration,
            // and is made the active clip.
            ReplaceClips([new TimelineClipState(
                Guid.NewGuid(),
                draft.FilePath,
                draft.Duration,
                new TimelineRange(TimeSpan.Zero, draft.Duration))],
                activeClipIndex: 0);
        }
        else
        {
            ReplaceClips([], activeClipIndex: 0);
        }
        _activePreview.SetVolume(PlaybackVolume);
        UpdateSubscriptionControls();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Both folders are created before anything lists them or writes into them.
        Directory.CreateDirectory(_settings.SaveFolder);
        Directory.CreateDirectory(AppPaths.ThumbnailCacheRoot);
        // Cache trimming runs on the thread pool and is not awaited; it only deletes files, and
        // skips any it cannot delete.
        _ = Task.Run(CleanupThumbnailCache);
        _ = Task.Run(CleanupEditorPreviewCache);
        ResetPreviewPlayers();
        // A zero-length timeline still gets a tiny positive maximum, which keeps the progress
        // bar's range non-empty.
        PlayerProgress.Maximum = Math.Max(0.001, TotalDuration.TotalSeconds);
        _timer.Start();
        UpdateTimelineLayout();
        await LoadLibraryAsync();
        // The window may have closed while the library loaded; nothing further starts then.
        if (_closing)
        {
            return;
        }

        if (_rows.Count > 0)
        {
            // Preview preparation starts once per distinct source even when several clips share a
            // file, and strips are made per source using the first clip's source duration.
            foreach (var sourcePath in _rows.Select(row => row.SourcePath).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                BeginPreviewPreparation(sourcePath);
            }
            SeekTimeline(TimeSpan.Zero);
            foreach (var row in _rows.GroupBy(row => row.SourcePath, StringComparer.OrdinalIgnoreCase).Select(group => group.First()))
            {
                _ = GenerateThumbnailStripAsync(row.SourcePath, row.SourceDuration);
            }
        }
        // Refresh failures are not shown to the user: a missing sign-in, or cancellation caused by
        // the window's own token, is ignored, while network, API, other cancellation and JSON
        // errors are reported.
        if (_authentication?.IsAuthenticated == true)
        {
            try
            {
                await _authentication.RefreshSubscriptionAsync(_lifetime.Token);
            }
            catch (AuthenticationRequiredException)
            {
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (exception is HttpRequestException or RalvaRelApiException or OperationCanceledException or JsonException)
            {
                ErrorReportService.Report("view-editor", exception);
            }
        }
    }

    private async Task LoadLibraryAsync()
    {
        var folder = _settings.SaveFolder;
        FileInfo[] files;
        try
        {
            // Listing a large folder touches the disk for every file, so it runs off the UI thread.
            files = await Task.Run(() => Directory.Exists(folder)
                ? new DirectoryInfo(folder).GetFiles("*.mp4").OrderByDescending(file => file.CreationTimeUtc).ToArray()
                : []);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ErrorReportService.Report("view-editor", exception);
            return;
        }
        if (_closing) return;

        // Rows of unchanged files are kept with their thumbnail and probed duration; a file that
        // is new or rewritten gets a new row, and no remembered bitmap of an older file.
        var previous = _library.DistinctBy(row => row.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(row => row.FilePath, StringComparer.OrdinalIgnoreCase);
        // The queue and both sets are reset, so every file, kept or new, gets one fresh thumbnail
        // attempt after a reload.
        _library.Clear();
        _libraryThumbnailQueue.Clear();
        _queuedLibraryThumbnails.Clear();
        _attemptedLibraryThumbnails.Clear();
        foreach (var file in files)
        {
            // A kept row must match both size and last write time; a change in either counts as a
            // rewrite.
            if (previous.TryGetValue(file.FullName, out var row) && row.Length == file.Length && row.LastWriteTimeUtc == file.LastWriteTimeUtc)
            {
                _library.Add(row);
                continue;
            }
            _libraryThumbnails.Remove(file.FullName);
            _library.Add(new MediaFileRow(file.FullName, file.CreationTime, file.LastWriteTimeUtc, file.Length));
        }
        QueueVisibleLibraryThumbnails();
    }

    private void LibraryScrollChanged(object sender, ScrollChangedEventArgs e) => QueueVisibleLibraryThumbnails();

    private void QueueVisibleLibraryThumbnails()
    {
        // Scrolling raises many events; one pass after layout, once the containers of the new
        // viewport exist, is enough.
        if (_libraryVisibilityRefreshPending || _closing) return;
        _libraryVisibilityRefreshPending = true;
        Dispatcher.BeginInvoke(() =>
        {
            _libraryVisibilityRefreshPending = false;
            // The list virtualises its rows, so only rows near the viewport have containers and
            // get a thumbnail. Each file is tried once per library load.
            foreach (var file in _library)
            {
                // ContainerFromItem gives null for rows that are not realised, and the pattern
                // also skips hidden ones; HashSet.Add returning false means the file is already
                // queued.
                if (LibraryList.ItemContainerGenerator.ContainerFromItem(file) is not FrameworkElement { IsVisible: true } ||
                    _attemptedLibraryThumbnails.Contains(file.FilePath) ||
                    !_queuedLibraryThumbnails.Add(file.FilePath))
                    continue;
                _libraryThumbnailQueue.Enqueue(file);
            }
            // The worker is started after every pass; if one is already running it returns at
            // once, and the running one picks up the new entries.
            _ = RunLibraryThumbnailWorkerAsync();
        }, DispatcherPriority.Background);
    }

    private async Task RunLibraryThumbnailWorkerAsync()
    {
        // One worker drains the queue, so thumbnails appear one by one in viewport order.
        if (_libraryThumbnailWorkerRunning) return;
        _libraryThumbnailWorkerRunning = true;
        try
        {
            while (!_closing && _libraryThumbnailQueue.TryDequeue(out var file))
            {
                // A file is marked attempted before its thumbnail is made, so a failure is not
                // retried until the library is loaded again.
                _queuedLibraryThumbnails.Remove(file.FilePath);
                _attemptedLibraryThumbnails.Add(file.FilePath);
                await GenerateLibraryThumbnailAsync(file);
            }
        }
        finally
        {
            _libraryThumbnailWorkerRunning = false;
        }
    }

    /// <summary>
    /// Finds the library row under a mouse event source by climbing to its ListBoxItem; a press
    /// outside any row gives null.
    /// </summary>
    private static MediaFileRow? LibraryRowAt(DependencyObject? source) =>
        FindAncestor<ListBoxItem>(source)?.DataContext as MediaFileRow;

    private async void LibraryDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-clicks are ignored during a busy operation or while closing; otherwise the row's
        // media is added to the timeline.
        if (_busy || _closing || LibraryRowAt(e.OriginalSource as DependencyObject) is not { } media) return;
        e.Handled = true;
        await AddMediaToTimelineAsync(media);
    }

    private void LibraryMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The press point and row are remembered for LibraryMouseMove, which starts a drag only
        // once the pointer passes the system drag threshold.
        _libraryDragStart = e.GetPosition(LibraryList);
        _libraryDragItem = LibraryRowAt(e.OriginalSource as DependencyObject);
    }

    private void LibraryMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_libraryDragItem is null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            return;
        var pointer = e.GetPosition(LibraryList);
        if (Math.Abs(pointer.X - _libraryDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pointer.Y - _libraryDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // The row itself is the drag data, which the timeline and the preview accept as a copy.
        var media = _libraryDragItem;
        // The item is cleared before the drag, so further moves during the same press do not start
        // another one.
        _libraryDragItem = null;
        DragDrop.DoDragDrop(LibraryList, media, DragDropEffects.Copy);
    }

    private async Task<ProcessRunResult> RunPreviewProcessingAsync(
        IEnumerable<string> arguments,
        CancellationToken cancellationToken)
    {
        // Waiting for the gate honours the token, so cancellation also stops runs that have not
        // started yet.
        await _previewProcessingGate.WaitAsync(cancellationToken);
        try
        {
            return await _ffmpeg.RunAsync(arguments, cancellationToken);
        }
        finally
        {
            _previewProcessingGate.Release();
        }
    }

    private async Task GenerateThumbnailStripAsync(string sourcePath, TimeSpan sourceDuration)
    {
        // A strip already in memory is applied to every clip of the source without taking the
        // gate.
        if (_thumbnails.TryGetValue(sourcePath, out var cached))
        {
            foreach (var row in _rows.Where(row => string.Equals(row.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase)))
            {
                row.UpdateVisuals(_pixelsPerSecond, cached);
            }
            return;
        }

        await _timelineThumbnailGate.WaitAsync();
        try
        {
            // Checked again inside the gate, because a concurrent call for the same source may
            // have filled the cache while this one waited.
            if (!_thumbnails.TryGetValue(sourcePath, out cached))
            {
                var cachePath = TimelineThumbnailCachePath(sourcePath);
                // The disk cache is tried first; only when it has nothing is a strip built with
                // FFmpeg and then read back from disk.
                cached = LoadCachedBitmap(cachePath, 0);
                if (cached is null)
                {
                    await CreateTimelineThumbnailAsync(sourcePath, sourceDuration, cachePath);
                    cached = LoadCachedBitmap(cachePath, 0);
                }

                // When no strip could be made nothing is cached, so a later call tries again; the
                // finally block still ends the rows' loading state.
                if (cached is null) return;
                _thumbnails[sourcePath] = cached;
            }

            foreach (var row in _rows.Where(row => string.Equals(row.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase)))
            {
                row.UpdateVisuals(_pixelsPerSecond, cached);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            // The gate is released, and the loading state of every clip of the source is ended,
            // whatever the outcome, including errors that the empty catch blocks swallow.
            _timelineThumbnailGate.Release();
            foreach (var row in _rows.Where(row => string.Equals(row.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase)))
            {
                row.FinishThumbnailLoading();
            }
        }
    }

    private static string TimelineThumbnailCachePath(string sourcePath)
    {
        var info = new FileInfo(sourcePath);
        // The key joins a version tag, the upper-cased full path, the size and the last write
        // ticks, so a moved, resized or rewritten file maps to a new entry while case variants of
        // one path share one; lower-case SHA-256 hex gives a fixed 64-character name.
        var key = $"timeline-v2|{Path.GetFullPath(sourcePath).ToUpperInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        return Path.Combine(AppPaths.ThumbnailCacheRoot, $"{hash}-timeline.jpg");
    }

    private static string LibraryThumbnailCachePath(MediaFileRow file)
    {
        // Keyed like the timeline strips, so a rewritten file gets a new thumbnail.
        var key = $"library-v1|{Path.GetFullPath(file.FilePath).ToUpperInvariant()}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        return Path.Combine(AppPaths.ThumbnailCacheRoot, $"{hash}-library.jpg");
    }

    /// <summary>
    /// Returns a frozen bitmap, decoded at the given width when it is above zero, or null when the
    /// file is missing, locked or not a readable image.
    /// </summary>
    private static BitmapSource? LoadCachedBitmap(string path, int decodePixelWidth)
    {
        if (!File.Exists(path)) return null;
        try
        {
            // The screenshots page's loader does not hold the file open, so the cache file can be
            // replaced or evicted.
            return ScreenshotsView.LoadBitmap(path, decodePixelWidth);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The budgets are 256 MiB for thumbnails and 2 GiB for preview files.
    /// </summary>
    private static void CleanupThumbnailCache() => TrimCache(AppPaths.ThumbnailCacheRoot, 256L * 1024 * 1024);

    private static void CleanupEditorPreviewCache() => TrimCache(AppPaths.EditorPreviewCacheRoot, 2L * 1024 * 1024 * 1024);

    private static void TrimCache(string root, long budgetBytes)
    {
        var directory = new DirectoryInfo(root);
        if (!directory.Exists) return;
        // Entries are kept newest first until the budget is spent; preview audio touches its write
        // time on use, so the least recently used goes first. Partial files older than an hour
        // are leftovers of interrupted runs; younger ones may belong to another open editor.
        long kept = 0;
        foreach (var file in directory.GetFiles().OrderByDescending(file => file.LastWriteTimeUtc))
        {
            var leftover = file.Name.Contains(".partial.", StringComparison.OrdinalIgnoreCase);
            // With a 256 MiB budget and three 100 MiB files, newest first, the running totals are
            // 100, 200 and 300, so the first two stay and the third is deleted. Because kept keeps
            // growing, every older non-partial file after it goes too, while partial files never
            // add to the total.
            if (leftover ? file.LastWriteTimeUtc > DateTime.UtcNow.AddHours(-1) : (kept += file.Length) <= budgetBytes)
                continue;
            // A file that is in use or denied is left for a later trim.
            try { file.Delete(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private async Task CreateTimelineThumbnailAsync(string sourcePath, TimeSpan sourceDuration, string cachePath)
    {
        Directory.CreateDirectory(AppPaths.ThumbnailCacheRoot);
        // Duration is floored at 0.1 s and one frame is taken per 4 seconds, clamped to 4 through
        // 8: a 10 s clip gives ceil(2.5) = 3, raised to 4, and a 60 s clip gives 15, lowered to 8.
        var seconds = Math.Max(0.1, sourceDuration.TotalSeconds);
        var frameCount = Math.Clamp((int)Math.Ceiling(seconds / 4), 4, 8);
        var frames = new List<string>(frameCount);
        // The strip is written under a .partial. name and then moved onto the cache path, so that
        // path only receives a complete file; TrimCache recognises the name if a run is
        // interrupted.
        var partial = Path.Combine(AppPaths.ThumbnailCacheRoot, $"{Guid.NewGuid():N}.partial.jpg");
        try
        {
            for (var index = 0; index < frameCount; index++)
            {
                _lifetime.Token.ThrowIfCancellationRequested();
                // Each frame comes from the middle of its equal slice, capped at 0.1 s before the
                // end; 10 s with 4 frames gives 1.25, 3.75, 6.25 and 8.75 s. Invariant formatting
                // keeps a dot as the decimal separator for FFmpeg.
                var offset = Math.Min(seconds * (index + .5) / frameCount, Math.Max(0, seconds - .1))
                    .ToString("0.######", CultureInfo.InvariantCulture);
                var framePath = Path.Combine(_workingDirectory, $"timeline-frame-{Guid.NewGuid():N}.jpg");
                frames.Add(framePath);
                // -ss before -i seeks in the input, and each frame is scaled to fit 120x68 and
                // then padded, centred, to exactly that size so the tiles line up.
                var frameArguments = new[]
                {
                    "-hide_banner", "-loglevel", "error", "-y",
                    "-ss", offset, "-threads", "1", "-i", sourcePath,
                    "-filter_threads", "1", "-an", "-frames:v", "1",
                    "-vf", "scale=120:68:force_original_aspect_ratio=decrease,pad=120:68:(ow-iw)/2:(oh-ih)/2",
                    "-q:v", "5", framePath
                };
                var result = await RunPreviewProcessingAsync(frameArguments, _lifetime.Token);
                // One missing frame aborts the strip without writing the cache; the finally block
                // still deletes the frames made so far.
                if (!result.Success || !File.Exists(framePath)) return;
            }

            // The frames are drawn side by side at 120-pixel steps into one visual, rendered at 96
            // DPI into a bitmap frameCount × 120 pixels wide and 68 high, and encoded as JPEG at
            // quality 75.
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                for (var index = 0; index < frames.Count; index++)
                {
                    var frame = LoadCachedBitmap(frames[index], 0);
                    if (frame is null) return;
                    context.DrawImage(frame, new Rect(index * 120, 0, 120, 68));
                }
            }

            var bitmap = new RenderTargetBitmap(frameCount * 120, 68, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            BitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = 75 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(partial))
            {
                encoder.Save(stream);
            }
            File.Move(partial, cachePath, overwrite: true);
        }
        finally
        {
            // Frame files are removed on every path; a frame that cannot be deleted stays in the
            // working directory.
            foreach (var frame in frames)
            {
                try { File.Delete(frame); }
                catch (IOException) { }
            }
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    private async Task GenerateLibraryThumbnailAsync(MediaFileRow file)
    {
        // Rows that already have a thumbnail are skipped; the loading flag is set before waiting
        // for the gate, so queued rows also show as loading.
        if (file.Thumbnail is not null) return;
        file.SetThumbnailLoading(true);
        await _libraryThumbnailGate.WaitAsync();
        try
        {
            if (_libraryThumbnails.TryGetValue(file.FilePath, out var cached))
            {
                file.SetThumbnail(cached);
                return;
            }

            var cachePath = LibraryThumbnailCachePath(file);
            var durationCachePath = cachePath + ".duration";
            // The disk cache is decoded at 320 pixels wide on the thread pool.
            var diskCached = await Task.Run(() => LoadCachedBitmap(cachePath, 320), _lifetime.Token);
            if (diskCached is not null)
            {
                // The .duration file beside the image holds the probed length in invariant
                // seconds; it is read only when the row has no duration yet, and a negative value
                // becomes zero.
                if (file.Duration <= TimeSpan.Zero && File.Exists(durationCachePath))
                {
                    var text = await File.ReadAllTextAsync(durationCachePath, _lifetime.Token);
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                        file.Duration = TimeSpan.FromSeconds(Math.Max(0, seconds));
                }
                _libraryThumbnails[file.FilePath] = diskCached;
                file.SetThumbnail(diskCached);
                return;
            }

            // Without a cached image the duration is probed; a file with no positive duration gets
            // no thumbnail and, having been marked attempted by the worker, is not retried before
            // the next library load.
            if (file.Duration <= TimeSpan.Zero)
                file.Duration = await _ffmpeg.ProbeDurationAsync(file.FilePath, _lifetime.Token);
            if (file.Duration <= TimeSpan.Zero) return;

            // The frame is taken at 3% of the duration, but no later than 1 s: a 20 s file gives
            // 0.6 s and a 60 s file gives 1 s.
            var offset = Math.Clamp(file.Duration.TotalSeconds * 0.03, 0, 1)
                .ToString("0.###", CultureInfo.InvariantCulture);
            // The frame is scaled to cover 320x180 and cropped to it, so every thumbnail fills the
            // same box.
            var arguments = new[]
            {
                "-hide_banner", "-loglevel", "error", "-y",
                "-ss", offset, "-threads", "1", "-i", file.FilePath,
                "-filter_threads", "1", "-frames:v", "1",
                "-vf", "scale=320:180:force_original_aspect_ratio=increase,crop=320:180",
                "-q:v", "4", cachePath
            };
            var result = await RunPreviewProcessingAsync(arguments, _lifetime.Token);
            if (!result.Success || !File.Exists(cachePath)) return;
            // Seconds are written with up to six decimals in invariant form, matching the parse
            // used when the sidecar is read back.
            await File.WriteAllTextAsync(durationCachePath, file.Duration.TotalSeconds.ToString("0.######", CultureInfo.InvariantCulture), _lifetime.Token);

            var bitmap = await Task.Run(() => LoadCachedBitmap(cachePath, 320), _lifetime.Token);
            if (bitmap is null) return;
            _libraryThumbnails[file.FilePath] = bitmap;
            file.SetThumbnail(bitmap);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            // Releasing the gate and clearing the loading flag happen on every path, including
            // swallowed cancellation and other errors.
            _libraryThumbnailGate.Release();
            file.SetThumbnailLoading(false);
        }
    }

}
