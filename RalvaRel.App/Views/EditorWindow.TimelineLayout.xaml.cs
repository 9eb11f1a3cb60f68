/*
 * Lays out and edits the clip timeline by walking the ordered clip rows, where each row adds its
 * Range.Duration in time and its Width in pixels. TimelineTimeToX and XToTimelinePosition convert
 * between time and pixels this way, and the ruler, markers, playhead, auto-scroll and wheel zoom
 * all build on those conversions. UpdateTimelineLayout resizes the surface and redraws from the
 * current rows, so it runs after clips, zoom or viewport change. A marker is stored as a clip id
 * plus a source time, and it appears on the timeline only while some row with that id covers that
 * time. Snapshots of clips and markers feed an undo stack capped at 60 entries, and ReplaceClips
 * and ReplaceSnapshot rebuild the rows from such states.
 */
using RalvaRel.App.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace RalvaRel.App.Views {
    public partial class EditorWindow : Window {
        /// <summary>
        /// Ctrl+wheel zooms around the pointer and Shift+wheel pans. A wheel event with neither
        /// modifier is left unhandled, so the scroll viewer scrolls as usual.
        /// </summary>
        private void TimelineMouseWheel(object sender, MouseWheelEventArgs e) {
            if (TimelineScroll == null || ZoomSlider == null) {
                return;
            }
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
                // The pointer x is clamped into the viewport, and the timeline time under it is
                // captured before zooming so that time can stay under the pointer afterwards.
                double pointerX = Math.Clamp(e.GetPosition(TimelineScroll).X, 0.0, TimelineScroll.ViewportWidth);
                TimeSpan anchorTime = XToTimelinePosition(TimelineScroll.HorizontalOffset + pointerX);
                // One standard notch (Delta 120) scales the zoom by 1.22. Two notches the other
                // way (Delta -240) scale it by 1.22^-2, about 0.67, and the result is clamped to
                // the slider's range.
                double notches = e.Delta / 120.0;
                double zoomFactor = Math.Pow(1.22, notches);
                ZoomSlider.Value = Math.Clamp(ZoomSlider.Value * zoomFactor, ZoomSlider.Minimum, ZoomSlider.Maximum);
                // The scroll is deferred to Loaded priority so the anchor's new x is computed
                // after the zoom change has been laid out. Computing it now would use the old row
                // widths.
                Dispatcher.BeginInvoke(() => {
                    TimelineScroll.ScrollToHorizontalOffset(TimelineTimeToX(anchorTime) - pointerX);
                }, DispatcherPriority.Loaded);
                e.Handled = true;
            } else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) {
                // Each notch pans 18% of the viewport, and never less than 90 px. Wheel-up
                // (positive Delta) moves left.
                double panStep = Math.Max(90.0, TimelineScroll.ViewportWidth * 0.18);
                int direction = ((e.Delta > 0) ? (-1) : 1);
                TimelineScroll.ScrollToHorizontalOffset(TimelineScroll.HorizontalOffset + direction * panStep);
                e.Handled = true;
            }
        }
        private void TimelineViewportChanged(object sender, SizeChangedEventArgs e) {
            if (_ready) {
                UpdateTimelineLayout();
            }
        }
        /// <summary>
        /// Undo is capped at 60 snapshots. A Stack enumerates newest first, so Take(60) keeps the
        /// newest 60, and Reverse pushes them back oldest first so the newest is again on top.
        /// Anything older than those 60 is dropped.
        /// </summary>
        private void PushHistory() {
            _undo.Push(CurrentSnapshot());
            if (_undo.Count > 60) {
                TimelineSnapshot[] newest = _undo.Take(60).Reverse().ToArray();
                _undo.Clear();
                foreach (TimelineSnapshot snapshot in newest) {
                    _undo.Push(snapshot);
                }
            }
        }
        /// <summary>
        /// Rebuilds clip rows from the given states and drops all markers. Clips shorter than 80 ms
        /// are discarded. Positions are renumbered 1..n in order. activeClipIndex is clamped into
        /// range and ignored when no rows remain.
        /// </summary>
        private void ReplaceClips(IEnumerable<TimelineClipState> clips, int activeClipIndex = 0) {
            _rows.Clear();
            _markers.Clear();
            _selectedMarker = null;
            foreach (TimelineClipState state in from clip in clips
                                                where clip.Range.Duration >= TimeSpan.FromMilliseconds(80.0)
                                                select clip) {
                _rows.Add(new IntervalRow(_rows.Count + 1, state.ClipId, state.SourcePath, state.SourceDuration, state.Range));
            }
            ApplyVisuals();
            if (_rows.Count > 0) {
                ClipsList.SelectedIndex = Math.Clamp(activeClipIndex, 0, _rows.Count - 1);
            }
            UpdateTimelineLayout();
        }
        /// <summary>
        /// Uses the same 80 ms filter as ReplaceClips but also restores the snapshot's markers.
        /// Markers whose clip was filtered out remain in _markers but cannot be placed, so they are
        /// not drawn or exported.
        /// </summary>
        private void ReplaceSnapshot(TimelineSnapshot snapshot, int selectedIndex = 0) {
            _rows.Clear();
            foreach (TimelineClipState state in from clip in snapshot.Clips
                                                where clip.Range.Duration >= TimeSpan.FromMilliseconds(80.0)
                                                select clip) {
                _rows.Add(new IntervalRow(_rows.Count + 1, state.ClipId, state.SourcePath, state.SourceDuration, state.Range));
            }
            _markers.Clear();
            foreach (TimelineMarkerState marker in snapshot.Markers) {
                _markers.Add(new TimelineMarker(marker.Id, marker.ClipId, marker.SourceTime, marker.Label));
            }
            _selectedMarker = null;
            ApplyVisuals();
            if (_rows.Count > 0) {
                ClipsList.SelectedIndex = Math.Clamp(selectedIndex, 0, _rows.Count - 1);
            }
            UpdateTimelineLayout();
        }
        /// <summary>
        /// Row width comes from _pixelsPerSecond. Audio status is looked up by full path: a pending
        /// preparation task wins over a recorded error, and a path with neither counts as Ready.
        /// </summary>
        private void ApplyVisuals() {
            foreach (IntervalRow row in _rows) {
                row.UpdateVisuals(_pixelsPerSecond, ThumbnailFor(row.SourcePath));
                string key = System.IO.Path.GetFullPath(row.SourcePath);
                row.AudioStatus = (_previewPreparationTasks.ContainsKey(key) ? AudioPreparationStatus.Preparing : (_previewPreparationErrors.ContainsKey(key) ? AudioPreparationStatus.Failed : AudioPreparationStatus.Ready));
            }
        }

        /// <summary>
        /// Restores the 1..n Position sequence in current row order after rows are reordered or
        /// removed.
        /// </summary>
        private void Renumber() {
            for (int i = 0; i < _rows.Count; i++) {
                _rows[i].Position = i + 1;
            }
        }

        private TimelineClipState[] CurrentClipStates() {
            return _rows.Select((IntervalRow row) => new TimelineClipState(row.ClipId, row.SourcePath, row.SourceDuration, row.Range)).ToArray();
        }

        /// <summary>
        /// Builds fresh state records for clips and markers; the marker query is materialised with
        /// ToArray so the snapshot does not depend on later changes to _markers.
        /// </summary>
        private TimelineSnapshot CurrentSnapshot() {
            IEnumerable<TimelineMarkerState> markers = _markers.Select((TimelineMarker marker) => new TimelineMarkerState(marker.Id, marker.ClipId, marker.SourceTime, marker.Label));
            return new TimelineSnapshot(CurrentClipStates(), markers.ToArray());
        }
        /// <summary>
        /// Produces the clip list in row order without clip ids.
        /// </summary>
        private IReadOnlyList<VideoTimelineClip> CurrentClips() {
            return _rows.Select((IntervalRow row) => new VideoTimelineClip(row.SourcePath, row.SourceDuration, row.Range)).ToArray();
        }
        /// <summary>
        /// Only markers that can currently be placed are included. Each position is rounded to
        /// whole milliseconds and clamped into the int range, so 12.3456 s becomes 12346. The
        /// result is sorted by position.
        /// </summary>
        private IReadOnlyList<WebsiteTimecode> CurrentWebsiteTimecodes() {
            List<WebsiteTimecode> list = new List<WebsiteTimecode>(_markers.Count);
            foreach (TimelineMarker marker in _markers) {
                if (TryGetMarkerTimelinePosition(marker, out var position)) {
                    int positionMs = (int)Math.Clamp(Math.Round(position.TotalMilliseconds), 0.0, int.MaxValue);
                    list.Add(new WebsiteTimecode(positionMs, marker.Label));
                }
            }
            return (from timecode in list
                    orderby timecode.PositionMs
                    select timecode).ToArray();
        }
        /// <summary>
        /// Thumbnails are cached per source path exactly as given, with no full-path normalisation.
        /// Null means none is cached yet.
        /// </summary>
        private BitmapSource? ThumbnailFor(string sourcePath) {
            if (_thumbnails.TryGetValue(sourcePath, out BitmapSource value)) {
                return value;
            }
            return null;
        }
        /// <summary>
        /// Stops playback and resets both preview players before relayout. With no rows left, the
        /// "add video" prompt overlay is shown. The final seek either keeps _timelinePosition or
        /// returns to the start.
        /// </summary>
        private void ResetPlaybackAfterEdit(bool keepPosition = false) {
            PausePlayback();
            ResetPreviewPlayers();
            // A floor of 0.001 keeps the progress slider's range non-zero even when the timeline
            // is empty.
            PlayerProgress.Maximum = Math.Max(0.001, TotalDuration.TotalSeconds);
            UpdateTimelineLayout();
            if (_rows.Count == 0) {
                PreviewStatusTitle.Text = "ДОБАВЬТЕ ВИДЕО";
                PreviewStatusText.Text = "Перетащите MP4 из медиатеки на ленту или дважды кликните файл.";
                PreviewLoadingProgress.Visibility = Visibility.Collapsed;
                RetryPreviewButton.Visibility = Visibility.Collapsed;
                PreviewStatusOverlay.Visibility = Visibility.Visible;
            }
            SeekTimeline(keepPosition ? _timelinePosition : TimeSpan.Zero);
        }
        /// <summary>
        /// The primary player always becomes active, fully visible, at the playback volume, and on
        /// top. The secondary player becomes the hidden, muted standby beneath it.
        /// </summary>
        private void ResetPreviewPlayers() {
            _primaryPreview.Reset(true);
            _secondaryPreview.Reset(true);
            _activePreview = _primaryPreview;
            _standbyPreview = _secondaryPreview;
            _activePreview.Element.Opacity = 1.0;
            _activePreview.SetVolume(PlaybackVolume);
            _standbyPreview.Element.Opacity = 0.0;
            _standbyPreview.SetVolume(0.0);
            Panel.SetZIndex(_activePreview.Element, 1);
            Panel.SetZIndex(_standbyPreview.Element, 0);
            _waitingForClip = false;
        }
        /// <summary>
        /// Does nothing until TimelineSurface exists. Everything drawn here depends on the current
        /// row widths and TotalDuration.
        /// </summary>
        private void UpdateTimelineLayout() {
            if (TimelineSurface == null) {
                return;
            }
            // The surface is at least 800 px, at least the scroll viewer's width, and at least the
            // total row width plus 2. Rows of 300 and 450 px in a 1000 px viewer give 1000. Rows
            // totalling 1500 px give 1502.
            double surfaceWidth = Math.Max(Math.Max(800.0, TimelineScroll?.ActualWidth ?? 0.0), _rows.Sum((IntervalRow row) => row.Width) + 2.0);
            TimelineSurface.Width = surfaceWidth;
            PlayheadCanvas.Width = surfaceWidth;
            MarkerCanvas.Width = surfaceWidth;
            // 127 matches the height of each marker element built in DrawMarkers.
            MarkerCanvas.Height = 127.0;
            DrawRuler();
            DrawMarkers();
            UpdatePlayhead();
            DurationText.Text = "Результат  " + Format(TotalDuration);
            EmptyTimelineHint.Visibility = ((_rows.Count == 0) ? Visibility.Visible : Visibility.Collapsed);
            PreviewZoomControls.Visibility = ((_rows.Count == 0) ? Visibility.Collapsed : Visibility.Visible);
            // An empty timeline hides the preview zoom controls and snaps the preview zoom back to
            // 1.
            if (_rows.Count == 0 && Math.Abs(_previewZoom - 1.0) > 0.001) {
                SetPreviewZoom(1.0);
            }
            PlayerProgress.Maximum = Math.Max(0.001, TotalDuration.TotalSeconds);
            UpdateSeekButtonLabels();
        }
        /// <summary>
        /// Either label may be null, so each is checked before it is set.
        /// </summary>
        private void UpdateSeekButtonLabels() {
            string text = FormatSeekStep(SelectedSeekStep.TotalSeconds);
            if (BackStepText != null) {
                BackStepText.Text = "−" + text;
            }
            if (ForwardStepText != null) {
                ForwardStepText.Text = "+" + text;
            }
        }
        /// <summary>
        /// Steps under one second get one decimal place (0.5 becomes "0.5"); longer steps are whole
        /// numbers (2 becomes "2"). The invariant culture keeps the decimal point as a dot.
        /// </summary>
        private static string FormatSeekStep(double seconds) {
            return seconds.ToString((seconds < 1.0) ? "0.0" : "0", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Tick marks go at the smallest step from the list that is at least 75 px wide. At 20 px/s
        /// the minimum is 3.75 s, so ticks fall every 5 s. Zoom levels below 1 px/s are treated as
        /// 1 px/s.
        /// </summary>
        private void DrawRuler() {
            if (RulerCanvas == null) {
                return;
            }
            RulerCanvas.Children.Clear();
            double totalSeconds = TotalDuration.TotalSeconds;
            if (totalSeconds > 0.0) {
                double minimumInterval = 75.0 / Math.Max(1.0, _pixelsPerSecond);
                double interval = new double[] { 1.0, 2.0, 5.0, 10.0, 15.0, 30.0, 60.0, 120.0, 300.0, 600.0 }.FirstOrDefault((double value) => value >= minimumInterval);
                if (interval <= 0.0) {
                    interval = 600.0;
                }
                // The 0.001 s tolerance lets a tick at exactly the total duration be drawn despite
                // floating-point drift from repeated addition.
                for (double s = 0.0; s <= totalSeconds + 0.001; s += interval) {
                    double x = TimelineTimeToX(TimeSpan.FromSeconds(s));
                    Line tick = new Line {
                        X1 = x,
                        X2 = x,
                        Y1 = 16.0,
                        Y2 = 27.0,
                        Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 83, 78)),
                        StrokeThickness = 1.0
                    };
                    RulerCanvas.Children.Add(tick);
                    TextBlock label = new TextBlock {
                        Text = FormatRuler(TimeSpan.FromSeconds(s)),
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(126, 138, 131)),
                        FontSize = 9.0
                    };
                    Canvas.SetLeft(label, x + 4.0);
                    Canvas.SetTop(label, 2.0);
                    RulerCanvas.Children.Add(label);
                }
            }
        }
        /// <summary>
        /// UpdateVideoDescription runs on every call, even when redrawing is skipped. While a
        /// marker is being dragged the canvas is not rebuilt, so the dragged element is not
        /// replaced mid-drag.
        /// </summary>
        private void DrawMarkers() {
            UpdateVideoDescription();
            if (MarkerCanvas == null || _markerDragging) {
                return;
            }
            MarkerCanvas.Children.Clear();
            (TimelineMarker, TimeSpan)[] placedMarkers = _markers
                .Select((TimelineMarker marker) => TryGetMarkerTimelinePosition(marker, out var pos) ? ((TimelineMarker, TimeSpan)?)(marker, pos) : null)
                .Where(((TimelineMarker, TimeSpan)? value) => value.HasValue)
                .Select(((TimelineMarker, TimeSpan)? value) => value.Value)
                .OrderBy(((TimelineMarker, TimeSpan) value) => value.Item2)
                .ThenBy(((TimelineMarker, TimeSpan) value) => value.Item1.Label, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            for (int i = 0; i < placedMarkers.Length; i++) {
                var (timelineMarker, timelinePosition) = placedMarkers[i];
                bool isSelected = timelineMarker == _selectedMarker;
                // The marker itself is stored in Tag for the shared mouse handlers. The 40 px
                // width gives a wider grab area than the visible stem.
                Canvas canvas = new Canvas {
                    Width = 40.0,
                    Height = 127.0,
                    Cursor = Cursors.SizeWE,
                    Tag = timelineMarker,
                    ToolTip = Format(timelinePosition) + " — " + timelineMarker.Label + "\nПеретащите для изменения времени. Двойной клик — переименовать."
                };
                Line stem = new Line {
                    X1 = 20.0,
                    X2 = 20.0,
                    Y1 = 22.0,
                    Y2 = 127.0,
                    Stroke = (isSelected ? Brushes.White : ((Brush)FindResource("WarningBrush"))),
                    StrokeThickness = (isSelected ? 2.0 : 1.5),
                    Opacity = 0.9
                };
                canvas.Children.Add(stem);
                Border badge = new Border {
                    Width = 28.0,
                    Height = 22.0,
                    Background = (isSelected ? Brushes.White : ((Brush)FindResource("WarningBrush"))),
                    BorderBrush = (isSelected ? ((Brush)FindResource("AccentBrush")) : new SolidColorBrush(System.Windows.Media.Color.FromRgb(72, 62, 24))),
                    BorderThickness = new Thickness(isSelected ? 2 : 1),
                    CornerRadius = new CornerRadius(3.0),
                    Child = new TextBlock {
                        Text = (i + 1).ToString(CultureInfo.InvariantCulture),
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(9, 12, 11)),
                        FontSize = 11.0,
                        FontWeight = FontWeights.Black,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                Canvas.SetLeft(badge, 6.0);
                canvas.Children.Add(badge);
                canvas.PreviewMouseLeftButtonDown += MarkerMouseLeftButtonDown;
                canvas.PreviewMouseMove += MarkerMouseMove;
                canvas.PreviewMouseLeftButtonUp += MarkerMouseLeftButtonUp;
                // Right-click selects the marker without redrawing and opens label editing. It is
                // marked handled so the click does not reach the timeline underneath.
                canvas.PreviewMouseRightButtonDown += delegate (object _, System.Windows.Input.MouseButtonEventArgs args) {
                    SelectMarker(timelineMarker, redraw: false);
                    BeginMarkerEdit(timelineMarker);
                    args.Handled = true;
                };
                // Shifting left by 20 centres the 40 px element, with its stem at x 20, on the
                // marker's timeline x.
                Canvas.SetLeft(canvas, TimelineTimeToX(timelinePosition) - 20.0);
                Canvas.SetTop(canvas, 0.0);
                MarkerCanvas.Children.Add(canvas);
            }
        }
        /// <summary>
        /// Rows are walked in order while their durations are summed to find each row's start. The
        /// first row with the marker's clip id whose [Start, End) range contains the source time
        /// wins immediately. A time exactly equal to a row's End is remembered (the last such row)
        /// and used only if no row contains it, mapping to that row's end. With one source split
        /// into rows [0,10) and [10,20), a marker at 10 s lands at the start of the second row.
        /// </summary>
        private bool TryGetMarkerTimelinePosition(TimelineMarker marker, out TimeSpan position) {
            TimeSpan clipStart = TimeSpan.Zero;
            (IntervalRow, TimeSpan)? endMatch = null;
            foreach (IntervalRow row in _rows) {
                if (row.ClipId == marker.ClipId) {
                    if (marker.SourceTime >= row.Range.Start && marker.SourceTime < row.Range.End) {
                        position = clipStart + (marker.SourceTime - row.Range.Start);
                        return true;
                    }
                    if (marker.SourceTime == row.Range.End) {
                        endMatch = (row, clipStart);
                    }
                }
                clipStart += row.Range.Duration;
            }
            if (endMatch.HasValue) {
                (IntervalRow, TimeSpan) match = endMatch.GetValueOrDefault();
                position = match.Item2 + match.Item1.Range.Duration;
                return true;
            }
            position = TimeSpan.Zero;
            return false;
        }
        /// <summary>
        /// Removes every marker that no row can place. If the selected marker was among them, the
        /// selection is cleared and the delete button is disabled.
        /// </summary>
        private void PruneOrphanedMarkers() {
            TimelineMarker[] orphaned = (from marker in _markers
                                      where !TryGetMarkerTimelinePosition(marker, out var _)
                                      select marker).ToArray();
            foreach (TimelineMarker marker in orphaned) {
                _markers.Remove(marker);
            }
            if (_selectedMarker != null && !_markers.Contains(_selectedMarker)) {
                _selectedMarker = null;
                DeleteMarkerButton.IsEnabled = false;
            }
        }
        /// <summary>
        /// Walks the rows, subtracting each row's duration until the time fits, then interpolates
        /// linearly across that row's width. With rows of 10 s at 200 px and 5 s at 150 px, 12 s
        /// maps to 200 + 150 × 2/5 = 260. A time on a boundary maps to the end of the earlier row.
        /// A time past the last row maps to the total width.
        /// </summary>
        private double TimelineTimeToX(TimeSpan position) {
            if (_rows.Count == 0) {
                return 0.0;
            }
            TimeSpan remaining = position;
            double clipLeft = 0.0;
            foreach (IntervalRow row in _rows) {
                if (remaining <= row.Range.Duration) {
                    // The 0.001 s floor avoids dividing by zero for a zero-length range.
                    return clipLeft + row.Width * Math.Clamp(remaining.TotalSeconds / Math.Max(0.001, row.Range.Duration.TotalSeconds), 0.0, 1.0);
                }
                remaining -= row.Range.Duration;
                clipLeft += row.Width;
            }
            return clipLeft;
        }
        /// <summary>
        /// The inverse of TimelineTimeToX. Negative x is treated as 0, and x beyond the last row
        /// gives TotalDuration. In the example above, 260 px uses up the first 200 px and then 60
        /// of 150, giving 10 + 5 × 60/150 = 12 s.
        /// </summary>
        private TimeSpan XToTimelinePosition(double x) {
            double remainingX = Math.Max(0.0, x);
            TimeSpan clipStart = TimeSpan.Zero;
            foreach (IntervalRow row in _rows) {
                if (remainingX <= row.Width) {
                    return clipStart + TimeSpan.FromSeconds(row.Range.Duration.TotalSeconds * remainingX / Math.Max(1.0, row.Width));
                }
                remainingX -= row.Width;
                clipStart += row.Range.Duration;
            }
            return TotalDuration;
        }
        /// <summary>
        /// The line, head and hit area are each shifted left by a fixed offset relative to the
        /// playhead's x.
        /// </summary>
        private void UpdatePlayhead() {
            if (PlayheadLine == null) {
                return;
            }
            double x = TimelineTimeToX(_timelinePosition);
            Canvas.SetLeft(PlayheadLine, x - 1.0);
            Canvas.SetLeft(PlayheadHead, x - 5.5);
            Canvas.SetLeft(PlayheadHitArea, x - 12.0);
        }
        /// <summary>
        /// _updatingProgress is true only while the slider value is set here. With autoScroll on,
        /// the view scrolls just enough to keep the playhead at least 35 px inside whichever
        /// viewport edge it has crossed.
        /// </summary>
        private void UpdateTimeDisplays(bool autoScroll = false) {
            if (CurrentTimeText != null) {
                _updatingProgress = true;
                PlayerProgress.Value = Math.Clamp(_timelinePosition.TotalSeconds, 0.0, PlayerProgress.Maximum);
                _updatingProgress = false;
                CurrentTimeText.Text = Format(_timelinePosition) + "  /  " + Format(TotalDuration);
                DurationText.Text = "Результат  " + Format(TotalDuration);
                UpdatePlayhead();
                if (autoScroll && TimelineScroll != null) {
                    double playheadX = TimelineTimeToX(_timelinePosition);
                    if (playheadX < TimelineScroll.HorizontalOffset + 35.0) {
                        TimelineScroll.ScrollToHorizontalOffset(Math.Max(0.0, playheadX - 35.0));
                    } else if (playheadX > TimelineScroll.HorizontalOffset + TimelineScroll.ViewportWidth - 35.0) {
                        TimelineScroll.ScrollToHorizontalOffset(playheadX - TimelineScroll.ViewportWidth + 35.0);
                    }
                }
            }
        }
    }
}
