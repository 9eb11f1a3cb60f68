/*
 * Handles the editor's timeline interaction: timeline markers, clip reordering by drag and drop,
 * dropping video files onto the timeline or preview, splitting, trimming, removing, undo, reset
 * and zoom. Markers are stored as a clip id plus a source time rather than a timeline time, so
 * they move with their clip when clips are reordered, split or trimmed. Each edit calls
 * PushHistory before it mutates _rows or _markers so that UndoEdit can pop the previous snapshot.
 * Drag handlers share fields (_draggedClip, _dragStart, _pressedOnTrim, _draggedMarker,
 * _markerDragging) that a mouse-down sets and the matching move or up handler reads and clears.
 * Most structural edits end with Renumber and ResetPlaybackAfterEdit so that numbering and
 * playback follow the new clip order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using RalvaRel.Core.Models;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;
using WpfDragEventArgs = System.Windows.DragEventArgs;

namespace RalvaRel.App.Views;

public partial class EditorWindow : Window
{
    /// <summary>
    /// Opens the editor only for a marker whose clip still resolves to a timeline position. Draft
    /// and edited marker are the same object here, which is how ConfirmMarkerEdit tells an edit
    /// from a new marker.
    /// </summary>
    private void BeginMarkerEdit(TimelineMarker marker)
    {
        if (!TryGetMarkerTimelinePosition(marker, out var position))
            return;

        PausePlayback();
        _editingMarker = marker;
        _markerDraft = marker;
        OpenMarkerEditor("ИЗМЕНИТЬ МЕТКУ", marker.Label, position);
    }

    /// <summary>
    /// The Delete button and the confirm caption depend on _editingMarker, so callers must set it
    /// before calling this.
    /// </summary>
    private void OpenMarkerEditor(string heading, string label, TimeSpan position)
    {
        MarkerEditorHeading.Text = heading;
        MarkerEditorTime.Text = Format(position);
        MarkerNameInput.Text = label;
        MarkerPopupDeleteButton.Visibility = _editingMarker is null ? Visibility.Collapsed : Visibility.Visible;
        MarkerConfirmButton.Content = _editingMarker is null ? "Добавить" : "Сохранить";

        // The popup is placed relative to the scroll viewer, so the marker's surface x is shifted
        // by the scroll offset and then clamped to stay at least 8 px inside the viewport. For
        // example, a 1000 px viewport with the marker at viewport x 500 gives an offset of 335,
        // while a marker at x 50 gives -115, which is clamped to 8.
        var viewportWidth = TimelineScroll.ViewportWidth > 0 ? TimelineScroll.ViewportWidth : TimelineScroll.ActualWidth;
        var surfaceX = TimelineTimeToX(position);
        var viewportX = surfaceX - TimelineScroll.HorizontalOffset;
        MarkerEditorPopup.Placement = PlacementMode.Relative;
        MarkerEditorPopup.PlacementTarget = TimelineScroll;
        MarkerEditorPopup.HorizontalOffset = Math.Clamp(viewportX - 165, 8, Math.Max(8, viewportWidth - 338));
        MarkerEditorPopup.VerticalOffset = 34;
        MarkerEditorPopup.IsOpen = true;
        // Focus is deferred to Input priority so the text box is focused and selected once the
        // popup has opened.
        Dispatcher.BeginInvoke(() =>
        {
            MarkerNameInput.Focus();
            MarkerNameInput.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// The label is applied only here, so cancelling leaves the marker untouched. A blank label
    /// gets the next free default name.
    /// </summary>
    private void ConfirmMarkerEdit(object sender, RoutedEventArgs e)
    {
        if (_markerDraft is null)
            return;

        var label = MarkerNameInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(label))
            label = NextDefaultMarkerName();

        // A new marker is always a history step. An edited one becomes a step only when its label
        // changes under ordinal comparison, so confirming an unchanged name adds nothing to undo.
        if (_editingMarker is null)
        {
            PushHistory();
            _markerDraft.Label = label;
            _markers.Add(_markerDraft);
            SelectMarker(_markerDraft, redraw: false);
        }
        else if (!string.Equals(_editingMarker.Label, label, StringComparison.Ordinal))
        {
            PushHistory();
            _editingMarker.Label = label;
        }

        MarkerEditorPopup.IsOpen = false;
        _editingMarker = null;
        _markerDraft = null;
        DrawMarkers();
        UpdateSelectedMarkerText();
    }

    /// <summary>
    /// Cancel pushes no history, because nothing has been written to the marker yet.
    /// </summary>
    private void CancelMarkerEdit(object sender, RoutedEventArgs e)
    {
        MarkerEditorPopup.IsOpen = false;
        _editingMarker = null;
        _markerDraft = null;
    }

    private void MarkerEditorKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ConfirmMarkerEdit(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CancelMarkerEdit(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The counter advances on every candidate, including skipped ones. With _markerSequence at 3
    /// and a marker already named "метка 3" (case-insensitive), this returns "Метка 4" and leaves
    /// the counter at 5.
    /// </summary>
    private string NextDefaultMarkerName()
    {
        string candidate;
        do
        {
            candidate = $"Метка {_markerSequence++}";
        }
        while (_markers.Any(marker => string.Equals(marker.Label, candidate, StringComparison.OrdinalIgnoreCase)));
        return candidate;
    }

    /// <summary>
    /// The status text is reset unconditionally, even if a clip was selected as well.
    /// </summary>
    private void DeleteSelectedMarker(object sender, RoutedEventArgs e)
    {
        if (_selectedMarker is null)
            return;
        PushHistory();
        _markers.Remove(_selectedMarker);
        _selectedMarker = null;
        DeleteMarkerButton.IsEnabled = false;
        DrawMarkers();
        SelectedClipText.Text = "ФРАГМЕНТ НЕ ВЫБРАН";
    }

    private void DeleteMarkerFromEditor(object sender, RoutedEventArgs e)
    {
        if (_editingMarker is null)
            return;
        // Selecting first makes DeleteSelectedMarker act on the marker being edited, which then
        // also gets a history step.
        SelectMarker(_editingMarker, redraw: false);
        DeleteSelectedMarker(sender, e);
        MarkerEditorPopup.IsOpen = false;
        _editingMarker = null;
        _markerDraft = null;
    }

    /// <summary>
    /// Marker and clip selection are kept mutually exclusive. Clearing ClipsList here does not
    /// clear the marker again, because ClipSelectionChanged drops the marker only when a row is
    /// selected.
    /// </summary>
    private void SelectMarker(TimelineMarker? marker, bool redraw = true)
    {
        _selectedMarker = marker;
        DeleteMarkerButton.IsEnabled = marker is not null;
        if (marker is not null)
            ClipsList.SelectedItem = null;
        UpdateSelectedMarkerText();
        if (redraw)
            DrawMarkers();
    }

    private void UpdateSelectedMarkerText()
    {
        if (_selectedMarker is not null && TryGetMarkerTimelinePosition(_selectedMarker, out var position))
        {
            SelectedClipText.Text = $"МЕТКА  //  {Format(position)}  //  {_selectedMarker.Label}";
            return;
        }

        // If the marker cannot be resolved, the text is reset only when no clip is selected, so a
        // clip's status line is kept.
        if (ClipsList.SelectedItem is not IntervalRow)
            SelectedClipText.Text = "ФРАГМЕНТ НЕ ВЫБРАН";
    }

    private void MarkerMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement visual || visual.Tag is not TimelineMarker marker)
            return;

        SelectMarker(marker, redraw: false);
        // A double click edits the marker. A single press only arms a possible drag, and the mouse
        // is captured so moves beyond the small marker visual still arrive.
        if (e.ClickCount >= 2)
        {
            BeginMarkerEdit(marker);
            e.Handled = true;
            return;
        }

        _draggedMarker = marker;
        _draggedMarkerVisual = visual;
        _markerDragStart = e.GetPosition(TimelineSurface);
        _markerDragging = false;
        visual.CaptureMouse();
        e.Handled = true;
    }

    private void MarkerMouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedMarker is null || _draggedMarkerVisual is null || e.LeftButton != MouseButtonState.Pressed)
            return;
        var point = e.GetPosition(TimelineSurface);
        // Movement under 4 px in both axes still counts as a click. History is pushed once, when
        // the drag actually starts, not on every move.
        if (!_markerDragging)
        {
            if (Math.Abs(point.X - _markerDragStart.X) < 4 && Math.Abs(point.Y - _markerDragStart.Y) < 4)
                return;
            PushHistory();
            _markerDragging = true;
        }
        // The marker is reassigned to the clip under the pointer, and its visual is moved directly
        // (offset 20 px left) instead of redrawing all markers on each move.
        AssignMarkerToTimelinePosition(_draggedMarker, XToTimelinePosition(point.X));
        UpdateVideoDescription();
        Canvas.SetLeft(_draggedMarkerVisual, Math.Clamp(point.X, 0, TimelineSurface.Width) - 20);
        UpdateSelectedMarkerText();
        e.Handled = true;
    }

    private void MarkerMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_draggedMarker is null || _draggedMarkerVisual is null)
            return;
        var marker = _draggedMarker;
        var dragged = _markerDragging;
        _draggedMarkerVisual.ReleaseMouseCapture();
        _draggedMarker = null;
        _draggedMarkerVisual = null;
        _markerDragging = false;
        // A press and release without a drag seeks the playhead to the marker. Either way,
        // DrawMarkers snaps the visual back to the marker's resolved position.
        if (!dragged && TryGetMarkerTimelinePosition(marker, out var markerPosition))
            SeekTimeline(markerPosition);
        DrawMarkers();
        e.Handled = true;
    }

    /// <summary>
    /// Converts a timeline time to clip id and source time using LocatePosition's row index and
    /// offset. For example, a row with range 10–20 s and an offset of 3 s gives a SourceTime of 13
    /// s.
    /// </summary>
    private void AssignMarkerToTimelinePosition(TimelineMarker marker, TimeSpan position)
    {
        var (index, offset) = LocatePosition(position);
        var row = _rows[index];
        marker.ClipId = row.ClipId;
        marker.SourceTime = row.Range.Start + offset;
    }

    private void ClipMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border { DataContext: IntervalRow row })
            return;
        // A press on a trim Thumb is remembered, so ClipMouseMove will not start a reorder drag
        // and the click does not seek.
        _pressedOnTrim = FindAncestor<Thumb>(e.OriginalSource as DependencyObject) is not null;
        _draggedClip = _rows.Count > 1 ? row : null;
        _dragStart = e.GetPosition((Border)sender);
        ClipsList.SelectedItem = row;
        if (!_pressedOnTrim)
        {
            // The click's fraction of the clip width maps into the clip's duration. For example, x
            // 50 on a 200 px clip lasting 8 s seeks 2 s past the clips before it.
            var progress = Math.Clamp(_dragStart.X / Math.Max(1, ((Border)sender).ActualWidth), 0, 1);
            SeekTimeline(PrefixDuration(_rows.IndexOf(row)) + TimeSpan.FromTicks((long)(row.Range.Duration.Ticks * progress)));
        }
    }

    private void ClipMouseMove(object sender, MouseEventArgs e)
    {
        // Reordering needs at least two clips, a pressed left button and a press that was not on a
        // trim handle.
        if (_rows.Count < 2 || _pressedOnTrim || _draggedClip is null || e.LeftButton != MouseButtonState.Pressed || sender is not Border border)
            return;

        var pointer = e.GetPosition(border);
        if (Math.Abs(pointer.X - _dragStart.X) < 7 && Math.Abs(pointer.Y - _dragStart.Y) < 7)
            return;

        // The ghost is 90–380 px wide, and the grab point is scaled into it so the ghost stays
        // under the cursor at the same relative spot. For example, a 600 px clip grabbed at x 300
        // gives a 380 px ghost anchored at 190.
        var ghostWidth = Math.Clamp(border.ActualWidth, 90, 380);
        _dragGhostAnchor = new Point(
            Math.Clamp(_dragStart.X / Math.Max(1, border.ActualWidth) * ghostWidth, 0, ghostWidth),
            Math.Clamp(_dragStart.Y, 0, border.ActualHeight));
        _dragLayer = AdornerLayer.GetAdornerLayer(TimelineSurface);
        if (_dragLayer is not null)
        {
            _dragAdorner = new ClipDragAdorner(TimelineSurface, border, ghostWidth, border.ActualHeight);
            _dragLayer.Add(_dragAdorner);
            UpdateDragGhost(e.GetPosition(TimelineSurface));
        }
        // DoDragDrop runs until the drop ends, and the finally block removes the ghost and
        // indicator even if the drop throws.
        try
        {
            DragDrop.DoDragDrop(border, _draggedClip, System.Windows.DragDropEffects.Move);
        }
        finally
        {
            EndClipDrag();
            _draggedClip = null;
        }
    }

    private void ClipDragOver(object sender, WpfDragEventArgs e)
    {
        if (e.Data.GetDataPresent(typeof(IntervalRow)) || HasMediaDrag(e))
        {
            if (e.Data.GetDataPresent(typeof(IntervalRow)))
                UpdateDragGhost(e.GetPosition(TimelineSurface));
            if (sender is Border border)
            {
                // The indicator goes to the clip's right edge when the pointer is past its middle,
                // and to its left edge otherwise.
                var after = e.GetPosition(border).X > border.ActualWidth / 2;
                var x = border.TranslatePoint(new Point(0, 0), TimelineSurface).X;
                ShowDropIndicator(x + (after ? border.ActualWidth : 0));
            }
            e.Effects = HasMediaDrag(e) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.Move;
            e.Handled = true;
        }
    }

    private async void ClipDrop(object sender, WpfDragEventArgs e)
    {
        if (sender is not Border { DataContext: IntervalRow target })
            return;

        if (GetDraggedMedia(e) is { } media)
        {
            var after = e.GetPosition((Border)sender).X > ((Border)sender).ActualWidth / 2;
            // Marked handled before the await, or the surface's drop handler adds the file again.
            e.Handled = true;
            await AddMediaToTimelineAsync(media, _rows.IndexOf(target) + (after ? 1 : 0));
            return;
        }

        // For a reorder, the insertion slot is computed before removal and then shifted down when
        // the source sits before it. For example, with 4 rows, moving row 0 onto the right half of
        // row 2 gives slot 3, which becomes index 2, so the clip lands after the old row 2.
        if (e.Data.GetData(typeof(IntervalRow)) is not IntervalRow source || source == target)
            return;

        var sourceIndex = _rows.IndexOf(source);
        var targetIndex = _rows.IndexOf(target);
        if (e.GetPosition((Border)sender).X > ((Border)sender).ActualWidth / 2)
            targetIndex++;
        if (sourceIndex < targetIndex)
            targetIndex--;
        targetIndex = Math.Clamp(targetIndex, 0, _rows.Count - 1);
        if (sourceIndex == targetIndex)
            return;

        PushHistory();
        _rows.Move(sourceIndex, targetIndex);
        Renumber();
        ClipsList.SelectedItem = source;
        ResetPlaybackAfterEdit();
        e.Handled = true;
    }

    /// <summary>
    /// Used when the pointer is over the surface but not over a clip border. The indicator snaps to
    /// the nearest clip boundary.
    /// </summary>
    private void TimelineDragOver(object sender, WpfDragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(IntervalRow)) && !HasMediaDrag(e))
            return;

        var point = e.GetPosition(TimelineSurface);
        if (e.Data.GetDataPresent(typeof(IntervalRow)))
            UpdateDragGhost(point);
        ShowDropIndicator(TimelineInsertionX(point.X));
        e.Effects = HasMediaDrag(e) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.Move;
        e.Handled = true;
    }

    private async void TimelineDrop(object sender, WpfDragEventArgs e)
    {
        // A drop already handled by ClipDrop bubbles here, and returning avoids a second insert or
        // move.
        if (e.Handled)
            return;
        DropIndicator.Visibility = Visibility.Collapsed;
        if (GetDraggedMedia(e) is { } media)
        {
            // A file dropped from outside is added to the front of the library only if no entry
            // has the same path under case-insensitive comparison.
            if (!_library.Any(item => string.Equals(item.FilePath, media.FilePath, StringComparison.OrdinalIgnoreCase)))
                _library.Insert(0, media);
            await AddMediaToTimelineAsync(media, TimelineInsertionIndex(e.GetPosition(TimelineSurface).X));
            e.Handled = true;
            return;
        }
        if (e.Handled || e.Data.GetData(typeof(IntervalRow)) is not IntervalRow row)
            return;
        var sourceIndex = _rows.IndexOf(row);
        if (sourceIndex < 0)
            return;
        var targetIndex = TimelineInsertionIndex(e.GetPosition(TimelineSurface).X);
        if (sourceIndex < targetIndex)
            targetIndex--;
        targetIndex = Math.Clamp(targetIndex, 0, _rows.Count - 1);
        if (sourceIndex == targetIndex)
            return;
        PushHistory();
        _rows.Move(sourceIndex, targetIndex);
        Renumber();
        ClipsList.SelectedItem = row;
        ResetPlaybackAfterEdit();
        e.Handled = true;
    }

    /// <summary>
    /// The preview accepts only media copies and never shows the timeline's insertion line. A busy
    /// or closing editor refuses the drop.
    /// </summary>
    private void PreviewMediaDragOver(object sender, WpfDragEventArgs e)
    {
        DropIndicator.Visibility = Visibility.Collapsed;
        e.Effects = _busy || _closing || !HasMediaDrag(e) ? System.Windows.DragDropEffects.None : e.AllowedEffects & System.Windows.DragDropEffects.Copy;
        e.Handled = true;
    }

    private async void PreviewMediaDrop(object sender, WpfDragEventArgs e)
    {
        if (e.Handled)
            return;
        // The drop is marked handled before any await, and Effects stays None unless a usable file
        // is found.
        e.Handled = true;

        e.Effects = System.Windows.DragDropEffects.None;
        if (_busy || _closing || (e.AllowedEffects & System.Windows.DragDropEffects.Copy) == 0)
            return;

        var media = GetDraggedMedia(e);
        if (media is null)
            return;

        e.Effects = System.Windows.DragDropEffects.Copy;
        if (!_library.Any(item => string.Equals(item.FilePath, media.FilePath, StringComparison.OrdinalIgnoreCase)))
            _library.Insert(0, media);
        // A drop on the preview always appends the file at the end of the timeline.
        await AddMediaToTimelineAsync(media);
    }

    /// <summary>
    /// Accepts a library row, or exactly one dropped path ending in .mp4. File existence is checked
    /// only at drop, in GetDraggedMedia.
    /// </summary>
    private static bool HasMediaDrag(WpfDragEventArgs e) => e.Data.GetDataPresent(typeof(MediaFileRow)) ||
        (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) && e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] { Length: 1 } paths &&
         string.Equals(Path.GetExtension(paths[0]), ".mp4", StringComparison.OrdinalIgnoreCase));

    private MediaFileRow? GetDraggedMedia(WpfDragEventArgs e)
    {
        if (e.Data.GetData(typeof(MediaFileRow)) is MediaFileRow existing)
            return existing;

        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) ||
            e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] { Length: 1 } paths)
            return null;

        var path = paths[0];
        if (!System.IO.File.Exists(path) || !string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase))
            return null;

        // An existing library entry is reused, so a file dragged in again is not created as a
        // second row.
        var known = _library.FirstOrDefault(item => string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (known is not null)
            return known;

        var info = new FileInfo(path);
        return new MediaFileRow(path, info.CreationTime, info.LastWriteTimeUtc, info.Length);
    }

    /// <summary>
    /// Adds the whole file as a new clip at the given slot, or at the end, and moves the playhead
    /// to its start.
    /// </summary>
    private async Task AddMediaToTimelineAsync(MediaFileRow media, int? insertIndex = null)
    {
        // A missing duration is probed with the window's lifetime token. Cancellation returns
        // silently, and _closing is checked again after the await.
        if (_busy || _closing)
            return;
        if (media.Duration <= TimeSpan.Zero)
        {
            try
            {
                media.Duration = await _ffmpeg.ProbeDurationAsync(media.FilePath, _lifetime.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (_closing)
                return;
        }
        // A clip shorter than the 80 ms every clip keeps, or an unreadable file, is refused.
        if (media.Duration < TimeSpan.FromMilliseconds(80))
        {
            MessageBox.Show(this, "Не удалось прочитать длительность видео. Файл повреждён или ещё записывается.",
                "Видео не добавлено", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        PushHistory();
        // A null or out-of-range index clamps into 0…Count, where Count means append. The new clip
        // spans the whole source.
        var index = Math.Clamp(insertIndex ?? _rows.Count, 0, _rows.Count);
        _rows.Insert(index, new IntervalRow(0, Guid.NewGuid(), media.FilePath, media.Duration, new TimelineRange(TimeSpan.Zero, media.Duration)));
        Renumber();
        // Preview preparation starts only for a full path that has no prepared source yet.
        if (!_previewSources.ContainsKey(Path.GetFullPath(media.FilePath)))
            BeginPreviewPreparation(media.FilePath);
        ApplyVisuals();
        ClipsList.SelectedIndex = index;
        // Playback is reset while keeping this position, so the playhead lands on the new clip's
        // start. The thumbnail strip is generated in the background without being awaited.
        _timelinePosition = PrefixDuration(index);
        ResetPlaybackAfterEdit(keepPosition: true);
        _ = GenerateThumbnailStripAsync(media.FilePath, media.Duration);
    }

    /// <summary>
    /// Picks the slot by each clip's midpoint. For widths 100 and 200, x 40 gives 0, x 120 gives 1
    /// (the center is 200) and x 250 gives 2.
    /// </summary>
    private int TimelineInsertionIndex(double x)
    {
        var left = 0d;
        for (var index = 0; index < _rows.Count; index++)
        {
            var center = left + (_rows[index].Width / 2d);
            if (x < center)
                return index;
            left += _rows[index].Width;
        }
        return _rows.Count;
    }

    /// <summary>
    /// Returns the left edge of the chosen slot. For slot 1 with widths 100 and 200, this is 100.
    /// </summary>
    private double TimelineInsertionX(double x)
    {
        var index = TimelineInsertionIndex(x);
        return _rows.Take(index).Sum(row => row.Width);
    }

    private void UpdateDragGhost(Point cursorPosition)
    {
        _dragAdorner?.MoveTo(cursorPosition.X - _dragGhostAnchor.X, cursorPosition.Y - _dragGhostAnchor.Y);
    }

    private void ShowDropIndicator(double x)
    {
        DropIndicator.Visibility = Visibility.Visible;
        // The indicator is shifted 1.5 px left of the boundary and never placed below 0.
        Canvas.SetLeft(DropIndicator, Math.Max(0, x - 1.5));
    }

    private void EndClipDrag()
    {
        DropIndicator.Visibility = Visibility.Collapsed;
        if (_dragLayer is not null && _dragAdorner is not null)
            _dragLayer.Remove(_dragAdorner);
        _dragAdorner = null;
        _dragLayer = null;
    }

    private void ClipSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting a clip drops any marker selection, which keeps the two exclusive.
        if (ClipsList.SelectedItem is IntervalRow && _selectedMarker is not null)
        {
            _selectedMarker = null;
            DeleteMarkerButton.IsEnabled = false;
            DrawMarkers();
        }
        foreach (var item in _rows)
            item.IsSelected = item == ClipsList.SelectedItem;
        SelectedClipText.Text = ClipsList.SelectedItem is IntervalRow row
            ? $"CLIP {row.Position:00}  //  {row.SourceName}  //  {row.Duration}"
            : "ФРАГМЕНТ НЕ ВЫБРАН";
    }

    private void SplitAtPlayhead(object sender, RoutedEventArgs e)
    {
        // LocatePosition supplies the row and the offset at the playhead. Both pieces must be at
        // least 80 ms long, or nothing happens.
        if (_rows.Count == 0)
            return;
        var (index, offset) = LocatePosition(_timelinePosition);
        var minimum = TimeSpan.FromMilliseconds(80);
        var row = _rows[index];
        var splitPoint = row.Range.Start + offset;
        if (splitPoint - row.Range.Start < minimum || row.Range.End - splitPoint < minimum)
            return;

        // Both halves keep the original ClipId, so markers on either side still resolve. For
        // example, a 0–10 s range split 4 s in becomes 0–4 s and 4–10 s, with the second half
        // selected.
        PushHistory();
        var selectedIndex = index + 1;
        _rows.RemoveAt(index);
        _rows.Insert(index, new IntervalRow(0, row.ClipId, row.SourcePath, row.SourceDuration, new TimelineRange(row.Range.Start, splitPoint)));
        _rows.Insert(index + 1, new IntervalRow(0, row.ClipId, row.SourcePath, row.SourceDuration, new TimelineRange(splitPoint, row.Range.End)));
        Renumber();
        ApplyVisuals();
        ClipsList.SelectedIndex = selectedIndex;
        ResetPlaybackAfterEdit(keepPosition: true);
    }

    private void RemoveSelectedClip(object sender, RoutedEventArgs e)
    {
        if (ClipsList.SelectedItem is not IntervalRow row)
            return;
        var index = _rows.IndexOf(row);
        PushHistory();
        // Markers whose clip is gone are pruned before renumbering. Selection then moves to the
        // clip now at the same index, or to the last one.
        _rows.Remove(row);
        PruneOrphanedMarkers();
        Renumber();
        if (_rows.Count > 0)
            ClipsList.SelectedIndex = Math.Min(index, _rows.Count - 1);
        ResetPlaybackAfterEdit();
    }

    private void UndoEdit(object sender, RoutedEventArgs e)
    {
        if (_undo.Count == 0)
            return;
        // The popped snapshot replaces the current state, and no redo entry is kept.
        ReplaceSnapshot(_undo.Pop());
        ResetPlaybackAfterEdit();
    }

    private void ResetTimeline(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0)
            return;
        // Clearing all clips is pushed to history, so it can be undone.
        PushHistory();
        ReplaceClips(Array.Empty<TimelineClipState>());
        ResetPlaybackAfterEdit();
    }

    /// <summary>
    /// One history step covers the whole trim gesture. The start is saved because TrimLeftDelta
    /// measures from it.
    /// </summary>
    private void TrimStarted(object sender, DragStartedEventArgs e)
    {
        if (sender is not Thumb { DataContext: IntervalRow row })
            return;
        ClipsList.SelectedItem = row;
        _trimOriginStart = row.Range.Start;
        PushHistory();
        PausePlayback();
    }

    private void TrimLeftDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is not Thumb { DataContext: IntervalRow row })
            return;
        var delta = PixelDeltaToTime(row, e.HorizontalChange);
        var maximumStart = row.Range.End - TimeSpan.FromMilliseconds(80);
        // The left thumb stays in place while the clip shrinks from the right, so its change is
        // counted from the drag start, not from the previous event.
        var requestedStart = _trimOriginStart + delta;
        // The start stays between 0 and 80 ms before the current end.
        if (requestedStart < TimeSpan.Zero)
            requestedStart = TimeSpan.Zero;
        if (requestedStart > maximumStart)
            requestedStart = maximumStart;
        row.Range = new TimelineRange(requestedStart, row.Range.End);
        RowChangedByTrim(row);
    }

    /// <summary>
    /// The right edge follows the pointer, so each delta is added to the current end, which stays
    /// between start + 80 ms and the source length.
    /// </summary>
    private void TrimRightDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is not Thumb { DataContext: IntervalRow row })
            return;
        var delta = PixelDeltaToTime(row, e.HorizontalChange);
        var minimumEnd = row.Range.Start + TimeSpan.FromMilliseconds(80);
        var requestedEnd = row.Range.End + delta;
        if (requestedEnd < minimumEnd)
            requestedEnd = minimumEnd;
        if (requestedEnd > row.SourceDuration)
            requestedEnd = row.SourceDuration;
        row.Range = new TimelineRange(row.Range.Start, requestedEnd);
        RowChangedByTrim(row);
    }

    /// <summary>
    /// Converts pixels using the clip's current seconds per pixel. For example, a 10 s range drawn
    /// 220 px wide turns 2 px into about 0.09 s.
    /// </summary>
    private static TimeSpan PixelDeltaToTime(IntervalRow row, double horizontalChange) =>
        TimeSpan.FromSeconds(horizontalChange * row.Range.Duration.TotalSeconds / Math.Max(1, row.Width));

    /// <summary>
    /// Only this row's visuals and the layout are refreshed during a drag. The playhead is clamped
    /// if the total duration shrank below it.
    /// </summary>
    private void RowChangedByTrim(IntervalRow row)
    {
        row.UpdateVisuals(_pixelsPerSecond, ThumbnailFor(row.SourcePath));
        UpdateTimelineLayout();
        if (_timelinePosition > TotalDuration)
            _timelinePosition = TotalDuration;
        UpdateTimeDisplays(autoScroll: false);
    }

    /// <summary>
    /// Markers are pruned and playback is reset once per gesture, not on every delta.
    /// </summary>
    private void TrimCompleted(object sender, DragCompletedEventArgs e)
    {
        PruneOrphanedMarkers();
        ResetPlaybackAfterEdit();
    }

    /// <summary>
    /// The time at the viewport center is read before the scale changes. The scroll to it is
    /// deferred to Loaded priority, so it uses the new layout width.
    /// </summary>
    private void ZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var viewportCenter = TimelineScroll is null ? 0 : TimelineScroll.ViewportWidth / 2;
        var centerTime = _ready && TimelineScroll is not null
            ? XToTimelinePosition(TimelineScroll.HorizontalOffset + viewportCenter)
            : TimeSpan.Zero;
        _pixelsPerSecond = e.NewValue;
        // 22 px per second shows as 100%, so 44 shows as 200%. Null checks cover calls made before
        // the named elements exist.
        if (ZoomValueText is not null)
            ZoomValueText.Text = $"{Math.Round(_pixelsPerSecond / 22.0 * 100):0}%";
        if (!_ready)
            return;
        ApplyVisuals();
        UpdateTimelineLayout();
        Dispatcher.BeginInvoke(() =>
        {
            if (TimelineScroll is not null)
                TimelineScroll.ScrollToHorizontalOffset(TimelineTimeToX(centerTime) - viewportCenter);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
