/*
 * A settings screen edits a private copy of the application settings and hands the result back to
 * its host. The constructor clones the incoming settings twice: `_original` is the baseline and
 * `_working` is the editable state. It then fills every control from `_working`. `CollectDraft`
 * reads the controls back into a fresh clone of `_working`; `TryCommit` runs it with validation
 * and replaces `_working`, while `HasUnsavedChanges` runs it without validation and compares it
 * with `_original`. Several side flows feed that draft: capture of three hotkeys, a placement
 * window whose final position is written straight into `_working`, a microphone preview serialized
 * by a semaphore, and account and YouTube status checks. All of this stops when `_lifetime` is
 * cancelled on unload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RalvaRel.Core.Models;
using RalvaRel.App.Infrastructure;
using RalvaRel.App.Services;
using System.IO;
using Forms = System.Windows.Forms;

namespace RalvaRel.App.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Pause/resume hotkey in normalized text form. An empty string means "not assigned", which is
    /// valid because this hotkey is optional.
    /// </summary>
    private string? _capturedPauseResumeHotkey;
    /// <summary>
    /// The recording-hotkey toggle that is currently listening for keys, or null. At most one of
    /// the two recording boxes captures at a time, because `BeginHotkeyCapture` finishes any
    /// earlier capture first.
    /// </summary>
    private ToggleButton? _recordingHotkeyCapture;
    /// <summary>
    /// Screenshot shortcut text as produced by `ScreenshotShortcut`. The constructor assigns it
    /// before any use, so the null-forgiving initializer is never observed.
    /// </summary>
    private string _capturedScreenshotHotkey = null!;
    /// <summary>
    /// True while the screenshot toggle is recording a chord; the key handlers ignore input when it
    /// is false.
    /// </summary>
    private bool _capturingScreenshotHotkey;
    /// <summary>
    /// Latched once more than three distinct keys are held. It blocks any commit until every key
    /// has been released and `_screenshotKeys` empties.
    /// </summary>
    private bool _screenshotChordTooLong;
    /// <summary>
    /// Keys currently held during screenshot capture. Being a set, it lets repeated presses of an
    /// already-held key count once.
    /// </summary>
    private readonly HashSet<Forms.Keys> _screenshotKeys = new();
    /// <summary>
    /// Baseline for change detection. Only `InitializeAudioRouting` writes to it again, to absorb
    /// the routing editor's normalized track list.
    /// </summary>
    private readonly AppSettings _original;
    /// <summary>
    /// Current accepted state. `TryCommit` replaces it with a validated draft, and overlay
    /// placement writes position and scale into it directly, so those survive `CollectDraft`, which
    /// starts from a clone of it.
    /// </summary>
    private AppSettings _working;
    private readonly AuthenticationService? _authentication;
    /// <summary>
    /// Recorder supplied by the host. When present, preview runs on it and this view does not
    /// dispose it.
    /// </summary>
    private readonly CaptureRecorder? _sharedRecorder;
    /// <summary>
    /// Recorder created lazily by `PreviewRecorder` only when no shared one exists; `OnUnloaded`
    /// disposes it.
    /// </summary>
    private CaptureRecorder? _ownedPreviewRecorder;
    /// <summary>
    /// Allows one preview start/stop sequence at a time, so overlapping async handlers cannot
    /// interleave stop and start calls on the recorder.
    /// </summary>
    private readonly SemaphoreSlim _previewGate = new(1, 1);
    /// <summary>
    /// Drives the level meter and status text of the microphone preview.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _previewMeterTimer;
    /// <summary>
    /// Cancelled in `OnUnloaded`. Async work checks it so that results arriving after unload
    /// neither touch the UI nor start new work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Button whose preview is running or connecting. Its `Tag` is a `MicrophoneAudioRoute` for
    /// routed previews and null for the main microphone button.
    /// </summary>
    private Button? _previewButton;
    private bool _previewActive;
    /// <summary>
    /// Used with `_previewLastSignalUtc` to decide whether the preview is hearing anything; default
    /// means no signal seen yet.
    /// </summary>
    private DateTime _previewStartedUtc;
    private DateTime _previewLastSignalUtc;
    /// <summary>
    /// Makes `OnLoaded` run its setup once even if `Loaded` is raised again.
    /// </summary>
    private bool _loaded;
    private bool _refreshingAccount;
    /// <summary>
    /// Set by `ShowAccountOnly`. It skips device enumeration in `OnLoaded` and pins the page title
    /// to the account page.
    /// </summary>
    private bool _accountOnly;
    /// <summary>
    /// Editable clones of the routes shared with `RoutingEditor`. They are copied into drafts by
    /// `CollectDraft` and compared positionally by `Equivalent`.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ApplicationAudioRoute> _applicationRoutes = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<MicrophoneAudioRoute> _microphoneRoutes = new();
    /// <summary>
    /// Save-replay hotkey; required, so it falls back to a default in the constructor and cannot be
    /// cleared.
    /// </summary>
    private string _capturedHotkey = null!;
    private OverlayWindow? _placementOverlay;
    /// <summary>
    /// Settings snapshot taken when placement starts. Cancelling restores overlay mode, scale and
    /// preview position from it.
    /// </summary>
    private AppSettings? _placementSnapshot;
    /// <summary>
    /// True while `ClosePlacementOverlay` closes the window itself, so `OnPlacementOverlayClosed`
    /// does not treat that close as the user dismissing it.
    /// </summary>
    private bool _closingPlacementOverlay;
    /// <summary>
    /// Creates a publication service on demand. It is null when no authentication exists, which
    /// leaves YouTube status unchecked.
    /// </summary>
    private readonly Func<IYouTubePublicationService>? _youtubeAccountServiceFactory;
    /// <summary>
    /// Opens the YouTube connection URL; it can be injected through the internal constructor
    /// instead of launching a shell process.
    /// </summary>
    private readonly Action<string> _openYouTubeConnection;
    private Window? _youtubeAccountWindow;
    private CancellationTokenSource? _youtubeAccountRefresh;
    /// <summary>
    /// User id the cached YouTube access belongs to. A different current user invalidates
    /// `_youtubeAccountAccess` and `_youtubeAccountError`.
    /// </summary>
    private string? _youtubeAccountUserId;
    private YouTubePublicationAccess? _youtubeAccountAccess;
    private string? _youtubeAccountError;
    /// <summary>
    /// Incremented on every refresh start and cancellation. A refresh only applies its result if
    /// the number it captured is still current.
    /// </summary>
    private long _youtubeAccountGeneration;
    private bool _youtubeAccountRefreshing;

    /// <summary>
    /// Public entry point; passing nulls makes the internal constructor pick the default YouTube
    /// service factory and shell-based URL opener.
    /// </summary>
    public SettingsView(AppSettings settings, FfmpegService ffmpeg,
                        AuthenticationService? authentication = null,
                        CaptureRecorder? recorder = null)
        : this(settings, ffmpeg, authentication, recorder, null, null)
    {
    }

    internal SettingsView(
        AppSettings settings,
        FfmpegService ffmpeg,
        AuthenticationService? authentication,
        CaptureRecorder? recorder,
        Func<IYouTubePublicationService>? youtubeAccountServiceFactory,
        Action<string>? openYouTubeConnection)
    {
        // Two separate clones: edits never touch the caller's instance, and `_original` stays
        // fixed for `HasUnsavedChanges`.
        _original = settings.Clone();
        _working = settings.Clone();
        _authentication = authentication;
        _sharedRecorder = recorder;
        // The default factory exists only with an authentication service, since the publication
        // service is built from it.
        _youtubeAccountServiceFactory = youtubeAccountServiceFactory ?? (authentication is null
            ? null
            : () => new YouTubePublicationService(authentication));
        // `UseShellExecute` makes the system open the URL with the default handler instead of
        // trying to run it as an executable.
        _openYouTubeConnection = openYouTubeConnection ?? (url => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }));
        // These handlers are removed again in `OnUnloaded`.
        if (_authentication is not null)
        {
            _authentication.SubscriptionChanged += AuthenticationSubscriptionChanged;
            _authentication.AuthenticationStateChanged += AccountAuthenticationStateChanged;
        }
        // A stored hotkey that fails to parse is replaced by `Ctrl+Alt+F10`; a valid one is
        // re-rendered through the parser's `ToString` so comparisons later use one canonical
        // spelling.
        _capturedHotkey = HotkeyService.TryParse(_working.Hotkey, out var parsedHotkey)
            ? parsedHotkey!.ToString()
            : "Ctrl+Alt+F10";
        // An unparsable or missing pause/resume hotkey becomes empty, which means unassigned.
        _capturedPauseResumeHotkey = NormalizeOptionalHotkey(_working.PauseResumeHotkey);
        // An invalid screenshot shortcut falls back to `PrintScreen`.
        _capturedScreenshotHotkey = ScreenshotShortcut.TryParse(_working.ScreenshotHotkey, out var screenshotShortcut)
            ? screenshotShortcut!.Text
            : "PrintScreen";
        // Named controls exist only after `InitializeComponent`, so every control assignment below
        // must follow it.
        InitializeComponent();
        // Ticks every 80 ms at Background priority on this view's dispatcher;
        // `SetMicrophonePreviewAsync` stops and restarts it around each preview change.
        _previewMeterTimer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(80),
            System.Windows.Threading.DispatcherPriority.Background,
            delegate { UpdateMicrophonePreviewLevel(); },
            Dispatcher);
        // Buffer lengths are selected by index. The same five-value array is repeated in
        // `UpdateBufferEstimate` and `CollectDraft` and must stay identical in all three places.
        BufferBox.ItemsSource = new[] { 5, 15, 30, 45, 60 }.Select(value => $"{value} минут");
        // A stored value outside the list gives index -1 and no selection. `CollectDraft` then
        // clamps the index to 0, so for example a stored 20 minutes would be saved as 5.
        BufferBox.SelectedIndex = Array.IndexOf(new[] { 5, 15, 30, 45, 60 }, _working.BufferMinutes);
        QualityBox.ItemsSource = new[]
        {
            new Choice<RecordingQuality>("Экономное", RecordingQuality.Economy),
            new Choice<RecordingQuality>("Стандартное", RecordingQuality.Standard),
            new Choice<RecordingQuality>("Высокое", RecordingQuality.High)
        };
        // With `Value` as the value path, `SelectedValue` reads and writes the enum directly
        // instead of the `Choice` wrapper.
        QualityBox.SelectedValuePath = nameof(Choice<RecordingQuality>.Value);
        QualityBox.SelectedValue = _working.Quality;
        ResolutionBox.ItemsSource = new[]
        {
            new Choice<RecordingResolution>("720p", RecordingResolution.P720),
            new Choice<RecordingResolution>("1080p", RecordingResolution.P1080),
            new Choice<RecordingResolution>("Исходное", RecordingResolution.Source)
        };
        ResolutionBox.SelectedValuePath = nameof(Choice<RecordingResolution>.Value);
        ResolutionBox.SelectedValue = _working.Resolution;
        FpsBox.ItemsSource = new[] { "30 FPS", "60 FPS" };
        // Any stored rate other than 60 is shown as 30 FPS.
        FpsBox.SelectedIndex = _working.FramesPerSecond == 60 ? 1 : 0;
        LowResourceModeCheck.IsChecked = _working.LowResourceMode;
        // Shown in the current culture, for example "12,5" on a comma culture. `TryParseGigabytes`
        // accepts either separator when reading it back.
        MaxBufferGigabytesBox.Text = _working.MaxBufferGigabytes.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        SaveFolderBox.Text = _working.SaveFolder;
        // Shows "Не назначено" for an empty pause/resume hotkey.
        RefreshRecordingHotkeyControls();
        ScreenshotFolderBox.Text = _working.ScreenshotFolder;
        ScreenshotHotkeyCaptureBox.Content = _capturedScreenshotHotkey;
        ScreenshotQualityBox.ItemsSource = new[]
        {
            new Choice<ScreenshotQuality>("Сжатое", ScreenshotQuality.Compressed),
            new Choice<ScreenshotQuality>("Нормальное", ScreenshotQuality.Normal),
            new Choice<ScreenshotQuality>("Исходник", ScreenshotQuality.Original)
        };
        ScreenshotQualityBox.SelectedValue = _working.ScreenshotQuality;
        SystemAudioCheck.IsChecked = _working.CaptureSystemAudio;
        MicrophoneCheck.IsChecked = _working.CaptureMicrophone;
        NoiseSuppressionCheck.IsChecked = _working.SuppressMicrophoneNoise;
        SeparateAudioTracksCheck.IsChecked = _working.SeparateAudioTracks;
        SystemVolumeSlider.Value = _working.SystemAudioVolumePercent;
        MicrophoneVolumeSlider.Value = _working.MicrophoneVolumePercent;
        // Routes are cloned so edits in the routing editor change only these collections until a
        // draft copies them.
        foreach (var route in _working.ApplicationAudioRoutes)
            _applicationRoutes.Add(route.Clone());
        foreach (var route in _working.MicrophoneAudioRoutes)
            _microphoneRoutes.Add(route.Clone());
        // Must run after both route collections are filled, because the editor is initialized with
        // them.
        InitializeAudioRouting();
        AudioBitrateBox.ItemsSource = AppSettings.AudioBitrateChoices;
        // `SelectedItem` matches the boxed bitrate by value among `AudioBitrateChoices`; an
        // unlisted bitrate leaves nothing selected, and `CollectDraft` then keeps `_working`'s
        // value.
        AudioBitrateBox.SelectedItem = _working.AudioBitrateKbps;
        AutostartCheck.IsChecked = _working.StartWithWindows;
        OverlayEnabledCheck.IsChecked = _working.OverlayEnabled;
        OverlayModeBox.ItemsSource = new[]
        {
            new Choice<OverlayDisplayMode>("Прогресс буфера", OverlayDisplayMode.ProgressPercent),
            new Choice<OverlayDisplayMode>("Время буфера", OverlayDisplayMode.TimeRemaining)
        };
        OverlayModeBox.SelectedValuePath = nameof(Choice<OverlayDisplayMode>.Value);
        OverlayModeBox.SelectedValue = _working.OverlayMode;
        OverlayScaleSlider.Value = _working.OverlayScale;
        UpdateOverlayScaleText();
        // Monitors and audio devices are not known yet; `OnLoaded` fills them and repeats this
        // preview once layout exists.
        UpdateOverlayPositionPreview(_working.OverlayLeft, _working.OverlayTop);
        UpdateBufferEstimate();
        UpdateAccountState();
    }

    /// <summary>
    /// The last committed settings (or the initial clone), not the live control values; read it
    /// after `Saved`.
    /// </summary>
    public AppSettings Settings => _working;
    public event EventHandler? Saved;
    public event EventHandler? BackRequested;
    public event EventHandler? DiscardRequested;
    public event Action<bool>? OverlayPlacementChanged;
    /// <summary>
    /// Builds an unvalidated draft, so invalid input such as an empty folder still counts as a
    /// change instead of throwing.
    /// </summary>
    public bool HasUnsavedChanges => !Equivalent(_original, CollectDraft(false));

    /// <summary>
    /// Canonical text of a parsable hotkey, or empty when the text is null or unparsable.
    /// </summary>
    private static string NormalizeOptionalHotkey(string? text)
        => HotkeyService.TryParse(text, out var hotkey) ? hotkey!.ToString() : string.Empty;

    private static string DisplayHotkey(string? text)
        => string.IsNullOrEmpty(text) ? "Не назначено" : text;

    /// <summary>
    /// Buttons tagged "pause-resume" address the pause box; any other sender, including untagged
    /// ones, addresses the save-replay box.
    /// </summary>
    private ToggleButton RecordingHotkeyBox(object sender)
        => (sender as FrameworkElement)?.Tag is string tag && tag == "pause-resume"
            ? PauseResumeHotkeyCaptureBox
            : HotkeyCaptureBox;

    private string? CapturedHotkey(ToggleButton box)
        => box == PauseResumeHotkeyCaptureBox ? _capturedPauseResumeHotkey : _capturedHotkey;

    /// <summary>
    /// Stores the captured text in the field matching the box and redraws both boxes, since the
    /// clear button depends on the pause value.
    /// </summary>
    private void SetCapturedHotkey(ToggleButton box, string text)
    {
        if (box == PauseResumeHotkeyCaptureBox)
            _capturedPauseResumeHotkey = text;
        else
            _capturedHotkey = text;
        RefreshRecordingHotkeyControls();
    }

    private void RefreshRecordingHotkeyControls()
    {
        HotkeyCaptureBox.Content = DisplayHotkey(_capturedHotkey);
        PauseResumeHotkeyCaptureBox.Content = DisplayHotkey(_capturedPauseResumeHotkey);
        PauseResumeHotkeyClearButton.IsEnabled = !string.IsNullOrEmpty(_capturedPauseResumeHotkey);
    }

    /// <summary>
    /// Finishing first restores the label of whichever box was capturing, so switching boxes never
    /// leaves the other stuck on the prompt.
    /// </summary>
    private void BeginHotkeyCapture(object sender, RoutedEventArgs e)
    {
        FinishHotkeyCapture();
        var box = RecordingHotkeyBox(sender);
        _recordingHotkeyCapture = box;
        box.IsChecked = true;
        box.Content = "Нажмите клавишу или сочетание…";
        Keyboard.Focus(box);
    }

    /// <summary>
    /// Only the box in capture mode reacts. Alt combinations arrive as `Key.System`, with the real
    /// key in `SystemKey`; for example Alt+F4 is read as F4 with the Alt modifier.
    /// </summary>
    private void CaptureHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        if (!ReferenceEquals(_recordingHotkeyCapture, sender)) return;
        // Marking the event handled stops the pressed keys from also operating the focused toggle.
        e.Handled = true;
        CaptureRecordingHotkey(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers);
    }

    /// <summary>
    /// Escape cancels and keeps the previous value. A modifier alone only updates the prompt. Any
    /// other key is turned into text and parsed. Example: Ctrl and Shift held while pressing S
    /// gives "Ctrl+Shift+S", which is stored in canonical form if the parser accepts it. A rejected
    /// combination keeps capture open with an error prompt.
    /// </summary>
    private void CaptureRecordingHotkey(Key key, ModifierKeys modifiers)
    {
        var box = _recordingHotkeyCapture;
        if (box is null) return;
        if (key == Key.Escape)
        {
            FinishHotkeyCapture();
            return;
        }
        if (IsModifierKey(key))
        {
            var modifierText = FormatModifiers(modifiers);
            box.Content = string.IsNullOrEmpty(modifierText) ? "Нажмите клавишу или сочетание…" : modifierText + "+…";
            return;
        }
        // A key with no virtual-key mapping gives 0 and an empty key name; whether that is
        // accepted is left to `HotkeyService.TryParse`.
        int virtualKey = KeyInterop.VirtualKeyFromKey(key);
        string keyName = virtualKey > 0 ? ((Forms.Keys)virtualKey).ToString() : string.Empty;
        var text = modifiers == ModifierKeys.None ? keyName : FormatModifiers(modifiers) + "+" + keyName;
        if (!HotkeyService.TryParse(text, out var hotkey))
        {
            box.Content = "Эта клавиша или сочетание не поддерживается";
            return;
        }
        // Capture is cleared before storing so the refresh shows the new value rather than the
        // prompt.
        _recordingHotkeyCapture = null;
        box.IsChecked = false;
        SetCapturedHotkey(box, hotkey!.ToString());
    }

    /// <summary>
    /// Losing focus ends capture without changing the value.
    /// </summary>
    private void HotkeyCaptureLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (ReferenceEquals(_recordingHotkeyCapture, sender))
            FinishHotkeyCapture();
    }

    private void FinishHotkeyCapture()
    {
        var box = _recordingHotkeyCapture;
        if (box is null) return;
        _recordingHotkeyCapture = null;
        box.IsChecked = false;
        box.Content = DisplayHotkey(CapturedHotkey(box));
    }

    /// <summary>
    /// The save-replay hotkey is required by `ValidateHotkeys`, so only the pause/resume hotkey can
    /// be cleared.
    /// </summary>
    private void ClearRecordingHotkey(object sender, RoutedEventArgs e)
    {
        var box = RecordingHotkeyBox(sender);
        if (box == HotkeyCaptureBox) return;
        FinishHotkeyCapture();
        SetCapturedHotkey(box, string.Empty);
    }

    /// <summary>
    /// A second click during capture acts as cancel and restores the shown shortcut.
    /// </summary>
    private void BeginScreenshotHotkeyCapture(object sender, RoutedEventArgs e)
    {
        if (_capturingScreenshotHotkey)
        {
            FinishScreenshotHotkeyCapture();
            return;
        }
        _capturingScreenshotHotkey = true;
        ScreenshotHotkeyCaptureBox.IsChecked = true;
        ScreenshotHotkeyCaptureBox.Content = "Зажмите от одной до трёх клавиш…";
        Keyboard.Focus(ScreenshotHotkeyCaptureBox);
    }

    /// <summary>
    /// Auto-repeat events are swallowed but not counted, so holding a key does not re-add it.
    /// </summary>
    private void CaptureScreenshotHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        if (!_capturingScreenshotHotkey) return;
        e.Handled = true;
        if (!e.IsRepeat)
            CaptureScreenshotKey(GetScreenshotKey(e), true);
    }

    private void CaptureScreenshotHotkeyKeyUp(object sender, KeyEventArgs e)
    {
        if (!_capturingScreenshotHotkey) return;
        e.Handled = true;
        CaptureScreenshotKey(GetScreenshotKey(e), false);
    }

    private static Forms.Keys GetScreenshotKey(KeyEventArgs e)
        => (Forms.Keys)KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);

    /// <summary>
    /// A chord grows while keys go down and is evaluated when the first held key is released.
    /// Example: hold Ctrl, Shift and S, then release S; the set holds all three keys, and if
    /// `TryCreate` accepts it the shortcut is stored and capture ends. Holding four keys latches
    /// the too-long flag, and nothing is committed until all keys are up.
    /// </summary>
    private void CaptureScreenshotKey(Forms.Keys key, bool down)
    {
        if (down)
        {
            // Non-keyboard codes and keys already held are ignored; only a new key can change the
            // count.
            if (!ScreenshotShortcut.IsKeyboardKey(key) || !_screenshotKeys.Add(key)) return;
            _screenshotChordTooLong |= _screenshotKeys.Count > 3;
            ScreenshotHotkeyCaptureBox.Content = _screenshotChordTooLong
                ? "Отпустите клавиши и выберите до трёх"
                : "Отпустите клавиши для подтверждения";
            return;
        }
        // `PrintScreen` is added on release as well, so a `PrintScreen` that shows up only as a
        // key-up still becomes part of the chord.
        if (key == Forms.Keys.PrintScreen && _screenshotKeys.Add(key))
            _screenshotChordTooLong |= _screenshotKeys.Count > 3;
        // Releasing a key that was never recorded, such as one pressed before capture began, is
        // ignored.
        if (!_screenshotKeys.Contains(key)) return;
        if (!_screenshotChordTooLong && ScreenshotShortcut.TryCreate(_screenshotKeys, out var shortcut))
        {
            _capturedScreenshotHotkey = shortcut!.Text;
            FinishScreenshotHotkeyCapture();
            return;
        }
        // When the chord is rejected or too long, the released key is dropped and the remaining
        // held keys are evaluated again on the next release.
        _screenshotKeys.Remove(key);
        // Once every key is up, the too-long state is reset and the user can try a fresh chord.
        if (_screenshotKeys.Count == 0)
        {
            _screenshotChordTooLong = false;
            ScreenshotHotkeyCaptureBox.Content = "Зажмите от одной до трёх клавиш…";
        }
    }

    private void ScreenshotHotkeyCaptureLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_capturingScreenshotHotkey)
            FinishScreenshotHotkeyCapture();
    }

    /// <summary>
    /// Shows `_capturedScreenshotHotkey`, which is unchanged when capture ended without a valid
    /// chord.
    /// </summary>
    private void FinishScreenshotHotkeyCapture()
    {
        _capturingScreenshotHotkey = false;
        _screenshotKeys.Clear();
        _screenshotChordTooLong = false;
        ScreenshotHotkeyCaptureBox.IsChecked = false;
        ScreenshotHotkeyCaptureBox.Content = _capturedScreenshotHotkey;
    }

    /// <summary>
    /// Modifier presses keep recording-hotkey capture open instead of completing it.
    /// </summary>
    private static bool IsModifierKey(Key key)
        => key is Key.LWin or Key.RWin
            or Key.LeftShift or Key.RightShift
            or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt;

    /// <summary>
    /// Fixed order Ctrl, Alt, Shift, Win, so the same combination always yields the same text
    /// regardless of press order.
    /// </summary>
    private static string FormatModifiers(ModifierKeys modifiers)
    {
        var parts = new List<string>(4);
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        return string.Join("+", parts);
    }

    /// <summary>
    /// Returns true after validation succeeds and `Saved` is raised, and false after showing a
    /// warning. On failure `_working` is left as it was.
    /// </summary>
    public bool TryCommit()
    {
        try
        {
            // A running placement is finished first so its position lands in `_working` before the
            // draft is cloned from it.
            if (_placementOverlay is not null)
                CompleteOverlayPlacement();
            _working = CollectDraft(true);
            Saved?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception exception)
        {
            // Validation errors are user mistakes and are only shown; any other exception is also
            // reported.
            if (exception is not SettingsValidationException)
                ErrorReportService.Report("view-settings", exception);
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), exception.Message, "Проверьте настройки", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// `async void` event handler for `Loaded`; the `_loaded` guard makes the setup below run once.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        AttachYouTubeAccountWindow();
        // The YouTube check starts without being awaited so the rest of loading does not wait for
        // the network.
        if (AccountPage.IsVisible) _ = RefreshYouTubeAccountAsync();
        // Account-only mode has no capture controls, so monitor and device setup is skipped.
        if (_accountOnly)
        {
            await RefreshAccountStateAsync();
            return;
        }
        var monitors = MonitorService.GetMonitors();
        MonitorBox.ItemsSource = monitors;
        // Selection falls back from the saved device name (case-insensitive) to the primary
        // monitor, then to the first monitor. An empty list leaves nothing selected, which
        // `CollectDraft` rejects on save.
        MonitorBox.SelectedItem = monitors.FirstOrDefault(monitor => string.Equals(monitor.DeviceName, _working.MonitorDeviceName, StringComparison.OrdinalIgnoreCase))
            ?? monitors.FirstOrDefault(monitor => monitor.IsPrimary)
            ?? monitors.FirstOrDefault();
        try
        {
            // If enumeration throws, the box still gets a single Windows-default entry so the page
            // stays usable.
            ConfigureEndpointBox(SystemAudioBox, AudioEndpointService.ListRenderDevices(), _working.SystemAudioDevice);
        }
        catch
        {
            ConfigureEndpointBox(SystemAudioBox, new[] { new AudioEndpoint("default", "По умолчанию Windows") }, "default");
        }
        try
        {
            ConfigureEndpointBox(MicrophoneBox, AudioEndpointService.ListCaptureDevices(), _working.MicrophoneDevice);
        }
        catch
        {
            ConfigureEndpointBox(MicrophoneBox, new[] { new AudioEndpoint("default", "По умолчанию Windows") }, "default");
        }
        // Device boxes now exist, so enablement and the overlay preview can be computed with real
        // values.
        UpdateAudioState();
        UpdateLowResourceControls();
        UpdateOverlayPositionPreview(_working.OverlayLeft, _working.OverlayTop);
        await RefreshAccountStateAsync();
    }

    /// <summary>
    /// The lifetime token is cancelled first so pending account, preview and YouTube work stops and
    /// skips UI updates; exceptions during preview cleanup are discarded because the view is going
    /// away.
    /// </summary>
    private async void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _lifetime.Cancel();
        DetachYouTubeAccountWindow();
        if (_authentication is not null)
        {
            _authentication.SubscriptionChanged -= AuthenticationSubscriptionChanged;
            _authentication.AuthenticationStateChanged -= AccountAuthenticationStateChanged;
        }
        // Any placement window is closed without reverting the controls.
        ClosePlacementOverlay();
        try
        {
            await StopMicrophonePreviewAsync();
            if (_ownedPreviewRecorder is not null)
                await _ownedPreviewRecorder.DisposeAsync();
        }
        catch
        {
        }
    }

    private async void NavigateSettings(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string page })
        {
            ShowSettingsPage(page);
            // The account page re-fetches the subscription when opened after load. In account-only
            // mode that fetch already happens in `OnLoaded`.
            if (page == "account" && _loaded && !_accountOnly)
                await RefreshAccountStateAsync();
        }
    }

    /// <summary>
    /// Hides the account entry and replaces the background with a solid brush for hosting inside
    /// another surface.
    /// </summary>
    internal void ShowEmbeddedSettings()
    {
        AccountNav.Visibility = System.Windows.Visibility.Collapsed;
        SettingsContent.Margin = new Thickness(0);
        var surface = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x10, 0x13, 0x10));
        Background = surface;
        SettingsRoot.Background = surface;
    }

    /// <summary>
    /// `_accountOnly` is set before showing the page so the title logic already sees it. The
    /// navigation, header and footer rows are collapsed to zero size so only the account content
    /// remains.
    /// </summary>
    internal void ShowAccountOnly()
    {
        _accountOnly = true;
        ShowSettingsPage("account");
        SettingsNavigation.Visibility = System.Windows.Visibility.Collapsed;
        SettingsNavigationColumn.Width = new GridLength(0);
        SettingsContent.Margin = new Thickness(0);
        SettingsHeader.Visibility = System.Windows.Visibility.Collapsed;
        SettingsHeaderRow.Height = new GridLength(0);
        SettingsSaveActions.Visibility = System.Windows.Visibility.Collapsed;
        SettingsFooterRow.Height = new GridLength(0);
        Background = System.Windows.Media.Brushes.Transparent;
        SettingsRoot.Background = System.Windows.Media.Brushes.Transparent;
    }

    internal void ShowAudioSettings()
    {
        ShowSettingsPage("audio");
    }

    internal void ShowVideoSettings()
    {
        ShowSettingsPage("video");
    }

    /// <summary>
    /// Shows exactly one page and checks its navigation button. Names not in the list fall back to
    /// the general navigation and title.
    /// </summary>
    private void ShowSettingsPage(string page)
    {
        // Returns while XAML is still being built, since navigation `Checked` events can fire
        // before the pages exist.
        if (GeneralPage is null) return;
        // Leaving the audio page stops any running microphone preview.
        if (page != "audio" && _previewButton is not null) _ = StopMicrophonePreviewAsync();
        GeneralPage.Visibility = page == "general" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ScreenshotsPage.Visibility = page == "screenshots" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        VideoPage.Visibility = page == "video" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        AudioPage.Visibility = page == "audio" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        OverlayPage.Visibility = page == "overlay" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        AccountPage.Visibility = page == "account" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        var navigation = page switch
        {
            "video" => VideoNav,
            "audio" => AudioNav,
            "screenshots" => ScreenshotsNav,
            "overlay" => OverlayNav,
            "account" => AccountNav,
            _ => GeneralNav
        };
        // Setting the check only when it differs avoids redundant change notifications from the
        // navigation button.
        if (navigation.IsChecked != true)
            navigation.IsChecked = true;

        var (title, subtitle) = page switch
        {
            "video" => ("Видео", "Качество и длительность записи"),
            "screenshots" => ("Скриншоты", "Папка, качество и горячая клавиша"),
            "audio" => ("Звук", "Что будет слышно в записи"),
            "overlay" => ("Оверлей", "Индикатор записи поверх игры"),
            "account" => ("Аккаунт", "Публикация видео"),
            _ => ("Основное", "Сохранение и запуск")
        };
        PageSubtitle.Text = subtitle;
        // Account-only mode keeps the account title whatever page name was passed.
        PageTitle.Text = _accountOnly ? "Аккаунт" : title;
    }

    /// <summary>
    /// A running placement is cancelled with its appearance reverted before the host is told to
    /// leave.
    /// </summary>
    private void Back(object sender, RoutedEventArgs e)
    {
        if (_placementOverlay is not null) CancelOverlayPlacement(true);
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CancelChanges(object sender, RoutedEventArgs e)
    {
        if (_placementOverlay is not null) CancelOverlayPlacement(true);
        DiscardRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Save(object sender, RoutedEventArgs e) => TryCommit();

    /// <summary>
    /// Starts in the current folder when it exists, otherwise in the user's Videos folder.
    /// Cancelling the dialog leaves the text unchanged; validation happens only on save.
    /// </summary>
    private void ChooseFolder(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Папка для видео RalvaRel",
            SelectedPath = Directory.Exists(SaveFolderBox.Text) ? SaveFolderBox.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog() == Forms.DialogResult.OK)
            SaveFolderBox.Text = dialog.SelectedPath;
    }

    /// <summary>
    /// Same as the video folder chooser, but defaults to the user's Pictures folder.
    /// </summary>
    private void ChooseScreenshotFolder(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Папка для скриншотов RalvaRel",
            SelectedPath = Directory.Exists(ScreenshotFolderBox.Text) ? ScreenshotFolderBox.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog() == Forms.DialogResult.OK)
            ScreenshotFolderBox.Text = dialog.SelectedPath;
    }

    /// <summary>
    /// Works as a toggle: the first press opens a movable overlay window, and a second press
    /// accepts its position.
    /// </summary>
    private void PlaceOverlay(object sender, RoutedEventArgs e)
    {
        if (_placementOverlay is not null)
        {
            CompleteOverlayPlacement();
            return;
        }

        // The draft reflects unsaved mode and scale choices. `OverlayEnabled` is forced on so the
        // placement window shows even when the overlay is disabled.
        var draft = CollectDraft(false);
        draft.OverlayEnabled = true;
        // The snapshot lets cancel restore the mode and scale that were set before placement
        // began.
        _placementSnapshot = draft.Clone();
        _placementOverlay = new OverlayWindow(draft, true) { Owner = Window.GetWindow(this) };
        _placementOverlay.PlacementAccepted += OnOverlayPlacementAccepted;
        _placementOverlay.PlacementCanceled += OnOverlayPlacementCanceled;
        // All five handlers are removed in `ClosePlacementOverlay` before the window is closed.
        _placementOverlay.LocationChanged += OnPlacementOverlayPositionChanged;
        _placementOverlay.SizeChanged += OnPlacementOverlaySizeChanged;
        _placementOverlay.Closed += OnPlacementOverlayClosed;
        _placementOverlay.Show();
        OverlayPlacementChanged?.Invoke(true);
        _placementOverlay.UpdatePlacementAppearance(draft.OverlayMode, draft.OverlayScale);
        // Deferred to Loaded priority so the window has been measured and `ActualWidth` and
        // `ActualHeight` are non-zero for the preview.
        Dispatcher.BeginInvoke(UpdatePlacementPreview, System.Windows.Threading.DispatcherPriority.Loaded);
        SetOverlayPlacementUi(true);
        // Gives focus back to the settings window so the Done and Cancel buttons work without
        // clicking the overlay first.
        Window.GetWindow(this)?.Activate();
    }

    private void CancelOverlayPlacement(object sender, RoutedEventArgs e) => CancelOverlayPlacement(true);

    /// <summary>
    /// `CapturePlacement` makes the window settle its selected position and scale. These go
    /// straight into `_working`, mark the position as user-set, and are reflected in the slider and
    /// the mini-map before the window closes.
    /// </summary>
    private void CompleteOverlayPlacement()
    {
        if (_placementOverlay is null) return;
        _placementOverlay.CapturePlacement();
        _working.OverlayLeft = _placementOverlay.SelectedLeft;
        _working.OverlayTop = _placementOverlay.SelectedTop;
        _working.OverlayScale = _placementOverlay.SelectedScale;
        _working.OverlayPositionSet = true;
        OverlayScaleSlider.Value = _placementOverlay.SelectedScale;
        UpdateOverlayPositionPreview(
            _working.OverlayLeft,
            _working.OverlayTop,
            _placementOverlay.ActualWidth,
            _placementOverlay.ActualHeight);
        ClosePlacementOverlay();
    }

    /// <summary>
    /// Only the controls are restored; `_working` was never changed during placement, so its
    /// position stays as it was.
    /// </summary>
    private void CancelOverlayPlacement(bool revertAppearance)
    {
        if (revertAppearance && _placementSnapshot is not null)
        {
            OverlayModeBox.SelectedValue = _placementSnapshot.OverlayMode;
            OverlayScaleSlider.Value = _placementSnapshot.OverlayScale;
            UpdateOverlayPositionPreview(_placementSnapshot.OverlayLeft, _placementSnapshot.OverlayTop);
        }
        ClosePlacementOverlay();
    }

    /// <summary>
    /// Handlers are detached and the field cleared before `Close`, so a closed window cannot call
    /// back into this view. The flag additionally marks the close as self-initiated. The host is
    /// notified and the button state reset even if no window was open.
    /// </summary>
    private void ClosePlacementOverlay()
    {
        if (_placementOverlay is not null)
        {
            var overlay = _placementOverlay;
            _closingPlacementOverlay = true;
            overlay.PlacementAccepted -= OnOverlayPlacementAccepted;
            overlay.PlacementCanceled -= OnOverlayPlacementCanceled;
            overlay.LocationChanged -= OnPlacementOverlayPositionChanged;
            overlay.SizeChanged -= OnPlacementOverlaySizeChanged;
            overlay.Closed -= OnPlacementOverlayClosed;
            _placementOverlay = null;
            if (overlay.IsVisible) overlay.Close();
            _closingPlacementOverlay = false;
            OverlayPlacementChanged?.Invoke(false);
        }
        _placementSnapshot = null;
        SetOverlayPlacementUi(false);
    }

    private void OnOverlayPlacementAccepted(object? sender, EventArgs e) => CompleteOverlayPlacement();
    private void OnOverlayPlacementCanceled(object? sender, EventArgs e) => CancelOverlayPlacement(revertAppearance: true);
    /// <summary>
    /// Runs when the overlay window closes on its own: placement ends without applying or
    /// reverting, and the preview returns to the saved position.
    /// </summary>
    private void OnPlacementOverlayClosed(object? sender, EventArgs e)
    {
        if (_closingPlacementOverlay) return;
        _placementOverlay = null;
        _placementSnapshot = null;
        OverlayPlacementChanged?.Invoke(false);
        UpdateOverlayPositionPreview(_working.OverlayLeft, _working.OverlayTop);
        SetOverlayPlacementUi(false);
    }

    private void OnPlacementOverlayPositionChanged(object? sender, EventArgs e)
    {
        UpdatePlacementPreview();
    }

    private void OnPlacementOverlaySizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdatePlacementPreview();
    }

    /// <summary>
    /// Follows the overlay window live while it is dragged or resized.
    /// </summary>
    private void UpdatePlacementPreview()
    {
        if (_placementOverlay is null) return;
        UpdateOverlayPositionPreview(
            _placementOverlay.Left,
            _placementOverlay.Top,
            _placementOverlay.ActualWidth,
            _placementOverlay.ActualHeight);
    }

    /// <summary>
    /// Maps the overlay's center onto the preview canvas as a fraction of the virtual screen and
    /// labels the rough region. If no size is known, it is estimated from the mode at the current
    /// scale, clamped to 0.6–2.0.
    /// </summary>
    private void UpdateOverlayPositionPreview(double left, double top, double overlayWidth = 0, double overlayHeight = 0)
    {
        // Returns while XAML is still loading, because slider and selection events can arrive
        // before the preview elements exist.
        if (OverlayPositionPreviewSurface is null
            || OverlayPositionPreviewMarker is null
            || OverlayPositionPreviewText is null) return;
        double screenWidth = Math.Max(1.0, SystemParameters.VirtualScreenWidth);
        double screenHeight = Math.Max(1.0, SystemParameters.VirtualScreenHeight);
        double scale = Math.Clamp(OverlayScaleSlider?.Value ?? _working.OverlayScale, 0.6, 2.0);
        bool timeMode = OverlayModeBox?.SelectedValue is OverlayDisplayMode mode && mode == OverlayDisplayMode.TimeRemaining;
        overlayWidth = overlayWidth > 0 ? overlayWidth : (timeMode ? 267.0 : 311.0) * scale;
        overlayHeight = overlayHeight > 0 ? overlayHeight : (timeMode ? 60.0 : 86.0) * scale;
        // Without a saved position, the default top-right spot is assumed: 24 units inside the
        // work area's right and top edges.
        if (!_working.OverlayPositionSet && _placementOverlay is null)
        {
            left = SystemParameters.WorkArea.Right - overlayWidth - 24;
            top = SystemParameters.WorkArea.Top + 24;
        }

        // Example: virtual screen 1920×1080 at 0,0, progress mode, scale 1, no saved position. The
        // overlay is 311×86 at left 1585 and top 24, so its center is 1740.5, 67, giving x ≈ 0.91
        // and y ≈ 0.06 and the label "Справа сверху".
        double x = Math.Clamp((left + overlayWidth / 2 - SystemParameters.VirtualScreenLeft) / screenWidth, 0, 1);
        double y = Math.Clamp((top + overlayHeight / 2 - SystemParameters.VirtualScreenTop) / screenHeight, 0, 1);
        double markerLeft = x * OverlayPositionPreviewSurface.Width - OverlayPositionPreviewMarker.Width / 2;
        double markerTop = y * OverlayPositionPreviewSurface.Height - OverlayPositionPreviewMarker.Height / 2;
        // The marker is kept 3 units inside the canvas so it stays fully visible even at a screen
        // edge.
        Canvas.SetLeft(OverlayPositionPreviewMarker, Math.Clamp(markerLeft, 3, OverlayPositionPreviewSurface.Width - OverlayPositionPreviewMarker.Width - 3));
        Canvas.SetTop(OverlayPositionPreviewMarker, Math.Clamp(markerTop, 3, OverlayPositionPreviewSurface.Height - OverlayPositionPreviewMarker.Height - 3));

        // Thirds split at 0.34 and 0.66; only the exact middle in both directions gets the single
        // "center of screen" label.
        string horizontal = x < 0.34 ? "Слева" : x > 0.66 ? "Справа" : "По центру";
        string vertical = y < 0.34 ? "сверху" : y > 0.66 ? "снизу" : "по центру";
        OverlayPositionPreviewText.Text = horizontal == "По центру" && vertical == "по центру"
            ? "По центру экрана"
            : $"{horizontal} {vertical.ToLowerInvariant()}";
    }

    private void SetOverlayPlacementUi(bool active)
    {
        // Returns before XAML has built the buttons.
        if (PlaceOverlayButton is null) return;
        OverlayPlacementHint.Visibility = active ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        CancelOverlayPlacementButton.Visibility = active ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PlaceOverlayButton.Content = active ? "Готово" : "Разместить";
        // The Done state uses the primary button style and the idle state the secondary one.
        PlaceOverlayButton.Style = (System.Windows.Style)FindResource(active ? "SettingsButton" : "SettingsSecondaryButton");
    }

    /// <summary>
    /// Without an authentication service, this only opens the website from settings. Signed in, it
    /// opens the profile page; otherwise it runs the interactive sign-in and redraws. Both buttons
    /// are disabled during the call and re-enabled in `finally`.
    /// </summary>
    private async void OpenAccount(object sender, RoutedEventArgs e)
    {
        if (_authentication is null)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_working.WebsiteBaseUrl) { UseShellExecute = true });
            return;
        }
        try
        {
            AccountActionButton.IsEnabled = false;
            AccountLogoutButton.IsEnabled = false;
            if (_authentication.IsAuthenticated)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_authentication.WebsiteBaseUrl.TrimEnd('/') + "/profile") { UseShellExecute = true });
            }
            else
            {
                await _authentication.EnsureInteractiveAuthenticationAsync(System.Windows.Window.GetWindow(this));
                UpdateAccountState();
            }
        }
        catch (AuthenticationRequiredException)
        {
            UpdateAccountState();
        }
        catch (Exception exception)
        {
            ErrorReportService.Report("view-settings", exception);
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), exception.Message, "RalvaRel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            AccountActionButton.IsEnabled = true;
            AccountLogoutButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Needs a signed-in user and an explicit Yes. No is the default answer, so pressing Enter does
    /// not log out.
    /// </summary>
    private async void LogoutAccount(object sender, RoutedEventArgs e)
    {
        if (_authentication?.IsAuthenticated != true) return;
        if (System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Выйти из аккаунта RalvaRel на этом компьютере?", "Выход из аккаунта", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            return;
        AccountActionButton.IsEnabled = false;
        AccountLogoutButton.IsEnabled = false;
        try
        {
            await _authentication.LogoutAsync(_lifetime.Token);
            UpdateAccountState();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            ErrorReportService.Report("view-settings", exception);
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), exception.Message, "RalvaRel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            AccountActionButton.IsEnabled = true;
            AccountLogoutButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Redraws the account card and plan features from the cached subscription without any network
    /// call. Example: signed in on a plan with cloud upload that is configured but whose billing
    /// ended in the past. `active` is false and `expiredCloudPlan` is true, so the status reads
    /// "Тариф «name» · срок истёк" and the cloud features show "Срок тарифа закончился". Local
    /// features are listed as available in every state.
    /// </summary>
    private void UpdateAccountState()
    {
        if (AccountStatusText is null) return;
        bool authenticated = _authentication?.IsAuthenticated == true;
        var subscription = _authentication?.CurrentSubscription;
        var plan = subscription?.Plan;
        bool active = HasActiveCloudPlan(subscription);
        // Expired means a cloud-capable, configured plan that `HasActiveCloudPlan` rejects because
        // of its end date.
        bool expiredCloudPlan = plan is { CloudUpload: true, IsConfigured: true } && !active;
        // The first failing condition, in this order, becomes the reason shown next to the
        // unavailable cloud features.
        var unavailableReason = !authenticated
            ? "Войдите в аккаунт"
            : plan is null
                ? "Не удалось подтвердить тариф"
                : !plan.CloudUpload
                    ? "Нужен активный тариф"
                    : !plan.IsConfigured
                        ? "Лимиты тарифа не настроены"
                        : "Срок тарифа закончился";
        // Falls back to a fixed label when signed out or when the nickname is blank.
        AccountNameText.Text = authenticated && !string.IsNullOrWhiteSpace(_authentication?.CurrentUser?.Nickname)
            ? _authentication.CurrentUser.Nickname
            : "portal.example";
        AccountStatusText.Text = !authenticated
            ? "Вход не выполнен"
            : plan is null
                ? "Получаем тариф…"
                : expiredCloudPlan
                    ? $"Тариф «{plan.Name}» · срок истёк"
                    : $"Тариф «{plan.Name}»";
        AccountDescriptionText.Text = !authenticated
            ? "Войдите, чтобы публиковать повторы"
            : plan is null
                ? "Не удалось получить лимиты тарифа"
                : expiredCloudPlan
                    ? "Срок тарифа закончился"
                    : BuildUsageSummary(subscription!);
        AccountActionButton.Content = authenticated ? "Открыть сайт" : "Войти через сайт";
        AccountLogoutButton.Visibility = authenticated ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PlanSummaryText.Text = !authenticated
            ? "Локальные функции доступны без входа. Для публикации войдите в аккаунт."
            : plan is null
                ? "Тариф не подтверждён. Облачные возможности пока недоступны."
                : expiredCloudPlan
                    ? "Срок тарифа закончился. Локальные функции продолжают работать."
                    : active
                        ? $"Возможности тарифа «{plan.Name}»."
                        : !plan.CloudUpload
                            ? "Локальные функции доступны. Для публикации нужен активный тариф."
                            : "Облачные лимиты тарифа ещё не настроены.";
        // The retention suffix is added only when the plan gives a retention period.
        var storage = active
            ? $"{BuildStorageSummary(subscription!)}{(plan!.RetentionDays is { } retentionDays ? $" · хранение до {retentionDays} дней" : string.Empty)}"
            : unavailableReason;
        PlanFeaturesList.ItemsSource = new[]
        {
            new PlanFeature("Запись видео", "Сохранение записей на компьютере", true),
            new PlanFeature("Скриншоты", "Сохранение снимков на компьютере", true),
            new PlanFeature("Редактор и экспорт MP4", "Монтаж и сохранение видеофайла", true),
            new PlanFeature("Публикация видео", active ? "Создание ссылки на видео" : unavailableReason, active),
            new PlanFeature("Публикация скриншотов", active ? "Ссылка на снимок или подборку" : unavailableReason, active),
            new PlanFeature("Облачное хранилище", storage, active)
        };
        // The signed-in user may have changed, so the YouTube card re-checks whose data it shows.
        UpdateYouTubeAccountIdentity();
    }

    /// <summary>
    /// A plan counts as active only if it allows cloud upload and is configured. A plan with id
    /// "trial" (case-insensitive) uses the trial end date, and a missing date counts as active.
    /// Other plans use the billing end date, and a missing date makes the lifted comparison false,
    /// so they count as inactive.
    /// </summary>
    private static bool HasActiveCloudPlan(RalvaRelSubscriptionState? subscription)
    {
        var plan = subscription?.Plan;
        if (plan is not { CloudUpload: true, IsConfigured: true }) return false;
        bool trial = string.Equals(plan.Id, "trial", StringComparison.OrdinalIgnoreCase);
        var endsAt = trial ? subscription!.Trial?.EndsAt : subscription!.Billing?.EndsAt;
        return trial ? endsAt is null || endsAt > DateTimeOffset.UtcNow : endsAt > DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Fetches the subscription when signed in and no fetch is running, then always redraws in
    /// `finally`. Signed-out users or a fetch already in flight get an immediate redraw only.
    /// </summary>
    private async Task RefreshAccountStateAsync()
    {
        if (_refreshingAccount || _authentication?.IsAuthenticated != true)
        {
            UpdateAccountState();
            return;
        }
        _refreshingAccount = true;
        try
        {
            await _authentication.RefreshSubscriptionAsync(_lifetime.Token);
        }
        catch (AuthenticationRequiredException)
        {
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Окно закрывается; проверку безопасно отменить.
        }
        catch (Exception exception) when (
            exception is HttpRequestException or RalvaRelApiException
                     or OperationCanceledException or System.Text.Json.JsonException)
        {
            ErrorReportService.Report("view-settings", exception);
            if (AccountDescriptionText is not null)
                AccountDescriptionText.Text = "Не удалось обновить лимиты: " + exception.Message;
        }
        finally
        {
            _refreshingAccount = false;
            UpdateAccountState();
        }
    }

    /// <summary>
    /// A sign-in or sign-out is handled like a subscription change.
    /// </summary>
    private void AccountAuthenticationStateChanged(object? sender, bool authenticated)
    {
        AuthenticationSubscriptionChanged(sender, EventArgs.Empty);
    }

    /// <summary>
    /// Service events may be raised off the UI thread, so the update is marshalled to the
    /// dispatcher and skipped once the view has unloaded.
    /// </summary>
    private void AuthenticationSubscriptionChanged(object? sender, EventArgs e)
    {
        void Update()
        {
            if (_lifetime.IsCancellationRequested) return;
            UpdateAccountState();
            if (_loaded && AccountPage.IsVisible) _ = RefreshYouTubeAccountAsync();
        }
        if (Dispatcher.CheckAccess()) Update();
        else Dispatcher.BeginInvoke(Update);
    }

    /// <summary>
    /// A video-count limit takes precedence over a storage limit. Example: 3 used, 1 reserved,
    /// limit 10, 6 remaining gives "В облаке: 4 из 10 видео · осталось 6".
    /// </summary>
    private static string BuildUsageSummary(RalvaRelSubscriptionState subscription)
    {
        var plan = subscription.Plan;
        if (!plan.CloudUpload)
            return "Локальная запись и экспорт MP4 доступны без ограничений";
        if (!plan.IsConfigured)
            return "Индивидуальные лимиты ещё не настроены";
        if (plan.VideoLimit is not null)
            return $"В облаке: {subscription.Usage.VideosUsed + subscription.Usage.VideosReserved} из {plan.VideoLimit} видео · осталось {subscription.Usage.VideosRemaining ?? 0}";
        if (plan.StorageLimitBytes is not null)
            return $"В облаке свободно {FormatBytes(subscription.Usage.StorageRemainingBytes ?? 0)} из {FormatBytes(plan.StorageLimitBytes.Value)}";
        return "Облачное пространство настроено по индивидуальным условиям";
    }

    /// <summary>
    /// Shorter variant for the storage feature row; with a storage limit it counts used plus
    /// reserved bytes.
    /// </summary>
    private static string BuildStorageSummary(RalvaRelSubscriptionState subscription)
    {
        var plan = subscription.Plan;
        if (!plan.CloudUpload)
            return "Лимит: только локальное хранение";
        if (plan.VideoLimit is not null)
            return $"Лимит: до {plan.VideoLimit} видео";
        if (plan.StorageLimitBytes is not null)
        {
            long used = subscription.Usage.StorageUsedBytes + subscription.Usage.StorageReservedBytes;
            return $"Облако: {FormatBytes(used)} из {FormatBytes(plan.StorageLimitBytes.Value)}";
        }
        return "Облако: индивидуальный объём";
    }

    /// <summary>
    /// Uses binary units and clamps negatives to 0. Example: 1,610,612,736 bytes gives "1.5 ГБ"
    /// (with the current culture's decimal separator), and 512 bytes gives "0.5 КБ".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        var value = Math.Max(0, bytes);
        return value >= 1_024L * 1_024 * 1_024
            ? $"{value / (1_024d * 1_024 * 1_024):0.#} ГБ"
            : value >= 1_024L * 1_024
                ? $"{value / (1_024d * 1_024):0.#} МБ"
                : $"{value / 1_024d:0.#} КБ";
    }

    /// <summary>
    /// Row model for `PlanFeaturesList`: a title, an explanation, and whether the feature is
    /// usable.
    /// </summary>
    private sealed record PlanFeature(string Title, string Detail, bool Available);

    private void UpdateAudioState(object? sender = null, RoutedEventArgs? e = null)
    {
        // Событие Checked может сработать до создания всех дочерних
        // элементов иерархии XAML; до этого момента переключать доступность нечего.
        if (SystemAudioBox is null || MicrophoneBox is null || NoiseSuppressionCheck is null
            || SeparateAudioDetails is null || MicrophonePreviewButton is null) return;
        // Separate-tracks mode hides the mixed system and microphone cards and shows the routing
        // editor details instead.
        bool separate = SeparateAudioTracksCheck.IsChecked == true;
        SystemAudioCard.Visibility = separate ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        MicrophoneCard.Visibility = separate ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        SystemAudioBox.IsEnabled = SystemAudioCheck.IsChecked == true;
        SystemVolumeSlider.IsEnabled = SystemAudioCheck.IsChecked == true;
        MicrophoneBox.IsEnabled = MicrophoneCheck.IsChecked == true;
        MicrophoneVolumeSlider.IsEnabled = MicrophoneCheck.IsChecked == true;
        MicrophonePreviewButton.IsEnabled = MicrophoneCheck.IsChecked == true;
        // In separate mode noise suppression applies to routed microphones, so it needs at least
        // one route; otherwise it follows the microphone checkbox.
        NoiseSuppressionCheck.IsEnabled = separate ? _microphoneRoutes.Count > 0 : MicrophoneCheck.IsChecked == true;
        SeparateAudioDetails.Visibility = separate ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Stops a preview that no longer matches the mode: the main-microphone preview in separate
        // mode, or a routed preview or a preview of an unchecked microphone in mixed mode.
        if (_previewButton is not null && ((separate && _previewButton == MicrophonePreviewButton)
            || (!separate && (_previewButton != MicrophonePreviewButton || MicrophoneCheck.IsChecked != true))))
            _ = StopMicrophonePreviewAsync();
        UpdateBufferEstimate(sender, e);
    }

    /// <summary>
    /// Updates both percent labels and pushes the new level into a running main-microphone preview.
    /// If the recorder rejects it, the preview is stopped.
    /// </summary>
    private async void AudioVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SystemVolumeText is not null && SystemVolumeSlider is not null)
            SystemVolumeText.Text = $"{SystemVolumeSlider.Value:0}%";
        if (MicrophoneVolumeText is not null && MicrophoneVolumeSlider is not null)
            MicrophoneVolumeText.Text = $"{MicrophoneVolumeSlider.Value:0}%";
        // The recorder check prevents `PreviewRecorder` from creating an owned recorder just to
        // adjust volume.
        if (_previewActive
            && _previewButton == MicrophonePreviewButton
            && (_sharedRecorder is not null || _ownedPreviewRecorder is not null)
            && MicrophoneVolumeSlider is not null)
        {
            try
            {
                await PreviewRecorder.SetMicrophonePreviewVolumeAsync((int)Math.Round(MicrophoneVolumeSlider.Value));
            }
            catch
            {
                await StopMicrophonePreviewAsync();
            }
        }
    }

    /// <summary>
    /// Prefers the host's recorder and creates an owned one on first use only when there is none.
    /// </summary>
    private CaptureRecorder PreviewRecorder => _sharedRecorder ?? (_ownedPreviewRecorder
        ??= new CaptureRecorder(null, false));

    /// <summary>
    /// Public so the host can silence the preview, for example before starting a real recording.
    /// </summary>
    public Task StopMicrophonePreviewAsync() => SetMicrophonePreviewAsync(null);

    /// <summary>
    /// Pressing the button of the running preview stops it; any other preview button switches the
    /// preview to that source.
    /// </summary>
    private async void ToggleMicrophonePreview(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        await SetMicrophonePreviewAsync(_previewActive && _previewButton == button ? null : button);
    }

    /// <summary>
    /// A new microphone selection restarts the main preview so it listens to the new device.
    /// </summary>
    private async void MicrophonePreviewSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_previewActive && _previewButton == MicrophonePreviewButton)
            await SetMicrophonePreviewAsync(MicrophonePreviewButton);
    }

    /// <summary>
    /// Changing noise suppression restarts whichever preview is running so the filter setting takes
    /// effect.
    /// </summary>
    private async void MicrophonePreviewFilterChanged(object sender, RoutedEventArgs e)
    {
        if (_previewActive && _previewButton is { } button)
            await SetMicrophonePreviewAsync(button);
    }

    /// <summary>
    /// Stops any current preview and, when `target` is set, starts a new one for it, all under
    /// `_previewGate`. The source is the route's device id, else the selected microphone, else
    /// "default"; the volume is the route's, else the slider's. The button stays disabled while
    /// connecting. `_previewButton` is set before the start so a failure can reset that button's
    /// label.
    /// </summary>
    private async Task SetMicrophonePreviewAsync(Button? target)
    {
        await _previewGate.WaitAsync();
        try
        {
            _previewMeterTimer.Stop();
            // Stopping is skipped when no recorder exists yet, so stopping never creates one.
            if (_sharedRecorder is not null || _ownedPreviewRecorder is not null)
                await PreviewRecorder.StopMicrophonePreviewAsync();
            ResetMicrophonePreviewUi();
            // A null target means stop only; after unload nothing new is started.
            if (target is null || _lifetime.IsCancellationRequested) return;
            var route = target.Tag as MicrophoneAudioRoute;
            string? source = route?.DeviceId
                ?? MicrophoneBox.SelectedValue?.ToString()
                ?? "default";
            int volume = route?.VolumePercent ?? (int)Math.Round(MicrophoneVolumeSlider.Value);
            target.IsEnabled = false;
            target.Content = "Подключаем…";
            _previewButton = target;
            await PreviewRecorder.StartMicrophonePreviewAsync(source, volume, NoiseSuppressionCheck.IsChecked == true, _lifetime.Token);
            _previewActive = true;
            _previewStartedUtc = DateTime.UtcNow;
            _previewLastSignalUtc = default;
            target.IsEnabled = true;
            target.Content = route is null ? "Остановить прослушивание" : "Остановить";
            (route is null ? MicrophonePreviewPanel : SeparateMicrophonePreviewPanel).Visibility = System.Windows.Visibility.Visible;
            _previewMeterTimer.Start();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            ResetMicrophonePreviewUi();
        }
        catch (Exception exception)
        {
            ErrorReportService.Report("view-settings", exception);
            ResetMicrophonePreviewUi();
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), exception.Message, "Не удалось прослушать микрофон", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            _previewGate.Release();
        }
    }

    /// <summary>
    /// Restores every preview control to idle. A routed button is re-enabled unconditionally; the
    /// main button only while the microphone is enabled.
    /// </summary>
    private void ResetMicrophonePreviewUi()
    {
        if (_previewButton is not null)
        {
            _previewButton.Content = _previewButton.Tag is MicrophoneAudioRoute ? "Прослушать" : "Прослушать микрофон";
            _previewButton.IsEnabled = _previewButton != MicrophonePreviewButton || MicrophoneCheck.IsChecked == true;
        }
        _previewButton = null;
        _previewActive = false;
        MicrophonePreviewButton.Content = "Прослушать микрофон";
        MicrophonePreviewPanel.Visibility = System.Windows.Visibility.Collapsed;
        SeparateMicrophonePreviewPanel.Visibility = System.Windows.Visibility.Collapsed;
        MicrophonePreviewLevel.Value = 0;
        SeparateMicrophonePreviewLevel.Value = 0;
        MicrophonePreviewStatus.Text = "Говорите в микрофон…";
        SeparateMicrophonePreviewStatus.Text = "Говорите в микрофон…";
    }

    /// <summary>
    /// Level source for the routing editor's meters; 0 when no preview runs.
    /// </summary>
    private double CurrentPreviewMicrophoneLevel() => _previewActive ? PreviewRecorder.MicrophonePreviewLevel : 0;

    /// <summary>
    /// Example: a raw level of 0.07 becomes 7 on the meters and, being at least 5, marks a signal.
    /// The text says the mic is heard for 2 seconds after the last signal. If no signal has been
    /// seen and 3 seconds have passed since start, it reports no input; before that it keeps
    /// prompting the user to speak.
    /// </summary>
    private void UpdateMicrophonePreviewLevel()
    {
        float level = Math.Clamp(PreviewRecorder.MicrophonePreviewLevel * 100f, 0f, 100f);
        MicrophonePreviewLevel.Value = level;
        SeparateMicrophonePreviewLevel.Value = level;
        if (level >= 5f) _previewLastSignalUtc = DateTime.UtcNow;
        var text = _previewLastSignalUtc != default && DateTime.UtcNow - _previewLastSignalUtc < TimeSpan.FromSeconds(2)
            ? "Микрофон слышно."
            : DateTime.UtcNow - _previewStartedUtc >= TimeSpan.FromSeconds(3)
                ? "Сигнал не поступает. Проверьте микрофон и громкость."
                : "Говорите в микрофон…";
        MicrophonePreviewStatus.Text = text;
        SeparateMicrophonePreviewStatus.Text = text;
    }

    /// <summary>
    /// The editor may normalize the stored track list. Copying its result into both `_working` and
    /// `_original` keeps that normalization from counting as an unsaved change.
    /// </summary>
    private void InitializeAudioRouting()
    {
        RoutingEditor.Initialize(_microphoneRoutes, _applicationRoutes, _working.AudioTracks);
        _working.AudioTracks = RoutingEditor.TrackDefinitions.Select(track => track.Clone()).ToList();
        _original.AudioTracks = _working.AudioTracks.Select(track => track.Clone()).ToList();
        RoutingEditor.PreviewRequested += ToggleMicrophonePreview;
        RoutingEditor.StopPreviewAsync = StopMicrophonePreviewAsync;
        RoutingEditor.PreviewLevel = CurrentPreviewMicrophoneLevel;
        // Applies a route volume change live only when that route's microphone is the one being
        // previewed, compared by reference with the button's `Tag`.
        RoutingEditor.SourceVolumeChanged += async source =>
        {
            if (!_previewActive || source.Microphone is not { } microphone
                || !ReferenceEquals(_previewButton?.Tag, microphone)) return;
            try { await PreviewRecorder.SetMicrophonePreviewVolumeAsync(microphone.VolumePercent); }
            catch { await StopMicrophonePreviewAsync(); }
        };
        // Any routing edit re-evaluates control availability and the size estimate.
        RoutingEditor.Changed += (_, _) => UpdateAudioState();
    }

    /// <summary>
    /// Turning the mode on forces Economy quality, 720p and 30 FPS; turning it off leaves those
    /// values and only unlocks the controls.
    /// </summary>
    private void UpdateLowResourceMode(object sender, RoutedEventArgs e)
    {
        if (QualityBox is null) return;
        if (LowResourceModeCheck.IsChecked == true)
        {
            QualityBox.SelectedValue = RecordingQuality.Economy;
            ResolutionBox.SelectedValue = RecordingResolution.P720;
            FpsBox.SelectedIndex = 0;
        }
        UpdateLowResourceControls();
        UpdateBufferEstimate(sender, e);
    }

    private void UpdateLowResourceControls()
    {
        if (QualityBox is null) return;
        bool manual = LowResourceModeCheck.IsChecked != true;
        QualityBox.IsEnabled = manual;
        ResolutionBox.IsEnabled = manual;
        FpsBox.IsEnabled = manual;
    }

    private void UpdateBufferEstimate(object? sender = null, RoutedEventArgs? e = null)
    {
        // Событиями первоначального выбора могут быть SelectionChanged и Checked;
        // все поля уже доступны обработчику, но расчёт не должен зависеть от
        // случайного порядка создания дочерних элементов в инициализации.
        if (BufferEstimateBox is null || BufferBox is null || QualityBox is null || FpsBox is null) return;
        // Works on a clone so the estimate can use unsaved control values without touching
        // `_working`. Example: buffer index 2 gives 30 minutes.
        var preview = _working.Clone();
        var buffers = new[] { 5, 15, 30, 45, 60 };
        preview.BufferMinutes = BufferBox.SelectedIndex >= 0 && BufferBox.SelectedIndex < buffers.Length ? buffers[BufferBox.SelectedIndex] : _working.BufferMinutes;
        preview.Quality = QualityBox.SelectedValue is RecordingQuality quality ? quality : _working.Quality;
        preview.FramesPerSecond = FpsBox.SelectedIndex == 1 ? 60 : 30;
        preview.LowResourceMode = LowResourceModeCheck?.IsChecked == true;
        preview.AudioBitrateKbps = AudioBitrateBox?.SelectedItem is int bitrate ? bitrate : _working.AudioBitrateKbps;
        preview.SeparateAudioTracks = SeparateAudioTracksCheck?.IsChecked == true;
        preview.CaptureMicrophone = MicrophoneCheck?.IsChecked == true;
        preview.MicrophoneAudioRoutes = _microphoneRoutes.Select(route => route.Clone()).ToList();
        preview.ApplicationAudioRoutes = _applicationRoutes.Select(route => route.Clone()).ToList();
        // Оценка буфера использует введённый пользователем лимит, а не старое
        // значение, чтобы подпись не отставала до сохранения.
        if (TryParseGigabytes(MaxBufferGigabytesBox?.Text, out var gigabytes))
            preview.MaxBufferGigabytes = Math.Clamp(gigabytes, 1, 200);
        var estimate = preview.EstimatedBufferGigabytes.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        BufferEstimateBox.Text = $"≈ {estimate} ГБ за {preview.BufferMinutes} мин";
    }
    /// <summary>
    /// Guard against slider events raised while XAML is still building the text element.
    /// </summary>
    private void OverlayScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (OverlayScaleText is null) return;
        UpdateOverlayScaleText();
        RefreshPlacementOverlayAppearance();
    }

    private void OverlayAppearanceChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshPlacementOverlayAppearance();
    }

    /// <summary>
    /// During placement, mode and scale go to the live window and the preview is re-measured after
    /// layout; otherwise the preview is recomputed from the saved position.
    /// </summary>
    private void RefreshPlacementOverlayAppearance()
    {
        if (OverlayModeBox is null || OverlayScaleSlider is null) return;
        var mode = OverlayModeBox.SelectedValue is OverlayDisplayMode overlayMode
            ? overlayMode
            : OverlayDisplayMode.ProgressPercent;
        if (_placementOverlay is not null)
        {
            _placementOverlay.UpdatePlacementAppearance(mode, OverlayScaleSlider.Value);
            Dispatcher.BeginInvoke(UpdatePlacementPreview, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else
        {
            UpdateOverlayPositionPreview(_working.OverlayLeft, _working.OverlayTop);
        }
    }

    private void UpdateOverlayScaleText()
    {
        OverlayScaleText.Text = $"{OverlayScaleSlider.Value * 100:0}%";
    }

    /// <summary>
    /// Trims nothing itself; the caller passes trimmed text. Environment variables are expanded and
    /// the path made absolute, so "%USERPROFILE%\Videos" becomes a full path, which is what gets
    /// stored. Path and permission errors become a validation message with the original as inner
    /// exception; other exception types propagate.
    /// </summary>
    internal static string ValidateOutputFolder(string path, string media)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new SettingsValidationException($"Выберите папку для {media}.");
        try { var normalized = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)); AppPaths.EnsureWritableDirectory(normalized); return normalized; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { throw new SettingsValidationException($"Папка для {media} недоступна для записи: «{path}». Проверьте путь и права доступа или выберите другую папку.", exception); }
    }
    /// <summary>
    /// `TryCommit` shows this type's message without sending an error report.
    /// </summary>
    internal sealed class SettingsValidationException(string message, Exception? inner = null) : InvalidOperationException(message, inner);

    /// <summary>
    /// The save-replay hotkey is required, pause/resume is optional, and the screenshot shortcut is
    /// required. All present ones must differ. Uniqueness uses exact ordinal comparison of
    /// canonical text; for example, save and pause both set to "Ctrl+Alt+F10" fails and names both
    /// actions.
    /// </summary>
    internal static void ValidateHotkeys(AppSettings draft)
    {
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (shortcut, name, optional) in new[]
                 {
                     (draft.Hotkey, "Сохранить повтор", false),
                     (draft.PauseResumeHotkey, "Пауза / возобновление", true)
                 })
        {
            if (optional && string.IsNullOrEmpty(shortcut)) continue;
            if (!HotkeyService.TryParse(shortcut, out var hotkey))
            {
                throw new SettingsValidationException("Выберите клавишу или сочетание для действия «" + name + "».");
            }
            AssertUniqueHotkey(hotkey!.ToString(), name);
        }
        if (!ScreenshotShortcut.TryParse(draft.ScreenshotHotkey, out var screenshotShortcut))
        {
            throw new SettingsValidationException("Выберите клавишу или сочетание для действия «Скриншот».");
        }
        AssertUniqueHotkey(screenshotShortcut!.Text, "Скриншот");

        void AssertUniqueHotkey(string shortcut, string name)
        {
            if (seen.TryGetValue(shortcut, out var existing))
                throw new SettingsValidationException($"Для действий «{existing}» и «{name}» нужны разные горячие клавиши.");
            seen.Add(shortcut, name);
        }
    }

    /// <summary>
    /// Copies every control into a clone of `_working`, so fields this view does not edit
    /// (including the overlay position) carry over. With `validate` set, the first invalid value
    /// throws a `SettingsValidationException`, checked in this order: hotkeys, folders, monitor,
    /// buffer limit, routing. Without it, fallbacks are used instead so change detection never
    /// throws.
    /// </summary>
    private AppSettings CollectDraft(bool validate)
    {
        var draft = _working.Clone();
        var saveFolder = SaveFolderBox.Text.Trim();
        var screenshotFolder = ScreenshotFolderBox.Text.Trim();
        draft.Hotkey = _capturedHotkey;
        draft.PauseResumeHotkey = _capturedPauseResumeHotkey;
        draft.ScreenshotHotkey = _capturedScreenshotHotkey;
        if (validate)
        {
            ValidateHotkeys(draft);
            draft.SaveFolder = ValidateOutputFolder(saveFolder, "видео");
            draft.ScreenshotFolder = ValidateOutputFolder(screenshotFolder, "скриншотов");
        }
        else
        {
            draft.SaveFolder = saveFolder;
            draft.ScreenshotFolder = screenshotFolder;
        }
        draft.ScreenshotQuality = ScreenshotQualityBox.SelectedValue is ScreenshotQuality screenshotQuality
            ? screenshotQuality : ScreenshotQuality.Normal;
        if (MonitorBox.SelectedItem is MonitorInfo monitor)
            draft.MonitorDeviceName = monitor.DeviceName;
        else if (validate)
            throw new SettingsValidationException("Выберите монитор.");
        // An empty selection (index -1) falls back to the first entry, 5 minutes.
        draft.BufferMinutes = new[] { 5, 15, 30, 45, 60 }[Math.Max(0, BufferBox.SelectedIndex)];
        draft.Quality = QualityBox.SelectedValue is RecordingQuality quality ? quality : RecordingQuality.Standard;
        draft.Resolution = ResolutionBox.SelectedValue is RecordingResolution resolution ? resolution : RecordingResolution.P1080;
        draft.FramesPerSecond = FpsBox.SelectedIndex == 1 ? 60 : 30;
        draft.LowResourceMode = LowResourceModeCheck.IsChecked == true;
        // Unvalidated drafts clamp out-of-range numbers and keep `_working`'s limit for unparsable
        // text; validated drafts reject both.
        if (TryParseGigabytes(MaxBufferGigabytesBox.Text, out var maximumGigabytes))
        {
            // Любое отрицательное, слишком малое или нечисловое значение не должно просочиться в настройки.
            if (validate && (maximumGigabytes < 1 || maximumGigabytes > 200))
                throw new SettingsValidationException("Укажите лимит буфера от 1 до 200 ГБ.");
            draft.MaxBufferGigabytes = Math.Clamp(maximumGigabytes, 1, 200);
        }
        else if (validate)
            throw new SettingsValidationException("Укажите лимит буфера числом от 1 до 200 ГБ.");
        draft.CaptureSystemAudio = SystemAudioCheck.IsChecked == true;
        draft.CaptureMicrophone = MicrophoneCheck.IsChecked == true;
        draft.SuppressMicrophoneNoise = NoiseSuppressionCheck.IsChecked == true;
        draft.SeparateAudioTracks = SeparateAudioTracksCheck.IsChecked == true;
        draft.SystemAudioVolumePercent = (int)Math.Round(SystemVolumeSlider.Value);
        draft.MicrophoneVolumePercent = (int)Math.Round(MicrophoneVolumeSlider.Value);
        draft.MicrophoneAudioRoutes = _microphoneRoutes.Select(route => route.Clone()).ToList();
        draft.ApplicationAudioRoutes = _applicationRoutes.Select(route => route.Clone()).ToList();
        draft.AudioTracks = RoutingEditor.TrackDefinitions.Select(track => track.Clone()).ToList();
        if (validate) ValidateAudioRouting(draft);
        draft.AudioBitrateKbps = AudioBitrateBox.SelectedItem is int bitrate ? bitrate : _working.AudioBitrateKbps;
        // An empty device box falls back to "default".
        draft.SystemAudioDevice = SystemAudioBox.SelectedValue?.ToString() ?? "default";
        draft.MicrophoneDevice = MicrophoneBox.SelectedValue?.ToString() ?? "default";
        draft.StartWithWindows = AutostartCheck.IsChecked == true;
        draft.OverlayEnabled = OverlayEnabledCheck.IsChecked == true;
        draft.OverlayMode = OverlayModeBox.SelectedValue is OverlayDisplayMode overlayMode
            ? overlayMode
            : OverlayDisplayMode.ProgressPercent;
        draft.OverlayScale = OverlayScaleSlider.Value;
        // Marks the saved settings as having been through this screen.
        draft.IsConfigured = true;
        return draft;
    }

    /// <summary>
    /// Compares only the fields this view can change. Folders are trimmed and compared
    /// case-insensitively, the buffer limit within 0.01 GB, scale within 0.001, and position within
    /// half a unit, so rounding noise does not show as an edit.
    /// </summary>
    private static bool Equivalent(AppSettings left, AppSettings right)
        => string.Equals(left.SaveFolder.Trim(), right.SaveFolder.Trim(), StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.ScreenshotFolder.Trim(), right.ScreenshotFolder.Trim(), StringComparison.OrdinalIgnoreCase)
           && left.ScreenshotQuality == right.ScreenshotQuality
           && string.Equals(left.ScreenshotHotkey, right.ScreenshotHotkey, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.MonitorDeviceName, right.MonitorDeviceName, StringComparison.OrdinalIgnoreCase)
           && left.BufferMinutes == right.BufferMinutes
           && left.Quality == right.Quality
           && left.Resolution == right.Resolution
           && left.FramesPerSecond == right.FramesPerSecond
           && left.LowResourceMode == right.LowResourceMode
           && Math.Abs(left.MaxBufferGigabytes - right.MaxBufferGigabytes) < 0.01
           && string.Equals(left.Hotkey, right.Hotkey, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.PauseResumeHotkey, right.PauseResumeHotkey, StringComparison.OrdinalIgnoreCase)
           && left.CaptureSystemAudio == right.CaptureSystemAudio
           && left.CaptureMicrophone == right.CaptureMicrophone
           && left.SuppressMicrophoneNoise == right.SuppressMicrophoneNoise
           && left.SeparateAudioTracks == right.SeparateAudioTracks
           && left.SystemAudioVolumePercent == right.SystemAudioVolumePercent
           && left.MicrophoneVolumePercent == right.MicrophoneVolumePercent
           && left.MicrophoneTrackMask == right.MicrophoneTrackMask
           && MicrophoneRoutesEqual(left.MicrophoneAudioRoutes, right.MicrophoneAudioRoutes)
           && AudioRoutesEqual(left.ApplicationAudioRoutes, right.ApplicationAudioRoutes)
           && left.AudioTracks.OrderBy(track => track.Number).Select(track => (track.Number, track.Name)).SequenceEqual(
               right.AudioTracks.OrderBy(track => track.Number).Select(track => (track.Number, track.Name)))
           && left.AudioBitrateKbps == right.AudioBitrateKbps
           && string.Equals(left.SystemAudioDevice, right.SystemAudioDevice, StringComparison.Ordinal)
           && string.Equals(left.MicrophoneDevice, right.MicrophoneDevice, StringComparison.Ordinal)
           && left.StartWithWindows == right.StartWithWindows
           && left.OverlayEnabled == right.OverlayEnabled
           && left.OverlayMode == right.OverlayMode
           && Math.Abs(left.OverlayScale - right.OverlayScale) < 0.001
           && Math.Abs(left.OverlayLeft - right.OverlayLeft) < 0.5
           && Math.Abs(left.OverlayTop - right.OverlayTop) < 0.5
           && left.OverlayPositionSet == right.OverlayPositionSet;

    /// <summary>
    /// Order matters: routes are compared pairwise by position, so reordering counts as a change.
    /// </summary>
    private static bool AudioRoutesEqual(IReadOnlyList<ApplicationAudioRoute> left,
                                         IReadOnlyList<ApplicationAudioRoute> right)
        => left.Count == right.Count && left.Zip(right).All(pair =>
            string.Equals(pair.First.WindowTitle, pair.Second.WindowTitle, StringComparison.Ordinal)
            && string.Equals(pair.First.WindowClass, pair.Second.WindowClass, StringComparison.Ordinal)
            && string.Equals(pair.First.Executable, pair.Second.Executable, StringComparison.OrdinalIgnoreCase)
            && pair.First.TrackMask == pair.Second.TrackMask
            && pair.First.VolumePercent == pair.Second.VolumePercent);

    private static bool MicrophoneRoutesEqual(IReadOnlyList<MicrophoneAudioRoute> left,
                                              IReadOnlyList<MicrophoneAudioRoute> right)
        => left.Count == right.Count && left.Zip(right).All(pair =>
            string.Equals(pair.First.DeviceId, pair.Second.DeviceId, StringComparison.OrdinalIgnoreCase)
            && pair.First.TrackMask == pair.Second.TrackMask
            && pair.First.VolumePercent == pair.Second.VolumePercent);
    /// <summary>
    /// Only separate-tracks mode needs a route: at least one microphone or application route must
    /// target a track, i.e. have a non-zero mask.
    /// </summary>
    internal static void ValidateAudioRouting(AppSettings draft)
    {
        if (draft.SeparateAudioTracks && !draft.MicrophoneAudioRoutes.Any(route => route.TrackMask != 0)
            && !draft.ApplicationAudioRoutes.Any(route => route.TrackMask != 0))
            throw new SettingsValidationException("Добавьте хотя бы один звук в дорожку для записи.");
    }

    /// <summary>
    /// Trims, turns a comma into a dot and parses with the invariant culture allowing only digits
    /// and one decimal point. "12,5" gives 12.5, while "-5" and "1 000" fail. Infinite and NaN
    /// results are rejected.
    /// </summary>
    private static bool TryParseGigabytes(string? text, out double value)
        => double.TryParse(text?.Trim().Replace(',', '.') ?? string.Empty,
                           System.Globalization.NumberStyles.AllowDecimalPoint,
                           System.Globalization.CultureInfo.InvariantCulture, out value)
           && double.IsFinite(value);

    /// <summary>
    /// Selects the saved id when present, otherwise "default"; if "default" is missing too, the
    /// first endpoint is selected.
    /// </summary>
    private static void ConfigureEndpointBox(ComboBox box, IReadOnlyList<AudioEndpoint> endpoints, string selectedId)
    {
        box.SelectedValuePath = nameof(AudioEndpoint.Id);
        box.ItemsSource = endpoints;
        box.SelectedValue = endpoints.Any(endpoint => string.Equals(endpoint.Id, selectedId, StringComparison.Ordinal))
            ? selectedId : "default";
        if (box.SelectedIndex < 0) box.SelectedIndex = 0;
    }

    /// <summary>
    /// Label/value pair for combo boxes; combined with a `Value` value path it lets `SelectedValue`
    /// work with enums directly.
    /// </summary>
    private sealed record Choice<T>(string Label, T Value);

    /// <summary>
    /// The current user's id, or null when signed out; it keys the cached YouTube access.
    /// </summary>
    private string? YouTubeAccountUserId => _authentication?.IsAuthenticated == true
        ? _authentication.CurrentUser?.Id
        : null;

    /// <summary>
    /// When the user differs from the one the cache belongs to, the pending check is cancelled and
    /// the cached access and error are dropped, so one account's channel is never shown for
    /// another.
    /// </summary>
    private void UpdateYouTubeAccountIdentity()
    {
        var userId = YouTubeAccountUserId;
        if (_youtubeAccountUserId != userId)
        {
            CancelYouTubeAccountRefresh();
            _youtubeAccountUserId = userId;
            _youtubeAccountAccess = null;
            _youtubeAccountError = null;
        }
        RenderYouTubeAccount();
    }

    /// <summary>
    /// The generation is bumped before cancelling so the interrupted refresh sees itself as stale
    /// and leaves shared state alone.
    /// </summary>
    private void CancelYouTubeAccountRefresh()
    {
        _youtubeAccountGeneration++;
        var old = _youtubeAccountRefresh;
        _youtubeAccountRefresh = null;
        _youtubeAccountRefreshing = false;
        old?.Cancel();
    }

    /// <summary>
    /// Runs at most one check at a time, for the current user, with a 15-second timeout linked to
    /// the view's lifetime. Results and errors are applied only while `Current` holds: not
    /// unloaded, same generation and same user. A timeout yields a "took too long" message that is
    /// not reported; other failures get a generic message and are reported.
    /// </summary>
    private async Task RefreshYouTubeAccountAsync()
    {
        if (_lifetime.IsCancellationRequested) return;
        UpdateYouTubeAccountIdentity();
        if (_youtubeAccountRefreshing || _youtubeAccountUserId is null || _youtubeAccountServiceFactory is null) return;
        var userId = _youtubeAccountUserId;
        var generation = ++_youtubeAccountGeneration;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        cancellation.CancelAfter(TimeSpan.FromSeconds(15));
        _youtubeAccountRefresh = cancellation;
        _youtubeAccountRefreshing = true;
        _youtubeAccountError = null;
        RenderYouTubeAccount();
        try
        {
            var access = await _youtubeAccountServiceFactory().GetAccessAsync(cancellation.Token);
            if (Current(generation, userId)) _youtubeAccountAccess = access;
        }
        catch (OperationCanceledException) when (!Current(generation, userId)) { }
        catch (Exception exception)
        {
            if (Current(generation, userId))
            {
                _youtubeAccountError = exception is OperationCanceledException
                    ? "Проверка заняла слишком много времени. Попробуйте ещё раз."
                    : "Не удалось проверить подключение YouTube. Попробуйте ещё раз.";
                if (exception is not OperationCanceledException)
                    ErrorReportService.Report("view-settings-youtube", exception);
            }
        }
        finally
        {
            // Only the refresh that is still current clears the busy state; a newer refresh owns
            // those fields otherwise.
            if (generation == _youtubeAccountGeneration)
            {
                _youtubeAccountRefresh = null;
                _youtubeAccountRefreshing = false;
                if (!_lifetime.IsCancellationRequested) RenderYouTubeAccount();
            }
        }

        bool Current(long captured, string? capturedUser)
            => !_lifetime.IsCancellationRequested
               && captured == _youtubeAccountGeneration
               && capturedUser == YouTubeAccountUserId;
    }

    /// <summary>
    /// Redraws the YouTube card from cached state. A channel means connected. Connecting requires
    /// access that is allowed, configured and on a paid plan. The action button is enabled when
    /// signed in, not checking, and there is either an error to retry, a channel to manage, or
    /// permission to connect. The hint shows the first matching message.
    /// </summary>
    private void RenderYouTubeAccount()
    {
        if (YouTubeAccountCard is null) return;
        bool signedIn = _youtubeAccountUserId is not null;
        var access = _youtubeAccountAccess;
        var channel = access?.Channel;
        bool connected = channel is not null;
        bool canConnect = access is { Allowed: true, Configured: true, PaidPlan: true };

        YouTubeAccountConnectedBadge.Visibility = connected
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        YouTubeAccountChannelRow.Visibility = connected
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        YouTubeAccountChannelText.Text = channel?.Title ?? string.Empty;
        YouTubeAccountChannelText.ToolTip = channel?.Title;
        YouTubeAccountActionText.Text = _youtubeAccountError is not null
            ? "Повторить"
            : connected ? "Изменить на сайте" : "Подключить YouTube";
        YouTubeAccountExternalIcon.Visibility = _youtubeAccountError is null
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        YouTubeAccountActionButton.IsEnabled = signedIn && !_youtubeAccountRefreshing
            && (_youtubeAccountError is not null || connected || canConnect);
        YouTubeAccountSiteHint.Visibility = canConnect && !connected
            && !_youtubeAccountRefreshing && _youtubeAccountError is null
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        YouTubeAccountHintText.Text = !signedIn
            ? "Войдите в RalvaRel, чтобы подключить канал."
            : _youtubeAccountRefreshing
                ? "Проверяем подключение YouTube…"
                : _youtubeAccountError ?? (connected
                    ? access!.PaidPlan
                        ? "Публикуйте видео на своём канале прямо из редактора."
                        : "Для публикации нужен действующий платный или тестовый тариф."
                    : access is null
                        ? "Проверяем подключение YouTube…"
                        : !access.Configured
                            ? "Подключение YouTube временно недоступно."
                            : !access.PaidPlan
                                ? "Для YouTube нужен действующий платный или тестовый тариф."
                                : !access.Allowed
                                    ? "Подключение YouTube временно недоступно."
                                    : "Подключите свой канал для публикации видео на YouTube.");
    }

    /// <summary>
    /// Identity is re-synced first, and a button that became disabled in the meantime is ignored.
    /// After an error the click retries the check; otherwise it opens the connection page from the
    /// service.
    /// </summary>
    private async void OpenYouTubeAccount(object sender, RoutedEventArgs e)
    {
        UpdateYouTubeAccountIdentity();
        if (_lifetime.IsCancellationRequested || !YouTubeAccountActionButton.IsEnabled) return;
        if (_youtubeAccountError is not null)
        {
            await RefreshYouTubeAccountAsync();
            return;
        }
        try
        {
            var url = _youtubeAccountServiceFactory!().ConnectionUrl;
            _openYouTubeConnection(url);
        }
        catch (Exception exception)
        {
            ErrorReportService.Report("view-settings-youtube", exception);
            YouTubeAccountHintText.Text = "Не удалось открыть браузер. Повторите попытку.";
        }
    }

    /// <summary>
    /// Watching window activation makes each return to the window re-check the YouTube connection
    /// while the account page is shown.
    /// </summary>
    private void AttachYouTubeAccountWindow()
    {
        _youtubeAccountWindow = Window.GetWindow(this);
        if (_youtubeAccountWindow is not null)
            _youtubeAccountWindow.Activated += YouTubeAccountWindowActivated;
    }

    /// <summary>
    /// Stops listening to the window and invalidates any check in flight.
    /// </summary>
    private void DetachYouTubeAccountWindow()
    {
        if (_youtubeAccountWindow is not null)
            _youtubeAccountWindow.Activated -= YouTubeAccountWindowActivated;
        _youtubeAccountWindow = null;
        CancelYouTubeAccountRefresh();
    }

    private async void YouTubeAccountWindowActivated(object? sender, EventArgs e)
    {
        if (_loaded && AccountPage.IsVisible && !_lifetime.IsCancellationRequested)
            await RefreshYouTubeAccountAsync();
    }

    /// <summary>
    /// Checks the connection whenever the YouTube card becomes visible after load.
    /// </summary>
    private async void YouTubeAccountVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_loaded && Equals(e.NewValue, true) && !_lifetime.IsCancellationRequested)
            await RefreshYouTubeAccountAsync();
    }
}
