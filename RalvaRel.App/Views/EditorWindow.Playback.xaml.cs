/*
 * Plays back an editor timeline made of the clips in _rows, where each clip is a range of a source
 * file and the clips play back to back. LocatePosition turns a timeline position into a clip and
 * an offset. SeekTimeline, OpenTimelineClip and LoadPreview then show that clip in one of two
 * player slots while the other slot preloads the next clip, so ActivatePreview can swap them. A
 * source with more than one audio stream first gets a mixed stereo track made by FFmpeg and cached
 * on disk, and a status overlay stands in for the clip until that track exists. A timer moves
 * _timelinePosition along with the active player. Handlers for volume, zoom, pan, scrubbing,
 * playhead drags, notes and markers update the shared fields these paths read.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RalvaRel.App.Infrastructure;
using RalvaRel.Core.Models;
using RalvaRel.Core.Services;
using WpfMediaElement = System.Windows.Controls.MediaElement;

namespace RalvaRel.App.Views;

public partial class EditorWindow
{
    /// <summary>
    /// A click on the track, not the thumb, jumps the volume to the pointer and starts a drag; a
    /// click on the thumb is left to the slider's own drag. Capturing the mouse keeps move and up
    /// events coming while the pointer is outside the slider.
    /// </summary>
    private void VolumeSliderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || sender is not Slider slider) return;
        if (FindAncestor<System.Windows.Controls.Primitives.Thumb>(e.OriginalSource as DependencyObject) != null) return;

        _draggingVolume = true;
        slider.CaptureMouse();
        SetVolumeFromPointer(slider, e.GetPosition(slider).X);
        e.Handled = true;
    }

    /// <summary>
    /// This only continues a drag started on the track. A thumb drag never sets _draggingVolume, so
    /// it falls through to the slider.
    /// </summary>
    private void VolumeSliderMouseMove(object sender, MouseEventArgs e)
    {
        if (!_draggingVolume || e.LeftButton != MouseButtonState.Pressed || sender is not Slider slider) return;

        SetVolumeFromPointer(slider, e.GetPosition(slider).X);
        e.Handled = true;
    }

    private void VolumeSliderMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_draggingVolume || sender is not Slider slider) return;

        // The last pointer position is applied before the flag is cleared and capture is released,
        // so the value matches where the button was let go.
        SetVolumeFromPointer(slider, e.GetPosition(slider).X);
        _draggingVolume = false;
        slider.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Maps pointer x to a value after taking a 7-pixel margin off each end for the thumb. Example:
    /// width 114, range 0 to 1, pointer 57 gives a usable width of 100, a ratio of 0.5 and a value
    /// of 0.5; pointer 3 clamps to 0. Math.Max(1, …) prevents a division by zero on a slider
    /// narrower than 14 pixels.
    /// </summary>
    private static void SetVolumeFromPointer(Slider slider, double pointerX)
    {
        const double thumbPadding = 7;
        var usableWidth = Math.Max(1, slider.ActualWidth - thumbPadding * 2);
        var ratio = Math.Clamp((pointerX - thumbPadding) / usableWidth, 0, 1);
        slider.Value = slider.Minimum + (slider.Maximum - slider.Minimum) * ratio;
    }

    /// <summary>
    /// The slider value is passed straight to the players as their volume.
    /// </summary>
    private double PlaybackVolume => VolumeSlider.Value;

    private void VolumeSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Events raised during initialisation come before the players are paired. A slot still
        // opening stays muted; ActivatePreview gives it the volume once it is shown.
        if (!_ready) return;
        if (_activePreview.Ready) _activePreview.SetVolume(PlaybackVolume);
        // The mute icon follows the level, so it also switches when the slider is dragged down to
        // zero by hand.
        MuteButton.Content = PlaybackVolume > 0 ? "🔊" : "🔇";
    }

    private void ToggleMute(object sender, RoutedEventArgs e)
    {
        // Unmuting restores the level saved by the last mute, 80% before any mute.
        if (VolumeSlider.Value > 0)
        {
            // This branch runs only for a level above zero, so the level saved here is never zero.
            _volumeBeforeMute = VolumeSlider.Value;
            VolumeSlider.Value = 0;
        }
        else VolumeSlider.Value = _volumeBeforeMute;
    }

    /// <summary>
    /// Each click changes the zoom by 25 percentage points. SetPreviewZoom clamps the result, so
    /// repeated clicks stop at 50% and 400%.
    /// </summary>
    private void PreviewZoomIn(object sender, RoutedEventArgs e) => SetPreviewZoom(_previewZoom + .25);
    private void PreviewZoomOut(object sender, RoutedEventArgs e) => SetPreviewZoom(_previewZoom - .25);
    private void ResetPreviewZoom(object sender, RoutedEventArgs e) => SetPreviewZoom(1);

    private void PreviewVideoMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_rows.Count == 0) return;
        // Only the sign of the wheel delta matters, so every wheel event moves the zoom by exactly
        // 0.25. With no clips the event is left unhandled.
        SetPreviewZoom(_previewZoom + (e.Delta > 0 ? .25 : -.25));
        e.Handled = true;
    }

    private void PreviewPanStarted(object sender, MouseButtonEventArgs e)
    {
        // Panning starts only above 100% zoom. It uses the same 1.001 threshold as SetPreviewPan
        // and the cursor logic, so all three agree on when the view counts as zoomed.
        if (_rows.Count == 0 || _previewZoom <= 1.001 || e.ChangedButton != MouseButton.Left) return;

        _draggingPreviewPan = true;
        // The pointer and the translation at the start are both saved. Each move then applies the
        // total offset from that start rather than adding up small increments.
        _previewPanStart = e.GetPosition(PreviewHost);
        _previewPanStartX = PreviewTranslate.X;
        _previewPanStartY = PreviewTranslate.Y;
        PreviewContent.CaptureMouse();
        PreviewContent.Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    private void PreviewPanMoved(object sender, MouseEventArgs e)
    {
        if (!_draggingPreviewPan || e.LeftButton != MouseButtonState.Pressed) return;

        var current = e.GetPosition(PreviewHost);
        // Example: the drag starts with a translation of 10 and the pointer moves 30 to the right,
        // so 40 is requested; SetPreviewPan then clamps it.
        SetPreviewPan(_previewPanStartX + current.X - _previewPanStart.X, _previewPanStartY + current.Y - _previewPanStart.Y);
        e.Handled = true;
    }

    private void PreviewPanCompleted(object sender, MouseButtonEventArgs e)
    {
        if (!_draggingPreviewPan) return;

        _draggingPreviewPan = false;
        PreviewContent.ReleaseMouseCapture();
        // The cursor goes back to a hand while the view is still zoomed, because the view can be
        // dragged again.
        PreviewContent.Cursor = _previewZoom > 1.001 ? Cursors.Hand : Cursors.Arrow;
        e.Handled = true;
    }

    /// <summary>
    /// Limits the translation to half the extra size the zoom adds on each axis, width*(zoom-1)/2.
    /// Example: a host 800 wide at zoom 2 allows x from -400 to 400. At 100% or below the pan is
    /// reset to zero.
    /// </summary>
    private void SetPreviewPan(double x, double y)
    {
        if (_previewZoom <= 1.001)
        {
            PreviewTranslate.X = 0;
            PreviewTranslate.Y = 0;
            return;
        }

        var maxX = Math.Max(0, PreviewHost.ActualWidth * (_previewZoom - 1) / 2);
        var maxY = Math.Max(0, PreviewHost.ActualHeight * (_previewZoom - 1) / 2);
        PreviewTranslate.X = Math.Clamp(x, -maxX, maxX);
        PreviewTranslate.Y = Math.Clamp(y, -maxY, maxY);
    }

    /// <summary>
    /// Keeps the zoom between 0.5 and 4. The current pan is clamped again against the new limits,
    /// so zooming out pulls an off-centre view back in. The label shows the rounded percentage; for
    /// example, 1.25 shows as 125%.
    /// </summary>
    private void SetPreviewZoom(double value)
    {
        _previewZoom = Math.Clamp(value, .5, 4);
        PreviewScale.ScaleX = _previewZoom;
        PreviewScale.ScaleY = _previewZoom;
        SetPreviewPan(PreviewTranslate.X, PreviewTranslate.Y);
        PreviewContent.Cursor = _previewZoom > 1.001 ? Cursors.Hand : Cursors.Arrow;
        PreviewZoomText.Text = $"{Math.Round(_previewZoom * 100):0}%";
    }

    /// <summary>
    /// EditorPreviewMouseDown leaves the popup open when this button is the one clicked, so its
    /// toggle is not undone there.
    /// </summary>
    private void ShowShortcutHelp(object sender, RoutedEventArgs e) => ShortcutHelpPopup.IsOpen = !ShortcutHelpPopup.IsOpen;

    private void ToggleNotes(object sender, RoutedEventArgs e)
    {
        NotesPanel.Visibility = NotesPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (NotesPanel.Visibility == Visibility.Visible)
        {
            // Focus is deferred to Input priority, so it runs after the layout and render work
            // queued by the visibility change; the caret is put at the end of the existing notes.
            Dispatcher.BeginInvoke(() =>
            {
                NotesTextBox.Focus();
                NotesTextBox.CaretIndex = NotesTextBox.Text.Length;
            }, DispatcherPriority.Input);
        }
        else
        {
            // Hiding the panel moves keyboard focus back to EditorRoot, so focus does not stay in
            // a collapsed text box.
            Keyboard.Focus(EditorRoot);
        }
    }
    private void CloseNotes(object sender, RoutedEventArgs e)
    {
        NotesPanel.Visibility = Visibility.Collapsed;
        Keyboard.Focus(EditorRoot);
    }
    private void NotesTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The null check covers TextChanged events raised while the XAML is still loading, before
        // the counter element has been assigned. The count is shown with thousands separators.
        if (NotesCharacterCount != null)
            NotesCharacterCount.Text = $"{NotesTextBox.Text.Length:N0} символов";
    }

    /// <summary>
    /// Rewrites the notes into the form that VideoDescription.Build makes from the user's text and
    /// the current website timecodes. MaxLength is 20000, plus the length of the text Build makes
    /// from the markers alone, plus 2, so the generated part does not use up the user's allowance.
    /// The text is reassigned only when it differs after line endings are normalised to \n. The
    /// caret stays where it was, clamped to the new length.
    /// </summary>
    private void UpdateVideoDescription()
    {
        if (NotesTextBox == null) return;
        var markers = CurrentWebsiteTimecodes()
            .Select(marker => new VideoEditMarker(marker.PositionMs, marker.Label))
            .ToArray();
        var normalizedText = VideoDescription.Build(NotesTextBox.Text, markers);
        NotesTextBox.MaxLength = 20000 +
            VideoDescription.Build(string.Empty, markers).Length + 2;
        if (NotesTextBox.Text.ReplaceLineEndings("\n") == normalizedText) return;

        var caret = NotesTextBox.CaretIndex;
        NotesTextBox.Text = normalizedText;
        NotesTextBox.CaretIndex = Math.Min(caret, normalizedText.Length);
    }

    /// <summary>
    /// As a preview (tunnelling) handler this runs before child controls handle the click. That
    /// lets one place close floating UI for a click anywhere in the window. A click outside the
    /// notes panel takes focus away from the notes. The help popup stays open for a click on its
    /// own button, which toggles it, or inside it. The marker editor stays open for a click on a
    /// marker or inside the editor.
    /// </summary>
    private void EditorPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        if (NotesTextBox.IsKeyboardFocusWithin && !IsInsideElement(NotesPanel, source))
            Keyboard.Focus(EditorRoot);

        var clickedButton = FindAncestor<Button>(source);
        if (ShortcutHelpPopup.IsOpen && clickedButton != ShortcutsButton && !IsInsidePopup(ShortcutHelpPopup, source))
            ShortcutHelpPopup.IsOpen = false;

        if (MarkerEditorPopup.IsOpen && FindTaggedMarker(source) == null && !IsInsidePopup(MarkerEditorPopup, source))
            CloseMarkerEditor();
    }

    /// <summary>
    /// The help popup is closed when the window loses activation, so it is not left showing while
    /// another window is active.
    /// </summary>
    private void EditorDeactivated(object sender, EventArgs e) => ShortcutHelpPopup.IsOpen = false;

    /// <summary>
    /// Clears both the marker being edited and the unsaved draft, so the next editor opens from a
    /// fresh state. Does nothing when the editor is already closed.
    /// </summary>
    private void CloseMarkerEditor()
    {
        if (!MarkerEditorPopup.IsOpen) return;

        MarkerEditorPopup.IsOpen = false;
        _editingMarker = null;
        _markerDraft = null;
    }

    private void SeekBackward(object sender, RoutedEventArgs e) => SeekRelative(-1);
    private void SeekForward(object sender, RoutedEventArgs e) => SeekRelative(1);

    /// <summary>
    /// Moves one step in the given direction, and SeekTimeline clamps the result. Example: at 0:12
    /// with a 5-second step, backward goes to 0:07; at 0:03 it stops at 0:00.
    /// </summary>
    private void SeekRelative(int direction) => SeekTimeline(_timelinePosition + TimeSpan.FromTicks(SelectedSeekStep.Ticks * direction));

    /// <summary>
    /// The step chosen in SeekStepBox; 5 seconds while nothing is selected.
    /// </summary>
    private TimeSpan SelectedSeekStep => TimeSpan.FromSeconds(
        SeekStepBox.SelectedIndex >= 0 ? SeekStepSeconds[SeekStepBox.SelectedIndex] : 5);

    private void SeekStepChanged(object sender, SelectionChangedEventArgs e) => UpdateSeekButtonLabels();

    /// <summary>
    /// Clamps the request to the range from zero to the total duration, then finds the clip and
    /// offset. That clip is recorded as active and opened at its range start plus the offset,
    /// keeping the current play state. Example: clips of 10 s and 20 s, with the second clip's
    /// range starting at 60 s; a request for 12 s opens clip 1 at source time 62 s. With no clips,
    /// the seek only pauses and refreshes the displays.
    /// </summary>
    private void SeekTimeline(TimeSpan requested)
    {
        var total = TotalDuration;
        _timelinePosition = requested < TimeSpan.Zero ? TimeSpan.Zero : requested > total ? total : requested;
        if (_rows.Count == 0)
        {
            PausePlayback();
            UpdateTimeDisplays(false);
            return;
        }
        var target = LocatePosition(_timelinePosition);
        _activeClipIndex = target.ClipIndex;
        OpenTimelineClip(target.ClipIndex, _rows[target.ClipIndex].Range.Start + target.Local, _playing);
        UpdateTimeDisplays(false);
    }

    /// <summary>
    /// Decides how to show a clip at a source position. If its audio source is unknown, preparation
    /// is started. While preparation is pending or has failed, only the status overlay is shown.
    /// Otherwise the active slot is repositioned if it already holds the clip. A standby that holds
    /// the clip is swapped in at once when ready, or flagged to activate when it opens. The pending
    /// position and play flag are stored even before a slot is ready, so PreviewSlotOpened applies
    /// the latest request.
    /// </summary>
    private void OpenTimelineClip(int clipIndex, TimeSpan sourcePosition, bool play)
    {
        var fullPath = Path.GetFullPath(_rows[clipIndex].SourcePath);
        if (!_previewSources.ContainsKey(fullPath) &&
            !_previewPreparationTasks.ContainsKey(fullPath) &&
            !_previewPreparationErrors.ContainsKey(fullPath))
        {
            BeginPreviewPreparation(fullPath);
        }
        // When preparation is pending or has failed, the clip is not opened here.
        // BeginPreviewPreparation seeks again when the preparation ends.
        if (_previewPreparationTasks.ContainsKey(fullPath) ||
            _previewPreparationErrors.ContainsKey(fullPath))
        {
            ShowPreviewAudioStatus(fullPath);
            return;
        }

        if (_activePreview.Matches(clipIndex, fullPath))
        {
            _activePreview.PendingPosition = sourcePosition;
            _activePreview.PendingPlayback = play;
            if (_activePreview.Ready)
            {
                _waitingForClip = false;
                _activePreview.SetPosition(sourcePosition);
                if (play) _activePreview.Play(); else _activePreview.Pause();
                PrepareNextClip(clipIndex);
            }
            return;
        }

        if (_standbyPreview.Matches(clipIndex, fullPath))
        {
            _standbyPreview.PendingPosition = sourcePosition;
            _standbyPreview.PendingPlayback = play;
            _standbyPreview.ActivateWhenReady = true;
            _waitingForClip = !_standbyPreview.Ready;
            if (_standbyPreview.Ready) ActivatePreview(_standbyPreview, sourcePosition, play);
            return;
        }

        // An active slot with no source is filled first. Otherwise the standby is replaced, and
        // the active slot's picture stays visible until ActivatePreview swaps in the new clip.
        var target = _activePreview.SourcePath is null ? _activePreview : _standbyPreview;
        LoadPreview(target, clipIndex, fullPath, sourcePosition, play, true);
    }

    /// <summary>
    /// Runs at most one preparation per full path; a second call for a path that is already
    /// preparing returns at once. A fresh start clears an earlier failure for that path. Exceptions
    /// become per-path messages for the overlay, unless the window is closing, in which case they
    /// are dropped. The task entry is removed in finally whatever the outcome.
    /// </summary>
    private async void BeginPreviewPreparation(string sourcePath)
    {
        var fullPath = Path.GetFullPath(sourcePath);
        if (_previewPreparationTasks.ContainsKey(fullPath)) return;
        _previewPreparationErrors.Remove(fullPath);
        // The task is registered before its first await, so OpenTimelineClip sees the source as
        // preparing at once. The gate runs one preparation at a time, as the processing gate
        // below it runs one FFmpeg process.
        var preparation = PreparePreviewSourceAsync(fullPath);
        _previewPreparationTasks[fullPath] = preparation;
        ApplyVisuals();
        try
        {
            await preparation;
        }
        catch (Exception exception)
        {
            if (_closing) return;
            _previewPreparationErrors[fullPath] = exception.Message;
        }
        finally
        {
            _previewPreparationTasks.Remove(fullPath);
        }
        if (_closing) return;
        ApplyVisuals();
        // The clip under the playhead is reopened if it waits for this source, which replaces the
        // status overlay with the clip or with the failure and its retry button.
        if (_rows.Count > 0 &&
            string.Equals(Path.GetFullPath(_rows[LocatePosition(_timelinePosition).ClipIndex].SourcePath), fullPath, StringComparison.OrdinalIgnoreCase))
            SeekTimeline(_timelinePosition);
    }

    /// <summary>
    /// The gate is released in finally, so a failed or cancelled mix still lets the next queued
    /// source start. A wait cancelled through _lifetime throws before it gets the gate, so it never
    /// reaches the release.
    /// </summary>
    private async Task<string> PreparePreviewSourceAsync(string fullPath)
    {
        await _previewAudioGate.WaitAsync(_lifetime.Token);
        try
        {
            return await EnsurePreviewSourceAsync(fullPath);
        }
        finally
        {
            _previewAudioGate.Release();
        }
    }

    private void RetryPreviewAudio(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0 || _busy) return;
        // Preparation starts again for the clip under the playhead, and the error is cleared, so
        // the overlay switches back to the preparing state.
        BeginPreviewPreparation(_rows[LocatePosition(_timelinePosition).ClipIndex].SourcePath);
        // The seek then finds the new task and shows the preparing overlay, or opens the clip if
        // preparation has already finished.
        SeekTimeline(_timelinePosition);
    }

    /// <summary>
    /// Stops playback and resets the preview players, then picks the failed or preparing version of
    /// the overlay from whether an error is recorded for the path. A failure shows the retry
    /// button; preparing shows the progress bar. Play stays disabled until ActivatePreview enables
    /// it again.
    /// </summary>
    private void ShowPreviewAudioStatus(string sourcePath)
    {
        PausePlayback();
        ResetPreviewPlayers();
        var failed = _previewPreparationErrors.ContainsKey(sourcePath);
        PreviewStatusTitle.Text = failed ? "НЕ УДАЛОСЬ ПОДГОТОВИТЬ ЗВУК" : "ГОТОВИМ ЗВУК";
        PreviewStatusText.Text = failed
            ? "Видео уже на ленте. Нажмите «Повторить», чтобы снова подготовить звук для предпросмотра."
            : "Видео уже на ленте. Подготавливаем звуковые дорожки для предпросмотра…";
        RetryPreviewButton.ToolTip = "Повторить подготовку звука для предпросмотра";
        RetryPreviewButton.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        PreviewLoadingProgress.Visibility = failed ? Visibility.Collapsed : Visibility.Visible;
        PreviewStatusOverlay.Visibility = Visibility.Visible;
        PlayButton.IsEnabled = false;
    }

    /// <summary>
    /// Loads a clip into a slot with both elements muted. Play is called to start opening the
    /// media; PreviewSlotOpened later positions and pauses a slot that is not being activated. The
    /// separate audio element is used only when the prepared source differs from the video path,
    /// that is, when a mixed track exists. Loading for activation also shows an opening-clip
    /// overlay with the file name.
    /// </summary>
    private void LoadPreview(PreviewSlot slot, int clipIndex, string fullPath, TimeSpan position,
        bool play, bool activateWhenReady)
    {
        slot.Reset(true);
        slot.SourcePath = fullPath;
        slot.ClipIndex = clipIndex;
        slot.PendingPosition = position;
        slot.PendingPlayback = play;
        slot.ActivateWhenReady = activateWhenReady;
        slot.Element.Volume = 0;
        slot.AudioElement.Volume = 0;
        if (activateWhenReady)
        {
            _waitingForClip = true;
            PreviewStatusTitle.Text = "ОТКРЫВАЕМ КЛИП";
            PreviewStatusText.Text = Path.GetFileName(fullPath);
            PreviewLoadingProgress.Visibility = Visibility.Visible;
            RetryPreviewButton.Visibility = Visibility.Collapsed;
            PreviewStatusOverlay.Visibility = Visibility.Visible;
        }
        if (_previewSources.TryGetValue(fullPath, out var audioPath) &&
            !string.Equals(audioPath, fullPath, StringComparison.OrdinalIgnoreCase))
        {
            slot.AudioElement.Source = new Uri(audioPath, UriKind.Absolute);
            slot.AudioElement.Play();
        }
        slot.SetVolume(0);
        slot.Element.Source = new Uri(fullPath, UriKind.Absolute);
        slot.Element.Play();
    }

    /// <summary>
    /// Returns the audio file used to preview a source. A cached mapping is reused while its file
    /// exists. A source with zero or one audio stream maps to itself, so the video's own audio
    /// plays. Otherwise the source maps to a mixed .m4a in the preview cache, named by the SHA-256
    /// of a key. A cached file under 1024 bytes is treated as missing and made again.
    /// </summary>
    private async Task<string> EnsurePreviewSourceAsync(string sourcePath)
    {
        var fullPath = Path.GetFullPath(sourcePath);
        if (_previewSources.TryGetValue(fullPath, out var cached) && File.Exists(cached)) return cached;

        var audioStreamCount = await _ffmpeg.ProbeAudioStreamCountAsync(fullPath, _lifetime.Token);
        if (audioStreamCount <= 1)
        {
            _previewSources[fullPath] = fullPath;
            return fullPath;
        }

        Directory.CreateDirectory(AppPaths.EditorPreviewCacheRoot);
        var source = new FileInfo(fullPath);
        // The key includes the upper-cased path, the file size, the last write time and the
        // bitrate setting. A change to any of them gives a new name, so a mix of older content is
        // not reused.
        var cacheKey = $"audio-v2|{fullPath.ToUpperInvariant()}|{source.Length}|{source.LastWriteTimeUtc.Ticks}|{_settings.AudioBitrateKbps}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cacheKey))).ToLowerInvariant();
        var target = Path.Combine(AppPaths.EditorPreviewCacheRoot, hash + ".m4a");

        if (!File.Exists(target) || new FileInfo(target).Length < 1024)
        {
            var cacheRoot = AppPaths.EditorPreviewCacheRoot;
            // Output goes to a uniquely named partial file and is moved over the target only after
            // it passes the checks. The finally block deletes any partial file that is left over.
            var partial = Path.Combine(cacheRoot, $"{hash}-{Guid.NewGuid():N}.partial.m4a");
            try
            {
                // Example with 3 streams: the inputs are [0:a:0][0:a:1][0:a:2], followed by
                // amix=inputs=3. The streams are mixed without gain normalisation, limited to a
                // peak of 0.95 and converted to 48 kHz stereo labelled [aout]. Only [aout] is
                // mapped and video is dropped.
                var inputs = string.Concat(Enumerable.Range(0, audioStreamCount).Select(index => $"[0:a:{index}]"));
                var filterGraph = inputs +
                    $"amix=inputs={audioStreamCount}:duration=longest:dropout_transition=0:normalize=0," +
                    "alimiter=limit=0.95,aformat=sample_rates=48000:channel_layouts=stereo[aout]";
                var result = await RunPreviewProcessingAsync(new[] {
                    "-hide_banner", "-loglevel", "warning", "-y", "-threads", "1",
                    "-i", fullPath,
                    "-filter_complex_threads", "1", "-filter_complex", filterGraph,
                    "-map", "[aout]", "-vn", "-c:a", "aac", "-b:a", $"{_settings.AudioBitrateKbps}k",
                    "-ar", "48000", "-ac", "2", partial
                }, _lifetime.Token);
                // The error message is the last non-empty stderr line, or a fixed fallback text
                // when stderr is empty.
                if (!result.Success || !File.Exists(partial) || new FileInfo(partial).Length < 1024)
                {
                    throw new InvalidOperationException(
                        result.StandardError.Split(
                            new[] { '\r', '\n' },
                            StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ??
                        "FFmpeg не создал звук предпросмотра.");
                }

                File.Move(partial, target, true);
            }
            finally
            {
                if (File.Exists(partial)) File.Delete(partial);
            }
        }

        // Each use refreshes the file's write time; if that fails, the error is ignored and the
        // file is still returned.
        try { File.SetLastWriteTimeUtc(target, DateTime.UtcNow); }
        catch (IOException) { }
        _previewSources[fullPath] = target;
        return target;
    }

    /// <summary>
    /// When the slot is not already active, the two roles swap. The old active slot is paused,
    /// muted, hidden and put at z-index 0, and it becomes the standby. The new slot is positioned,
    /// shown on top, given the current volume, and then played or paused. The overlay is then
    /// hidden and Play enabled again. The next clip after _activeClipIndex is preloaded into the
    /// freed slot.
    /// </summary>
    private void ActivatePreview(PreviewSlot slot, TimeSpan position, bool play)
    {
        if (slot != _activePreview)
        {
            var oldSlot = _activePreview;
            oldSlot.Pause(); oldSlot.SetVolume(0);
            oldSlot.Element.Opacity = 0; Panel.SetZIndex(oldSlot.Element, 0);

            _activePreview = slot;
            _standbyPreview = oldSlot;
        }

        _waitingForClip = false;
        slot.ActivateWhenReady = false;
        slot.PendingPosition = position;
        slot.PendingPlayback = play;
        slot.SetPosition(position);
        slot.Element.Opacity = 1;
        slot.SetVolume(PlaybackVolume);
        Panel.SetZIndex(slot.Element, 1);
        if (play) slot.Play(); else slot.Pause();

        PreviewLoadingProgress.Visibility = Visibility.Collapsed;
        PreviewStatusOverlay.Visibility = Visibility.Collapsed;
        PlayButton.IsEnabled = true;
        PrepareNextClip(_activeClipIndex);
    }

    /// <summary>
    /// Preloads the clip after currentIndex into the standby, paused at its range start. Past the
    /// last clip, the standby is reset unless it is waiting to be activated. A clip whose audio is
    /// preparing or has failed is skipped, as is a standby that already holds the clip.
    /// </summary>
    private void PrepareNextClip(int currentIndex)
    {
        var nextIndex = currentIndex + 1;
        if (nextIndex >= _rows.Count)
        {
            if (!_standbyPreview.ActivateWhenReady) _standbyPreview.Reset(true);
            return;
        }
        var nextRow = _rows[nextIndex];
        var path = Path.GetFullPath(nextRow.SourcePath);
        if (_previewPreparationTasks.ContainsKey(path) ||
            _previewPreparationErrors.ContainsKey(path)) return;

        if (_standbyPreview.Matches(nextIndex, path)) return;
        LoadPreview(_standbyPreview, nextIndex, path, nextRow.Range.Start, play:false,
            activateWhenReady:false);
    }

    /// <summary>
    /// Slots are matched to elements by reference. Any other element gives null, so its events are
    /// ignored.
    /// </summary>
    private PreviewSlot? PreviewFor(WpfMediaElement element) => ReferenceEquals(element, _primaryPreview.Element) ? _primaryPreview :
        ReferenceEquals(element, _secondaryPreview.Element) ? _secondaryPreview : null;
    private PreviewSlot? AudioPreviewFor(WpfMediaElement element) => ReferenceEquals(element, _primaryPreview.AudioElement) ? _primaryPreview :
        ReferenceEquals(element, _secondaryPreview.AudioElement) ? _secondaryPreview : null;

    private void PreviewMediaOpened(object sender, RoutedEventArgs e)
    {
        // A slot without a SourcePath is ignored, so an open event that arrives after the slot
        // lost its source changes nothing.
        if (sender is not WpfMediaElement element || PreviewFor(element) is not { SourcePath: not null } slot) return;
        slot.VideoReady = true;
        PreviewSlotOpened(slot);
    }

    private void PreviewAudioOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not WpfMediaElement element || AudioPreviewFor(element) is not { SourcePath: not null } slot) return;
        slot.AudioReady = true;
        PreviewSlotOpened(slot);
    }

    private void PreviewSlotOpened(PreviewSlot slot)
    {
        // A slot with a separate audio track waits for both elements to open.
        if (!slot.Ready) return;
        if (slot.ActivateWhenReady)
        {
            // Activation uses the pending values, which OpenTimelineClip may have changed while
            // the media was opening.
            ActivatePreview(slot, slot.PendingPosition, slot.PendingPlayback);
            return;
        }
        // A preloaded standby was started only to open its media; it waits paused and muted at
        // the start of its clip until it is swapped in.
        slot.SetPosition(slot.PendingPosition);
        slot.Pause();
        slot.SetVolume(0);
    }

    private void PreviewMediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        if (sender is not WpfMediaElement element || (PreviewFor(element) ?? AudioPreviewFor(element)) is not { SourcePath: not null } slot) return;
        // A failed preload is dropped quietly; opening that clip later loads it again and shows
        // the failure then.
        var shown = slot == _activePreview || slot.ActivateWhenReady;
        // A failure of either the video or the audio element resets the whole slot.
        slot.Reset(clearSource: true);
        if (!shown) return;
        PausePlayback();
        _waitingForClip = false;
        PreviewStatusTitle.Text = "НЕ УДАЛОСЬ ОТКРЫТЬ КЛИП";
        // The overlay shows the player's exception message without a retry button.
        PreviewStatusText.Text = e.ErrorException?.Message ?? "Проигрыватель не смог открыть видео.";
        PreviewLoadingProgress.Visibility = Visibility.Collapsed;
        RetryPreviewButton.Visibility = Visibility.Collapsed;
        PreviewStatusOverlay.Visibility = Visibility.Visible;
    }

    private void PreviewMediaEnded(object sender, RoutedEventArgs e)
    {
        // A file can end a few frames before its probed duration, short of the timer's switch
        // point, so the end of the active video also moves on to the next clip.
        if (sender is WpfMediaElement element && PreviewFor(element) == _activePreview && _playing && !_waitingForClip)
            AdvanceToNextClip();
    }

    /// <summary>
    /// Subtracts clip durations one by one until the remainder fits inside a clip. The last clip
    /// takes any excess, clamped to its duration. Example with durations 10 s and 20 s: 12 s gives
    /// (1, 2 s), exactly 10 s gives (1, 0), and 40 s gives (1, 20 s). With no clips it returns (0,
    /// 0), so each caller here checks _rows.Count first.
    /// </summary>
    private (int ClipIndex, TimeSpan Local) LocatePosition(TimeSpan position)
    {
        var remaining = position;
        for (var i = 0; i < _rows.Count; i++)
        {
            var duration = _rows[i].Range.Duration;
            if (remaining < duration || i == _rows.Count - 1)
                return (i, remaining > duration ? duration : remaining);
            remaining -= duration;
        }
        return (Math.Max(0, _rows.Count - 1), TimeSpan.Zero);
    }

    /// <summary>
    /// Each tick reads the active video's position and brings its audio into line with the video.
    /// Within 30 ms of the clip's end, the tick advances to the next clip. Otherwise the timeline
    /// position is the length of the earlier clips plus the video's offset into its range, never
    /// below zero. Example: clips of 10 s and 20 s, with the second clip's range starting at 60 s;
    /// a video at 65 s gives 15 s.
    /// </summary>
    private void OnTimer(object? sender, EventArgs e)
    {
        if (!_playing || _waitingForClip || _rows.Count == 0) return;
        if (_activeClipIndex < 0 || _activeClipIndex >= _rows.Count)
            _activeClipIndex = LocatePosition(_timelinePosition).ClipIndex;
        var clip = _rows[_activeClipIndex].Range;
        var actual = _activePreview.Element.Position;
        _activePreview.SyncAudioToVideo();
        if (actual >= clip.End - TimeSpan.FromMilliseconds(30)) { AdvanceToNextClip(); return; }
        var local = actual - clip.Start;
        if (local < TimeSpan.Zero) local = TimeSpan.Zero;
        _timelinePosition = PrefixDuration(_activeClipIndex) + local;
        UpdateTimeDisplays(true);
    }

    /// <summary>
    /// After the last clip, playback stops at the total duration. Otherwise the next clip opens and
    /// plays from its range start. If that clip was preloaded in the standby, OpenTimelineClip
    /// swaps it in at once.
    /// </summary>
    private void AdvanceToNextClip()
    {
        if (_activeClipIndex + 1 >= _rows.Count)
        {
            _timelinePosition = TotalDuration;
            PausePlayback();
            UpdateTimeDisplays(false);
            return;
        }
        _activeClipIndex++;
        _timelinePosition = PrefixDuration(_activeClipIndex);
        OpenTimelineClip(_activeClipIndex, _rows[_activeClipIndex].Range.Start, play:true);
        UpdateTimeDisplays(true);
    }

    /// <summary>
    /// Adds up the durations of the clips before the index; Take stops at the end of the list, so
    /// _rows.Count gives the total. Example with durations 10, 20 and 30 s: PrefixDuration(2) is 30
    /// s.
    /// </summary>
    private TimeSpan PrefixDuration(int exclusiveIndex) => TimeSpan.FromTicks(_rows.Take(exclusiveIndex).Sum(row => row.Range.Duration.Ticks));

    private TimeSpan TotalDuration => PrefixDuration(_rows.Count);

    private void TogglePlay(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0) return;
        if (_playing)
        {
            PausePlayback();
            return;
        }
        // Play at the end of the timeline starts again from the beginning.
        if (_timelinePosition >= TotalDuration - TimeSpan.FromMilliseconds(30))
            _timelinePosition = TimeSpan.Zero;
        // _playing is set before the seek because SeekTimeline passes it on as the play flag for
        // the opened clip.
        _playing = true;
        PlayButton.Content = "Ⅱ";
        SeekTimeline(_timelinePosition);
    }

    private void PausePlayback()
    {
        _playing = false;
        // Pending playback is cleared too, so a clip still opening does not start on its own.
        _activePreview.PendingPlayback = false;
        _standbyPreview.PendingPlayback = false;
        // Only the active player is paused here; PreviewSlotOpened pauses a preloaded standby when
        // it opens.
        _activePreview.Pause();
        PlayButton.Content = "▶";
    }

    private void PlayerProgressChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // While dragging, changes only move the shown position and do not open clips. Changes made
        // while _updatingProgress is set are ignored. The debounce timer is restarted on each
        // change, so it elapses only after the value stops changing for its interval.
        if (!_draggingProgress || _updatingProgress) return;
        PreviewTimelinePosition(TimeSpan.FromSeconds(e.NewValue));
        _scrubDebounce.Stop();
        _scrubDebounce.Start();
    }

    private void PlayerProgressMouseDown(object sender, MouseButtonEventArgs e)
    {
        _scrubDebounce.Stop();
        // The play state is saved and playback paused for the scrub; CompleteProgressScrub
        // restores the state.
        _resumePlaybackAfterScrub = _playing;
        if (_playing) PausePlayback();
        _draggingProgress = true;
    }
    private void PlayerProgressMouseUp(object sender, MouseButtonEventArgs e) => CompleteProgressScrub();

    private void CompleteProgressScrub()
    {
        _scrubDebounce.Stop();
        _draggingProgress = false;
        var shouldResume = _resumePlaybackAfterScrub;
        // The play state is restored before the seek, so the clip under the new position opens
        // playing if playback was running. The slider value is in seconds.
        _playing = shouldResume;
        SeekTimeline(TimeSpan.FromSeconds(PlayerProgress.Value));
        PlayButton.Content = shouldResume ? "Ⅱ" : "▶";
        _resumePlaybackAfterScrub = false;
    }

    /// <summary>
    /// Uses the same clamp as SeekTimeline but only refreshes the displays, so no clip is opened
    /// while a drag is in progress.
    /// </summary>
    private void PreviewTimelinePosition(TimeSpan requested)
    {
        var total = TotalDuration;
        _timelinePosition = requested < TimeSpan.Zero ? TimeSpan.Zero : requested > total ? total : requested;
        UpdateTimeDisplays(false);
    }

    private void TimelineBackgroundMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on a thumb or a marker are left to their own handlers. Any other click clears the
        // marker selection and seeks to the clicked time.
        if (FindAncestor<System.Windows.Controls.Primitives.Thumb>(e.OriginalSource as DependencyObject) != null) return;
        if (FindTaggedMarker(e.OriginalSource as DependencyObject) != null) return;
        SelectMarker(null, redraw: true);
        var clickedX = e.GetPosition(TimelineSurface).X;
        SeekTimeline(XToTimelinePosition(clickedX));
    }

    /// <summary>
    /// A playhead drag pauses playback and does not resume it on release, unlike a progress scrub.
    /// The pointer x is clamped to the surface width, so dragging past either end stops at the
    /// start or the end.
    /// </summary>
    private void PlayheadDragStarted(object sender, MouseButtonEventArgs e)
    {
        if (_rows.Count == 0 || _busy || e.ChangedButton != MouseButton.Left) return;
        _draggingPlayhead = true;
        PausePlayback();
        if (sender is UIElement handle) handle.CaptureMouse();
        PreviewTimelinePosition(XToTimelinePosition(
            Math.Clamp(e.GetPosition(TimelineSurface).X, 0, TimelineSurface.Width)));
        e.Handled = true;
    }

    private void PlayheadDragMoved(object sender, MouseEventArgs e)
    {
        if (!_draggingPlayhead || e.LeftButton != MouseButtonState.Pressed) return;
        PreviewTimelinePosition(XToTimelinePosition(
            Math.Clamp(e.GetPosition(TimelineSurface).X, 0, TimelineSurface.Width)));
        e.Handled = true;
    }

    private void PlayheadDragCompleted(object sender, MouseButtonEventArgs e)
    {
        if (!_draggingPlayhead) return;
        _draggingPlayhead = false;
        if (sender is UIElement handle) handle.ReleaseMouseCapture();
        // Only the release seeks and opens a clip; moves during the drag only update the displays.
        SeekTimeline(XToTimelinePosition(
            Math.Clamp(e.GetPosition(TimelineSurface).X, 0, TimelineSurface.Width)));
        e.Handled = true;
    }

    /// <summary>
    /// Picks the marker nearest to the click by horizontal pixel distance, skipping markers with no
    /// timeline position. The editor opens only when that marker is within 18 pixels. Example:
    /// markers at x 100 and 130 and a click at 118 give distances 18 and 12, so the marker at 130
    /// is chosen.
    /// </summary>
    private void PlayheadRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_markers.Count == 0) return;
        var clickedX = e.GetPosition(TimelineSurface).X;
        TimelineMarker? nearest = null;
        var nearestDistance = double.MaxValue;
        foreach (var marker in _markers)
        {
            if (!TryGetMarkerTimelinePosition(marker, out var position)) continue;
            var distance = Math.Abs(TimelineTimeToX(position) - clickedX);
            if (distance < nearestDistance) { nearest = marker; nearestDistance = distance; }
        }
        if (nearest == null || nearestDistance > 18) return;
        SelectMarker(nearest, redraw: false);
        BeginMarkerEdit(nearest);
        e.Handled = true;
    }

    private void AddMarkerAtPlayhead(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0 || _busy) return;
        // A null authentication or subscription blocks the action just as a plan without Timecodes
        // does.
        if (_authentication?.CurrentSubscription?.Plan.Timecodes != true)
        {
            ShowPlanRestriction("Метки важных моментов доступны на тарифе «Основной» и выше.");
            return;
        }
        if (_markers.Count >= 100)
        {
            MessageBox.Show(this, "На одно видео можно добавить не более 100 таймкодов.",
                "Лимит таймкодов", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        PausePlayback();
        var target = LocatePosition(_timelinePosition);
        var row = _rows[target.ClipIndex];
        _editingMarker = null;
        // The draft stores the clip id and a position in source time (range start plus offset),
        // while the editor is given the timeline position. A null _editingMarker marks the draft
        // as a new marker.
        _markerDraft = new TimelineMarker(Guid.NewGuid(), row.ClipId,
            row.Range.Start + target.Local, string.Empty);
        OpenMarkerEditor("НОВАЯ МЕТКА", string.Empty, _timelinePosition);
    }

    private void EditSelectedMarker(object sender, RoutedEventArgs e)
    {
        // Does nothing when no marker is selected.
        if (_selectedMarker != null) BeginMarkerEdit(_selectedMarker);
    }
}
