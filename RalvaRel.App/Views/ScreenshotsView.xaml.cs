/*
 * Shows the image files (PNG, JPG, JPEG) of a folder obtained from a configured provider, newest
 * first, and lets the user check some of them into an ordered selection that
 * GetPublicationSelection returns as full paths together with a note. The selection is kept as
 * file names in _selectedOrder, and notes are stored per selection through ScreenshotDraftStore.
 * Drafts are written 500 ms after typing stops, before any change to the selection, on swaps and
 * on unload. A strip shows the selection when it has two or more shots, and dragging one thumbnail
 * onto another swaps their positions. The preview zooms from 100% to 500% with Ctrl+wheel around
 * the pointer and can be panned while zoomed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalvaRel.App.Services;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using Popup = System.Windows.Controls.Primitives.Popup;
using CheckBox = System.Windows.Controls.CheckBox;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using DragEventArgs = System.Windows.DragEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using Cursors = System.Windows.Input.Cursors;

namespace RalvaRel.App.Views;

public partial class ScreenshotsView : UserControl
{
    /// <summary>
    /// Frozen-free shared brush for the idle hint text; ResetOrderHint and every non-accent
    /// SetOrderHint call use it.
    /// </summary>
    private static readonly Brush OrderHintMutedBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xa8, 0xb0, 0xa8));
    /// <summary>
    /// Every image of the current folder, bound to the main list; Reload clears and refills it on
    /// each call.
    /// </summary>
    private readonly ObservableCollection<ScreenshotEntry> _items = [];
    /// <summary>
    /// Entries in _selectedOrder order, bound to the strip; UpdateOrderUi rebuilds it only when the
    /// sequence actually changes.
    /// </summary>
    private readonly ObservableCollection<ScreenshotEntry> _orderedItems = [];
    /// <summary>
    /// Checked file names (not paths), compared case-insensitively; their order is the publication
    /// order and the strip numbering, and the whole list is the key passed to the draft store.
    /// </summary>
    private readonly List<string> _selectedOrder = [];
    /// <summary>
    /// Debounce timer for the note; NoteChanged restarts it, so one save happens 500 ms after the
    /// last keystroke.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _noteSaveTimer;
    /// <summary>
    /// Reverts a temporary hint after 2 s; SetOrderHint starts it only when asked for a temporary
    /// hint.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _orderHintTimer;
    private Func<string>? _folderProvider;
    private Func<string>? _hotkeyProvider;
    private ScreenshotDraftStore? _drafts;
    private string? _currentFolder;
    /// <summary>
    /// True while Reload rebuilds _items, so the selection and checkbox handlers ignore the events
    /// that rebuild raises.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while NoteBox.Text is set from a draft, so that assignment does not schedule a save.
    /// </summary>
    private bool _loadingNote;
    /// <summary>
    /// False until the current folder has been listed once; it is reset on a folder change so the
    /// newest shot is auto-checked only on a first load.
    /// </summary>
    private bool _hasLoaded;
    /// <summary>
    /// Current preview scale; SetZoom keeps it between 1.0 and 5.0.
    /// </summary>
    private double _zoom = 1;
    /// <summary>
    /// Pointer position where a preview pan began; non-null only while panning.
    /// </summary>
    private System.Windows.Point? _dragOrigin;
    private System.Windows.Point _panOrigin;
    /// <summary>
    /// Press position on a strip thumbnail; cleared once a drag starts or the button is released.
    /// </summary>
    private System.Windows.Point? _orderDragOrigin;
    private ScreenshotEntry? _orderDragSource;
    private ScreenshotEntry? _orderDropTarget;
    /// <summary>
    /// Set by a successful drop so the drag's cleanup keeps the "swapped" hint instead of resetting
    /// it.
    /// </summary>
    private bool _orderSwapCompleted;
    private bool _closingShortcutsByButton;
    /// <summary>
    /// Time the popup closed while the pointer was on its button; -1000 makes the 600 ms check fail
    /// until a real close is recorded.
    /// </summary>
    private long _shortcutsClosedOnButtonAt = -1000;

    public ScreenshotsView()
    {
        InitializeComponent();
        ScreenshotsList.ItemsSource = _items;
        OrderStripItems.ItemsSource = _orderedItems;
        NoteBox.IsEnabled = false;
        // Background priority on the UI dispatcher, so saves run on the UI thread after input is
        // processed.
        _noteSaveTimer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(500),
            System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => SaveCurrentDraft(),
            Dispatcher);
        _orderHintTimer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(2),
            System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => ResetOrderHint(),
            Dispatcher);
        // Flushes any note still waiting on the debounce timer when the view leaves the tree.
        Unloaded += (_, _) => SaveCurrentDraft();
        // With both collections empty this shows a zero count and hides the strip.
        UpdateOrderUi();
    }

    /// <summary>
    /// Reload does nothing until this runs; both providers are called anew on every Reload or popup
    /// opening.
    /// </summary>
    public void Configure(Func<string> folderProvider, Func<string> hotkeyProvider)
    {
        _folderProvider = folderProvider;
        _hotkeyProvider = hotkeyProvider;
    }

    /// <summary>
    /// Saves first so the stored draft matches what is published; returns nothing before a folder
    /// has been loaded.
    /// </summary>
    public (IReadOnlyList<string> FilePaths, string Note) GetPublicationSelection()
    {
        SaveCurrentDraft();
        if (_currentFolder is null)
            return ([], string.Empty);

        return (_selectedOrder.Select(name => Path.Combine(_currentFolder, name)).ToArray(), NoteBox.Text);
    }

    /// <summary>
    /// With preferredPath, the previous selection is dropped and that file becomes both checked and
    /// active. DeleteScreenshot passes saveCurrent false because it has already saved.
    /// </summary>
    public void Reload(string? preferredPath = null, bool saveCurrent = true)
    {
        if (_folderProvider is null)
            return;
        if (saveCurrent)
            SaveCurrentDraft();

        var folder = _folderProvider();
        // A different folder (case-insensitive) gets its own draft store and starts with an empty
        // selection.
        if (!string.Equals(_currentFolder, folder, StringComparison.OrdinalIgnoreCase))
        {
            _currentFolder = folder;
            _drafts = new ScreenshotDraftStore(folder);
            _selectedOrder.Clear();
            _hasLoaded = false;
        }

        try
        {
            // Creating the folder first turns a missing folder into an empty list rather than an
            // error.
            Directory.CreateDirectory(folder);
            if (preferredPath is not null)
                _selectedOrder.Clear();
            // Snapshot of checked names taken before _items is cleared, used to restore the
            // checkboxes on the new entries.
            var previouslySelected = _selectedOrder.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var activeFile = preferredPath is not null
                ? Path.GetFileName(preferredPath)
                : (ScreenshotsList.SelectedItem as ScreenshotEntry)?.FileName;
            // Only the three image extensions are listed, sorted by creation time with the newest
            // first.
            var files = Directory.EnumerateFiles(folder)
                .Where(path => Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                               Path.GetExtension(path).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                               Path.GetExtension(path).Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.CreationTimeUtc)
                .ToList();

            // Set before Clear because emptying the bound list changes
            // ScreenshotsList.SelectedItem and would fire ScreenshotSelectionChanged.
            _loading = true;
            _items.Clear();
            foreach (var file in files)
            {
                var isChecked = previouslySelected.Contains(file.Name) ||
                    (preferredPath is not null && string.Equals(file.FullName, preferredPath, StringComparison.OrdinalIgnoreCase));
                _items.Add(new ScreenshotEntry(file, isChecked));
            }

            // Because the list is sorted newest first, index 0 is the latest shot.
            if (!_hasLoaded && _items.Count > 0 && _items.All(item => !item.IsChecked))
                _items[0].IsChecked = true;
            _hasLoaded = true;

            // Keeps the previously active file selected by name; falls back to the newest entry,
            // or null when the folder is empty.
            var requested = _items.FirstOrDefault(item => string.Equals(item.FileName, activeFile, StringComparison.OrdinalIgnoreCase))
                ?? _items.FirstOrDefault();
            ScreenshotsList.SelectedItem = requested;
            // Drops names that are gone or unchecked, then appends newly checked ones in list
            // order. Example: [b.png, a.png] with a.png deleted becomes [b.png].
            _selectedOrder.RemoveAll(name => _items.All(item => !item.IsChecked || !string.Equals(item.FileName, name, StringComparison.OrdinalIgnoreCase)));
            foreach (var entry in _items.Where(item => item.IsChecked))
            {
                if (!_selectedOrder.Contains(entry.FileName, StringComparer.OrdinalIgnoreCase))
                    _selectedOrder.Add(entry.FileName);
            }
            _loading = false;
            // May reorder _selectedOrder from a saved draft, and calls UpdateOrderUi.
            LoadDraftForSelection();
            ShowPreview(requested);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorReportService.Report("view-screenshots", ex);
            // Cleared here too so the handlers are not left blocked after a failed listing.
            _loading = false;
            EmptyPreview.Text = "Не удалось открыть папку скриншотов";
            EmptyPreview.Visibility = Visibility.Visible;
            NoteStatus.Text = ex.Message;
        }
    }

    /// <summary>
    /// During Reload the preview is shown by Reload itself.
    /// </summary>
    private void ScreenshotSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
            return;
        ShowPreview(ScreenshotsList.SelectedItem as ScreenshotEntry);
        UpdateOrderUi();
    }

    /// <summary>
    /// The draft is saved under the old selection before it changes, since drafts are keyed by the
    /// selected names; the note for the new set is loaded afterwards.
    /// </summary>
    private void ShotCheckChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not CheckBox { DataContext: ScreenshotEntry item } checkbox)
            return;

        SaveCurrentDraft();
        item.IsChecked = checkbox.IsChecked == true;
        if (item.IsChecked)
        {
            if (!_selectedOrder.Contains(item.FileName, StringComparer.OrdinalIgnoreCase))
                _selectedOrder.Add(item.FileName);
        }
        else
        {
            _selectedOrder.RemoveAll(name => string.Equals(name, item.FileName, StringComparison.OrdinalIgnoreCase));
        }
        LoadDraftForSelection();
    }

    /// <summary>
    /// After confirmation it deletes the file, drops drafts for that name, removes it from the
    /// selection and relists the folder without saving again.
    /// </summary>
    private void DeleteScreenshot(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ScreenshotEntry item })
            return;
        var window = new DeleteScreenshotWindow(item.DisplayName) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true)
            return;

        try
        {
            SaveCurrentDraft();
            File.Delete(item.FullPath);
            _drafts?.RemoveFile(item.FileName);
            _selectedOrder.RemoveAll(name => string.Equals(name, item.FileName, StringComparison.OrdinalIgnoreCase));
            Reload(saveCurrent: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorReportService.Report("view-screenshots", ex);
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Не удалось удалить скриншот",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Every call resets zoom and pan; a null entry shows the placeholder instead of an image.
    /// </summary>
    private void ShowPreview(ScreenshotEntry? entry)
    {
        PreviewImage.Source = null;
        ResetZoom();
        if (entry is null)
        {
            PreviewName.Text = "Выберите скриншот";
            PreviewDetails.Text = string.Empty;
            EmptyPreview.Text = "Пока нет скриншотов";
            EmptyPreview.Visibility = Visibility.Visible;
            return;
        }

        PreviewName.Text = entry.DisplayName;
        try
        {
            var bitmap = LoadBitmap(entry.FullPath);
            PreviewImage.Source = bitmap;
            PreviewDetails.Text = $"{entry.Created:dd.MM.yyyy, HH:mm:ss} · {bitmap.PixelWidth} × {bitmap.PixelHeight} · {entry.Extension}";
            EmptyPreview.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            ErrorReportService.Report("view-screenshots", ex);
            PreviewDetails.Text = entry.FullPath;
            EmptyPreview.Text = "Не удалось открыть изображение";
            EmptyPreview.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Takes the draft the store finds for the current names. If one exists, its saved order is
    /// applied to names still selected and the rest follow. Example: draft [a, b, c], selection [c,
    /// a, d] gives [a, c, d]. The note editor is enabled only when something is selected.
    /// </summary>
    private void LoadDraftForSelection()
    {
        var draft = _drafts?.Find(_selectedOrder);
        if (draft is not null)
        {
            var currentSelection = _selectedOrder.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var restored = draft.FileNames.Where(currentSelection.Contains).ToList();
            restored.AddRange(_selectedOrder.Where(name => !restored.Contains(name, StringComparer.OrdinalIgnoreCase)));
            _selectedOrder.Clear();
            _selectedOrder.AddRange(restored);
        }
        _loadingNote = true;
        NoteBox.Text = draft?.Note ?? string.Empty;
        _loadingNote = false;
        NoteBox.IsEnabled = _selectedOrder.Count > 0;
        NoteStatus.Text = _selectedOrder.Count > 0 ? "сохраняется локально" : "выберите снимок";
        UpdateOrderUi();
    }

    /// <summary>
    /// Edits are ignored with no store or empty selection, since there is no key to save under.
    /// </summary>
    private void NoteChanged(object sender, TextChangedEventArgs e)
    {
        if (_loadingNote || _drafts is null || _selectedOrder.Count == 0)
            return;
        NoteStatus.Text = "сохранение…";
        _noteSaveTimer.Stop();
        _noteSaveTimer.Start();
    }

    /// <summary>
    /// Stopping the timer first keeps a pending save from firing later under a different selection.
    /// Nothing is written for an empty selection.
    /// </summary>
    private void SaveCurrentDraft()
    {
        _noteSaveTimer.Stop();
        if (_drafts is null || _selectedOrder.Count == 0)
            return;
        try
        {
            _drafts.Upsert(_selectedOrder, NoteBox.Text);
            NoteStatus.Text = "сохранено локально";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorReportService.Report("view-screenshots", ex);
            NoteStatus.Text = "не удалось сохранить заметку";
        }
    }

    /// <summary>
    /// Sets each entry's 1-based number (0 when unchecked), its label and whether it is the active
    /// one, then builds the strip sequence, skipping names with no entry.
    /// </summary>
    private void UpdateOrderUi()
    {
        var selectedItem = ScreenshotsList.SelectedItem as ScreenshotEntry;
        foreach (var item in _items)
        {
            var index = _selectedOrder.FindIndex(name => string.Equals(name, item.FileName, StringComparison.OrdinalIgnoreCase));
            item.OrderLabel = index < 0 ? string.Empty : $"№ {index + 1} в подборке";
            item.OrderNumber = index + 1;
            item.IsActiveInStrip = item == selectedItem;
        }
        SelectedCountText.Text = $"Выбрано: {_selectedOrder.Count}";
        var ordered = _selectedOrder
            .Select(name => _items.FirstOrDefault(item => string.Equals(item.FileName, name, StringComparison.OrdinalIgnoreCase)))
            .OfType<ScreenshotEntry>()
            .ToArray();
        // On rebuild the scroll offset is captured and restored at Loaded priority, after the new
        // items have been laid out.
        if (!_orderedItems.SequenceEqual(ordered))
        {
            var offset = OrderStripScroll.HorizontalOffset;
            _orderedItems.Clear();
            foreach (var item in ordered)
                _orderedItems.Add(item);
            Dispatcher.BeginInvoke(new Action(() => OrderStripScroll.ScrollToHorizontalOffset(offset)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        var count = ordered.Length;
        // Chooses one of three noun forms by the last digits: 1 and 21 take the first, 2–4 and 22
        // the second, 5, 11 and 12–14 the third.
        var word = count % 10 == 1 && count % 100 != 11 ? "снимок"
            : count % 10 is >= 2 and <= 4 && count % 100 is not (>= 12 and <= 14) ? "снимка" : "снимков";
        OrderStripTitle.Text = $"Подборка: {count} {word}";
        // The strip appears only with two or more shots, since a swap needs two.
        OrderStripPanel.Visibility = ordered.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A click within 600 ms of the popup closing with the pointer on the button counts as the
    /// click that closed it, so the popup is not reopened; the timestamp is reset so only one click
    /// is swallowed.
    /// </summary>
    private void ToggleScreenshotShortcuts(object sender, RoutedEventArgs e)
    {
        if (Environment.TickCount64 - _shortcutsClosedOnButtonAt < 600)
        {
            _shortcutsClosedOnButtonAt = -1000;
            return;
        }

        if (ScreenshotShortcutsPopup.IsOpen)
        {
            // Tells the Closed handler not to record a timestamp for this close.
            _closingShortcutsByButton = true;
            ScreenshotShortcutsPopup.IsOpen = false;
            _closingShortcutsByButton = false;
            return;
        }

        // Falls back to the default key name when no provider is set and spaces out "PrintScreen"
        // for display.
        ScreenshotHotkeyText.Text = (_hotkeyProvider?.Invoke() ?? "PrintScreen")
            .Replace("PrintScreen", "Print Screen", StringComparison.OrdinalIgnoreCase);
        ScreenshotShortcutsPopup.IsOpen = true;
    }

    /// <summary>
    /// Records the time only when the pointer is inside the button bounds, which is what
    /// ToggleScreenshotShortcuts checks.
    /// </summary>
    private void ScreenshotShortcutsPopupClosed(object? sender, EventArgs e)
    {
        if (_closingShortcutsByButton)
            return;

        var position = Mouse.GetPosition(ScreenshotShortcutsButton);
        if (position.X >= 0 && position.X <= ScreenshotShortcutsButton.ActualWidth &&
            position.Y >= 0 && position.Y <= ScreenshotShortcutsButton.ActualHeight)
            _shortcutsClosedOnButtonAt = Environment.TickCount64;
    }

    /// <summary>
    /// Any call cancels a pending reset, so a non-temporary hint stays until replaced.
    /// </summary>
    private void SetOrderHint(string text, bool accent, bool temporary = false)
    {
        _orderHintTimer.Stop();
        OrderHintText.Text = text;
        OrderHintText.Foreground = accent
            ? (Brush)FindResource("AccentBrush")
            : OrderHintMutedBrush;
        if (temporary)
            _orderHintTimer.Start();
    }

    private void ResetOrderHint()
    {
        _orderHintTimer.Stop();
        OrderHintText.Text = "Перетащите снимок, чтобы поменять местами";
        OrderHintText.Foreground = OrderHintMutedBrush;
    }

    /// <summary>
    /// Keeps at most one entry flagged as drop target.
    /// </summary>
    private void SetOrderDropTarget(ScreenshotEntry? target)
    {
        if (ReferenceEquals(_orderDropTarget, target))
            return;
        if (_orderDropTarget is not null)
            _orderDropTarget.IsDropTarget = false;
        _orderDropTarget = target;
        if (target is not null)
            target.IsDropTarget = true;
    }

    private void OrderThumbnailClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ScreenshotEntry item })
            return;
        ScreenshotsList.SelectedItem = item;
        ScreenshotsList.ScrollIntoView(item);
    }

    /// <summary>
    /// Only records the source and press point; the drag itself begins in OrderThumbnailMouseMove.
    /// </summary>
    private void OrderThumbnailMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button { DataContext: ScreenshotEntry item })
            return;
        _orderDragSource = item;
        _orderDragOrigin = e.GetPosition(OrderStripItems);
    }

    private void OrderThumbnailMouseUp(object sender, MouseButtonEventArgs e)
    {
        _orderDragSource = null;
        _orderDragOrigin = null;
    }

    /// <summary>
    /// Starts a drag once the pointer passes the system minimum drag distance. The origin is
    /// cleared so one press starts at most one drag, and button capture is released so drop targets
    /// receive events. DoDragDrop blocks until the drop ends, after which the finally block
    /// restores opacity and clears the target; it also resets the hint unless a swap succeeded.
    /// </summary>
    private void OrderThumbnailMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not Button { DataContext: ScreenshotEntry source } button ||
            source != _orderDragSource || _orderDragOrigin is not { } origin ||
            e.LeftButton != MouseButtonState.Pressed)
            return;

        var distance = e.GetPosition(OrderStripItems) - origin;
        if (Math.Abs(distance.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(distance.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        _orderDragOrigin = null;
        if (button.IsMouseCaptured)
            button.ReleaseMouseCapture();
        button.Opacity = 0.5;
        _orderSwapCompleted = false;
        SetOrderHint("Наведите на другой снимок", accent: false);
        try
        {
            DragDrop.DoDragDrop(button, new DataObject(typeof(ScreenshotEntry), source), DragDropEffects.Move);
        }
        finally
        {
            button.Opacity = 1;
            SetOrderDropTarget(null);
            if (!_orderSwapCompleted)
                ResetOrderHint();
            _orderDragSource = null;
        }
    }

    /// <summary>
    /// A drop is allowed only onto a different entry; the hint names both positions.
    /// </summary>
    private void OrderThumbnailDragOver(object sender, DragEventArgs e)
    {
        var source = e.Data.GetData(typeof(ScreenshotEntry)) as ScreenshotEntry;
        var target = (sender as Button)?.DataContext as ScreenshotEntry;
        var canDrop = source is not null && target is not null && source != target;
        e.Effects = canDrop ? DragDropEffects.Move : DragDropEffects.None;
        SetOrderDropTarget(canDrop ? target : null);
        if (canDrop)
            SetOrderHint($"Поменять снимки {source!.OrderNumber} и {target!.OrderNumber} местами", accent: true);
        else
            SetOrderHint("Наведите на другой снимок", accent: false);
        e.Handled = true;
    }

    /// <summary>
    /// DragLeave also fires when moving over the button's child elements, so it is ignored while
    /// the pointer is still inside the bounds.
    /// </summary>
    private void OrderThumbnailDragLeave(object sender, DragEventArgs e)
    {
        if (sender is not Button button ||
            !ReferenceEquals(button.DataContext, _orderDropTarget))
            return;
        var position = e.GetPosition(button);
        if (position.X >= 0 && position.X <= button.ActualWidth &&
            position.Y >= 0 && position.Y <= button.ActualHeight)
            return;
        SetOrderDropTarget(null);
        SetOrderHint("Наведите на другой снимок", accent: false);
    }

    /// <summary>
    /// Swaps the two positions rather than moving one. Example: [a, b, c, d] with a dropped on c
    /// becomes [c, b, a, d]. The draft is saved because the order is part of it.
    /// </summary>
    private void OrderThumbnailDrop(object sender, DragEventArgs e)
    {
        var source = e.Data.GetData(typeof(ScreenshotEntry)) as ScreenshotEntry;
        var target = (sender as Button)?.DataContext as ScreenshotEntry;
        if (source is null || target is null || source == target)
            return;
        var sourceIndex = _selectedOrder.FindIndex(name => string.Equals(name, source.FileName, StringComparison.OrdinalIgnoreCase));
        var targetIndex = _selectedOrder.FindIndex(name => string.Equals(name, target.FileName, StringComparison.OrdinalIgnoreCase));
        if (sourceIndex < 0 || targetIndex < 0)
            return;
        (_selectedOrder[sourceIndex], _selectedOrder[targetIndex]) = (_selectedOrder[targetIndex], _selectedOrder[sourceIndex]);
        _orderSwapCompleted = true;
        SetOrderDropTarget(null);
        UpdateOrderUi();
        ScreenshotsList.SelectedItem = source;
        SaveCurrentDraft();
        SetOrderHint("Снимки поменялись местами", accent: true, temporary: true);
        e.Handled = true;
    }

    /// <summary>
    /// Tunnelling handler that scrolls 22 px per DragOver event while the pointer is within 30 px
    /// of either edge, so off-screen thumbnails can be reached mid-drag.
    /// </summary>
    private void OrderStripPreviewDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(ScreenshotEntry)) ||
            OrderStripScroll.ScrollableWidth <= 0)
            return;
        var position = e.GetPosition(OrderStripScroll);
        const double edgeWidth = 30;
        if (position.X < edgeWidth)
            OrderStripScroll.ScrollToHorizontalOffset(OrderStripScroll.HorizontalOffset - 22);
        else if (position.X > OrderStripScroll.ViewportWidth - edgeWidth)
            OrderStripScroll.ScrollToHorizontalOffset(OrderStripScroll.HorizontalOffset + 22);
    }

    /// <summary>
    /// Maps vertical wheel movement to horizontal scrolling; the event is left unhandled when there
    /// is nothing to scroll.
    /// </summary>
    private void OrderStripMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (OrderStripScroll.ScrollableWidth <= 0)
            return;
        OrderStripScroll.ScrollToHorizontalOffset(OrderStripScroll.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Buttons step by 0.2; SetZoom clamps the result.
    /// </summary>
    private void ZoomOut(object sender, RoutedEventArgs e) => SetZoom(_zoom - 0.2);
    private void ZoomIn(object sender, RoutedEventArgs e) => SetZoom(_zoom + 0.2);
    private void ZoomFit(object sender, RoutedEventArgs e) => ResetZoom();

    /// <summary>
    /// Without Ctrl, or with no image, the wheel is left to normal scrolling.
    /// </summary>
    private void OnPreviewWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || PreviewImage.Source is null)
            return;
        e.Handled = true;
        SetZoom(_zoom + (e.Delta > 0 ? 0.2 : -0.2), e.GetPosition(PreviewSurface));
    }

    /// <summary>
    /// Rounding to two places keeps repeated 0.2 steps exact, so equality with 1 and the no-change
    /// check hold. With a focal point, the translation is adjusted so the point under the pointer
    /// stays put. Example: centre (400, 300), pointer (500, 300), translate 0, zoom 1 to 1.2 gives
    /// X = 100 − 100 × 1.2 = −20.
    /// </summary>
    private void SetZoom(double requested, System.Windows.Point? focalPoint = null)
    {
        var next = Math.Round(Math.Clamp(requested, 1.0, 5.0), 2);
        if (next == _zoom)
            return;

        if (focalPoint is { } point)
        {
            var center = new System.Windows.Point(PreviewSurface.ActualWidth / 2, PreviewSurface.ActualHeight / 2);
            PreviewTranslate.X = point.X - center.X - ((point.X - center.X - PreviewTranslate.X) * next / _zoom);
            PreviewTranslate.Y = point.Y - center.Y - ((point.Y - center.Y - PreviewTranslate.Y) * next / _zoom);
        }

        _zoom = next;
        PreviewScale.ScaleX = PreviewScale.ScaleY = next;
        if (next == 1)
            PreviewTranslate.X = PreviewTranslate.Y = 0;

        ZoomText.Text = $"{next * 100:0}%";
    }

    /// <summary>
    /// Unlike SetZoom this always applies, even when already at 100%.
    /// </summary>
    private void ResetZoom()
    {
        _zoom = 1;
        PreviewScale.ScaleX = PreviewScale.ScaleY = 1;
        PreviewTranslate.X = PreviewTranslate.Y = 0;
        ZoomText.Text = "100%";
    }

    /// <summary>
    /// Panning is possible only while zoomed in; capture keeps moves tracked when the pointer
    /// leaves the surface.
    /// </summary>
    private void OnPreviewDown(object sender, MouseButtonEventArgs e)
    {
        if (_zoom <= 1 || PreviewImage.Source is null)
            return;
        _dragOrigin = e.GetPosition(PreviewSurface);
        _panOrigin = new System.Windows.Point(PreviewTranslate.X, PreviewTranslate.Y);
        PreviewSurface.CaptureMouse();
        PreviewSurface.Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    /// <summary>
    /// New translation is the translation at press time plus the pointer's offset from the press
    /// point.
    /// </summary>
    private void OnPreviewMove(object sender, MouseEventArgs e)
    {
        if (_dragOrigin is not { } origin || e.LeftButton != MouseButtonState.Pressed)
            return;
        var position = e.GetPosition(PreviewSurface);
        PreviewTranslate.X = _panOrigin.X + position.X - origin.X;
        PreviewTranslate.Y = _panOrigin.Y + position.Y - origin.Y;
    }

    private void OnPreviewUp(object sender, MouseButtonEventArgs e) => EndDrag();
    private void OnPreviewLostCapture(object sender, MouseEventArgs e) => EndDrag();

    /// <summary>
    /// Runs on mouse up and on lost capture; the IsMouseCaptured check stops ReleaseMouseCapture
    /// from re-entering through LostMouseCapture.
    /// </summary>
    private void EndDrag()
    {
        _dragOrigin = null;
        PreviewSurface.Cursor = Cursors.Arrow;
        if (PreviewSurface.IsMouseCaptured)
            PreviewSurface.ReleaseMouseCapture();
    }

    /// <summary>
    /// OnLoad decodes the whole image during EndInit, so the stream can close when the method
    /// returns; the share flags let other processes write or delete the file meanwhile. Freezing
    /// makes the bitmap read-only and usable from any thread. A positive decodeWidth decodes at
    /// that width, as thumbnails do with 140.
    /// </summary>
    internal static BitmapImage LoadBitmap(string path, int decodeWidth = 0)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        if (decodeWidth > 0)
            image.DecodePixelWidth = decodeWidth;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Per-file item: file facts are fixed at construction, while checked state, numbering and drag
    /// flags raise change notifications for bindings.
    /// </summary>
    private sealed class ScreenshotEntry : INotifyPropertyChanged
    {
        private bool _isChecked;
        private int _orderNumber;
        private bool _isActiveInStrip;
        private bool _isDropTarget;
        private BitmapImage? _thumbnail;
        private bool _thumbnailLoaded;
        private string _orderLabel = string.Empty;

        public ScreenshotEntry(FileInfo file, bool isChecked)
        {
            FullPath = file.FullName;
            FileName = file.Name;
            Created = file.CreationTime;
            // Shows only hours and minutes, so shots from the same minute share a display name.
            DisplayName = $"Снимок {Created:HH:mm}";
            Extension = file.Extension.TrimStart('.').ToUpperInvariant();
            Details = $"{Created:dd.MM.yyyy} · {Extension}";
            _isChecked = isChecked;
        }

        public string FullPath { get; }
        public string FileName { get; }
        public DateTime Created { get; }
        public string DisplayName { get; }
        public string Details { get; }
        public string Extension { get; }
        /// <summary>
        /// Loaded on first read and cached; the flag is set before loading, so a failed load stays
        /// null and is not retried.
        /// </summary>
        public BitmapImage? Thumbnail
        {
            get
            {
                if (_thumbnailLoaded)
                    return _thumbnail;
                _thumbnailLoaded = true;
                try
                {
                    _thumbnail = LoadBitmap(FullPath, 140);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    ErrorReportService.Report("view-screenshots", ex);
                }
                return _thumbnail;
            }
        }
        /// <summary>
        /// This setter and the ones below notify only when the value really changes.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnChanged();
            }
        }
        public string OrderLabel
        {
            get => _orderLabel;
            set
            {
                if (_orderLabel == value)
                    return;
                _orderLabel = value;
                OnChanged();
            }
        }
        public int OrderNumber
        {
            get => _orderNumber;
            set
            {
                if (_orderNumber == value)
                    return;
                _orderNumber = value;
                OnChanged();
            }
        }
        public bool IsActiveInStrip
        {
            get => _isActiveInStrip;
            set
            {
                if (_isActiveInStrip == value)
                    return;
                _isActiveInStrip = value;
                OnChanged();
            }
        }
        public bool IsDropTarget
        {
            get => _isDropTarget;
            set
            {
                if (_isDropTarget == value)
                    return;
                _isDropTarget = value;
                OnChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The property name comes from the calling setter through CallerMemberName.
        /// </summary>
        private void OnChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
