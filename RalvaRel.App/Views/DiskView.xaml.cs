/*
 * A WPF user control that browses a remote disk one folder at a time. It lists the entries under
 * the current prefix in a grid, with client-side search and sorting, and lets the user create
 * folders, rename, delete, upload files and open or copy file links. Server operations run inside
 * Run, which keeps a single busy flag, disables the controls and turns failures into status
 * messages. A 401 or 403 response, or an authentication error, revokes access and raises
 * AccessLost. Configure must be called first, because every operation does nothing while _service
 * is null.
 */
using Microsoft.Win32;
using RalvaRel.App.Services;
using RalvaRel.Core.Services;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace RalvaRel.App.Views;

public partial class DiskView : UserControl
{
    /// <summary>
    /// Null until Configure; each operation checks it and silently returns.
    /// </summary>
    private DiskService? _service;
    /// <summary>
    /// Always begins with DiskPath.Root, because UpdateBreadcrumbs slices it by Root's length.
    /// </summary>
    private string _prefix = DiskPath.Root;
    /// <summary>
    /// Stays the default, never-cancelled token until Configure supplies the host's lifetime.
    /// </summary>
    private CancellationToken _lifetime;
    private readonly Action<string> _openLink;
    private readonly Action<string> _copyLink;
    private readonly Func<DiskEntry, string?> _promptRename;
    /// <summary>
    /// Non-null only while UploadFiles is running; UpdateEmptyState also reads it to tell an upload
    /// apart from a list load.
    /// </summary>
    private CancellationTokenSource? _upload;
    /// <summary>
    /// View over the last listing; null before the first load and after access is revoked.
    /// </summary>
    private ICollectionView? _entries;
    /// <summary>
    /// The sort column and direction survive reloads and are reapplied by Reload; the direction
    /// defaults to Ascending.
    /// </summary>
    private string _sortProperty = nameof(DiskEntry.Name);
    private ListSortDirection _sortDirection;
    private bool _allowed;
    private bool _busy;
    /// <summary>
    /// Bumped when access is revoked; async work compares it with a snapshot taken earlier and
    /// drops stale results.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Size of the unfiltered listing, used for the "found X of Y" counter.
    /// </summary>
    private int _totalCount;

    public event EventHandler? AccessLost;

    public DiskView()
    {
        // UseShellExecute makes the URL open in the system's default handler rather than being
        // started as an executable.
        _openLink = url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        _copyLink = Clipboard.SetText;
        _promptRename = PromptRename;
        InitializeComponent();
        UpdateBreadcrumbs();
        UpdateControls();
    }

    public void Configure(AuthenticationService authentication, CancellationToken lifetime)
    {
        _service = new DiskService(authentication);
        _lifetime = lifetime;
        // The registration callback may run on any thread, so cancelling the upload is marshalled
        // to the UI dispatcher.
        lifetime.Register(() => Dispatcher.BeginInvoke(() => _upload?.Cancel()));
    }

    public void SetAccess(bool allowed)
    {
        _allowed = allowed;
        if (!allowed)
        {
            // Invalidates any Reload or link request still awaiting, so its result is not shown
            // after access is lost.
            _generation++;
            _upload?.Cancel();
            _entries = null;
            _totalCount = 0;
            FilesGrid.ItemsSource = null;
            _prefix = DiskPath.Root;
            SearchInput.Text = "";
            UpdateBreadcrumbs();
            DropHighlight.Visibility = Visibility.Collapsed;
        }

        UpdateControls();
    }

    public async Task ActivateAsync()
    {
        if (_allowed && !_busy && _service is not null)
        {
            await Run(Reload);
        }
    }

    private void UpdateControls()
    {
        Toolbar.IsEnabled = _allowed && !_busy;
        SearchInput.IsEnabled = _allowed && !_busy;
        FilesGrid.IsEnabled = _allowed && !_busy;
        RefreshButton.IsEnabled = _allowed && !_busy;
        // Up is also disabled at the root, which has no parent to go to.
        UpButton.IsEnabled = _allowed && !_busy && _prefix != DiskPath.Root;
        var selected = FilesGrid.SelectedItems.Count;
        // While busy, the delete button stays visible but disabled, so the layout does not jump.
        DeleteButton.Visibility = _allowed && selected > 0 ? Visibility.Visible : Visibility.Collapsed;
        DeleteButton.IsEnabled = _allowed && !_busy && selected > 0;
        SelectionCount.Text = selected > 0 ? $"Выбрано: {selected}" : "";
        UpdateEmptyState();
    }

    private void UpdateEmptyState()
    {
        if (EmptyPanel is null)
        {
            return;
        }

        // Uses the filtered view when one exists, so an active search with no matches counts as
        // empty.
        var isEmpty = _entries?.IsEmpty ?? FilesGrid.Items.Count == 0;
        var showEmpty = _allowed && isEmpty;
        EmptyPanel.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;
        var searching = SearchInput.Text.Length > 0;
        // The loading text appears only when busy without an upload; during an upload into an
        // empty folder the normal empty message stays.
        EmptyTitle.Text = _busy && _upload is null ? "Загружаем список…" : searching ? "Ничего не найдено" : "Папка пока пуста";
        EmptyDescription.Text = _busy && _upload is null ? "Это займёт несколько секунд." : searching ? "Попробуйте другое имя или очистите поиск." : "Перетащите файлы в окно или нажмите «Загрузить файлы».";
        // Counts by enumerating the filtered view; for example, 10 entries with 3 matching the
        // search gives "Найдено: 3 из 10".
        var filtered = _entries?.Cast<object>().Count() ?? FilesGrid.Items.Count;
        ItemCount.Text = searching ? $"Найдено: {filtered} из {_totalCount}" : $"Файлы и папки · {Math.Max(_totalCount, filtered)}";
    }

    private void ShowMessage(string? text, bool error = false)
    {
        StatusText.Text = text ?? "";
        StatusText.Foreground = (Brush)FindResource(error ? "DangerBrush" : "MutedBrush");
        StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Reentrancy guard: a second action started while one is running is dropped, not queued.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (_busy || !_allowed)
        {
            return;
        }

        _busy = true;
        ShowMessage(null);
        UpdateControls();
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested)
        {
            ShowMessage("Загрузка отменена. Временные части удалены.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (RalvaRelApiException error)
        {
            // Authorization failures are treated as losing access rather than as an error to
            // display.
            if ((int)error.StatusCode is 401 or 403)
            {
                SetAccess(false);
                AccessLost?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                var message = (int)error.StatusCode switch
                {
                    400 or 422 => "Проверьте имя файла или папки.",
                    404 => "Файл или действие недоступны. Обновите список и повторите попытку.",
                    409 => "Имя уже занято или файл сейчас загружается. Обновите список и повторите попытку.",
                    413 => "Максимальный размер одного файла — 15 ГБ.",
                    429 => "Подождите немного и повторите действие.",
                    _ => "Диск временно недоступен. Попробуйте ещё раз позже.",
                };
                ShowMessage(message, true);
            }
        }
        catch (AuthenticationRequiredException)
        {
            SetAccess(false);
            AccessLost?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error)
        {
            // Argument and invalid-operation messages, such as the one UploadFiles throws for a
            // path that is not a file, are shown verbatim; other errors get a generic connection
            // message.
            ShowMessage(error is ArgumentException or InvalidOperationException ? error.Message : "Не удалось выполнить действие. Проверьте соединение и повторите попытку.", true);
        }
        finally
        {
            // Always cleared, even after a failure, so the controls are re-enabled.
            _busy = false;
            UpdateControls();
        }
    }

    private async Task Reload()
    {
        if (_service is null)
        {
            return;
        }

        // Snapshot taken before the await; if access was revoked meanwhile, the listing is
        // discarded.
        var generation = _generation;
        var entries = await _service.ListAsync(_prefix, _lifetime);
        if (generation != _generation || !_allowed)
        {
            return;
        }

        _totalCount = entries.Length;
        _entries = CollectionViewSource.GetDefaultView(entries);
        // The filter reads SearchInput.Text each time it runs, so SearchChanged only needs to call
        // Refresh.
        _entries.Filter = item => item is DiskEntry entry && entry.Name.Contains(SearchInput.Text, StringComparison.CurrentCultureIgnoreCase);
        _entries.SortDescriptions.Add(new SortDescription(_sortProperty, _sortDirection));
        FilesGrid.ItemsSource = _entries;
        // Breadcrumbs change only after a successful load, so a failed navigation leaves them
        // matching the restored prefix.
        UpdateBreadcrumbs();
    }

    private void UpdateBreadcrumbs()
    {
        Breadcrumbs.Children.Clear();
        RootCrumbText.Foreground = (Brush)FindResource(_prefix == DiskPath.Root ? "AccentBrush" : "MutedBrush");
        var current = DiskPath.Root;
        // For example, with _prefix equal to Root + "a/b/", the parts are "a" and "b"; the crumbs
        // get the paths Root + "a/" and Root + "a/b/", and the last one is marked current.
        foreach (var part in _prefix[DiskPath.Root.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            Breadcrumbs.Children.Add(new TextBlock { Text = "›", Foreground = (Brush)FindResource("MutedBrush"), VerticalAlignment = VerticalAlignment.Center, FontSize = 16, Margin = new Thickness(1, 0, 1, 0) });
            current += part + "/";
            AddCrumb(part, current, current == _prefix);
        }

        BreadcrumbScroller.ToolTip = _prefix;
        // Keeps the deepest folder in view when the path is wider than the scroller.
        BreadcrumbScroller.ScrollToRightEnd();
    }

    private void AddCrumb(string name, string path, bool current)
    {
        var button = new Button
        {
            Style = (Style)FindResource("DiskBreadcrumb"),
            ToolTip = path,
            Content = new TextBlock { Text = name, FontSize = 13, FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal, Foreground = (Brush)FindResource(current ? "AccentBrush" : "MutedBrush"), MaxWidth = 180, TextTrimming = TextTrimming.CharacterEllipsis },
        };
        button.Click += async (_, _) => await Navigate(path);
        Breadcrumbs.Children.Add(button);
    }

    /// <summary>
    /// Reloads the current prefix; Navigate would skip it because the prefix is unchanged.
    /// </summary>
    private async void Refresh(object sender, RoutedEventArgs e) => await ActivateAsync();
    private async void GoRoot(object sender, RoutedEventArgs e) => await Navigate(DiskPath.Root);
    private async void GoUp(object sender, RoutedEventArgs e) => await Navigate(DiskPath.Parent(_prefix));

    private async void OpenFolder(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks that land on a row open a folder, not clicks on the header or empty
        // area.
        if (!_allowed || _busy || FilesGrid.SelectedItem is not DiskEntry entry || !entry.IsFolder ||
            ItemsControl.ContainerFromElement(FilesGrid, e.OriginalSource as DependencyObject) is not DataGridRow)
        {
            return;
        }

        await Navigate(entry.Key);
    }

    private async Task Navigate(string prefix)
    {
        // Navigating to the prefix already shown does nothing.
        if (!_allowed || _busy || prefix == _prefix)
        {
            return;
        }

        await Run(async () =>
        {
            var previous = _prefix;
            // _prefix is assigned before Reload because Reload lists whatever _prefix holds; if
            // Validate throws, _prefix is left untouched.
            _prefix = DiskPath.Validate(prefix, true);
            try
            {
                await Reload();
            }
            catch
            {
                // Restores the old folder on failure, so the breadcrumbs, the Up button and the
                // grid stay consistent.
                _prefix = previous;
                throw;
            }
        });
    }

    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        // Re-runs the filter against the new search text.
        _entries?.Refresh();
        UpdateEmptyState();
    }

    private void SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateControls();

    private void SortColumn(object sender, DataGridSortingEventArgs e)
    {
        if (_entries is null)
        {
            return;
        }

        // The control does the sorting itself instead of the grid's default handling, so the
        // choice is stored and survives reloads.
        e.Handled = true;
        // Toggles from the column's current state: an unsorted or descending column becomes
        // ascending, and an ascending one becomes descending.
        var direction = e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        _sortProperty = e.Column.SortMemberPath;
        _sortDirection = direction;
        _entries.SortDescriptions.Clear();
        _entries.SortDescriptions.Add(new SortDescription(_sortProperty, direction));
        foreach (var column in FilesGrid.Columns)
        {
            column.SortDirection = column == e.Column ? direction : null;
            // Headers are rebuilt from SortMemberPath; any path other than Name or Size is
            // labelled as the date column.
            var label = column.SortMemberPath == nameof(DiskEntry.Name) ? "Имя" : column.SortMemberPath == nameof(DiskEntry.Size) ? "Размер" : "Дата добавления";
            column.Header = label + (column == e.Column ? direction == ListSortDirection.Ascending ? " ↑" : " ↓" : "");
        }
    }

    private async void NewFolder(object sender, RoutedEventArgs e)
    {
        if (!_allowed || _busy || _service is null)
        {
            return;
        }

        // The modal dialog runs before Run, so waiting for the user does not count as busy.
        var dialog = new DiskDialog("Новая папка", "Введите имя папки", true) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await Run(async () =>
        {
            await _service.CreateFolderAsync(_prefix, dialog.EnteredName, _lifetime);
            await Reload();
        });
    }

    private async void DeleteSelection(object sender, RoutedEventArgs e)
    {
        if (!_allowed || _busy || _service is null)
        {
            return;
        }

        // Copies the selection into an array before the dialog and the reload can change it.
        var selected = FilesGrid.SelectedItems.Cast<DiskEntry>().ToArray();
        if (selected.Length == 0)
        {
            return;
        }

        var title = selected.Length == 1 ? $"Удалить «{selected[0].Name}»?" : $"Удалить выбранные элементы ({selected.Length})?";
        var confirmed = new DiskDialog("Удаление файлов", $"{title}\nПапки будут удалены со всем содержимым. Это действие нельзя отменить.", false) { Owner = Window.GetWindow(this) }.ShowDialog();
        if (confirmed != true)
        {
            return;
        }

        await Run(async () =>
        {
            // Deletes run one at a time; if one fails, the rest are skipped along with the reload,
            // and Run reports the error.
            foreach (var entry in selected)
            {
                await _service.DeleteAsync(entry, _lifetime);
            }

            await Reload();
        });
    }

    private async Task FileLinkAction(object sender, RoutedEventArgs e, bool download, bool copy)
    {
        // Marks the event handled so the click goes no further up the element tree.
        e.Handled = true;
        if (!_allowed || _busy || _service is null || sender is not FrameworkElement { DataContext: DiskEntry entry } || entry.IsFolder)
        {
            return;
        }

        // Captured before the request, so a link that arrives after access was revoked or the
        // lifetime ended is not opened or copied.
        var generation = _generation;
        await Run(async () =>
        {
            var link = await _service.LinkAsync(entry, download, _lifetime);
            if (generation != _generation || !_allowed || _lifetime.IsCancellationRequested)
            {
                return;
            }

            if (copy)
            {
                _copyLink(link.Url);
                ShowMessage("Ссылка скопирована. Она действует 1 час.");
            }
            else
            {
                _openLink(link.Url);
            }
        });
    }

    private string? PromptRename(DiskEntry entry)
    {
        var dialog = new DiskDialog(entry.IsFolder ? "Переименовать папку" : "Переименовать файл", "Введите новое имя", true, entry.Name) { Owner = Window.GetWindow(this) };
        // Returns null when the user cancels the dialog.
        return dialog.ShowDialog() == true ? dialog.EnteredName : null;
    }

    private async void PreviewFile(object sender, RoutedEventArgs e) => await FileLinkAction(sender, e, false, false);
    private async void CopyFileLink(object sender, RoutedEventArgs e) => await FileLinkAction(sender, e, false, true);
    private async void DownloadFile(object sender, RoutedEventArgs e) => await FileLinkAction(sender, e, true, false);

    private async void RenameEntry(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (!_allowed || _busy || _service is null || sender is not FrameworkElement { DataContext: DiskEntry entry })
        {
            return;
        }

        var name = _promptRename(entry);
        // An unchanged name sends no request.
        if (name is null || name == entry.Name)
        {
            return;
        }

        await Run(async () =>
        {
            await _service.RenameAsync(entry, name, _lifetime);
            await Reload();
        });
    }

    private async void DeleteFolder(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Applies only to folders; files are deleted through the selection-based DeleteSelection.
        if (!_allowed || _busy || _service is null || sender is not FrameworkElement { DataContext: DiskEntry entry } || !entry.IsFolder)
        {
            return;
        }

        var confirmed = new DiskDialog("Удаление папки", $"Удалить «{entry.Name}» со всем содержимым?\nЭто действие нельзя отменить.", false) { Owner = Window.GetWindow(this) }.ShowDialog();
        if (confirmed != true)
        {
            return;
        }

        await Run(async () =>
        {
            await _service.DeleteAsync(entry, _lifetime);
            await Reload();
        });
    }

    private async void ChooseFiles(object sender, RoutedEventArgs e)
    {
        if (!_allowed || _busy)
        {
            return;
        }

        var dialog = new OpenFileDialog { Title = "Выберите файлы для загрузки", Filter = "Все файлы|*.*", Multiselect = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            await UploadFiles(dialog.FileNames);
        }
    }

    private void FilesDragOver(object sender, DragEventArgs e)
    {
        // A drop is accepted only for file-drop data while access is allowed and no operation is
        // running.
        var canDrop = _allowed && !_busy && e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = canDrop ? DragDropEffects.Copy : DragDropEffects.None;
        DropHighlight.Visibility = canDrop ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    private void FilesDragLeave(object sender, DragEventArgs e)
    {
        // DragLeave also fires when the pointer moves over child elements, so the highlight is
        // hidden only once the pointer is outside the control's bounds.
        if (!new Rect(RenderSize).Contains(e.GetPosition(this)))
        {
            DropHighlight.Visibility = Visibility.Collapsed;
        }

        e.Handled = true;
    }

    private async void FilesDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        DropHighlight.Visibility = Visibility.Collapsed;
        if (_allowed && !_busy && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            await UploadFiles(paths);
        }
    }

    private async Task UploadFiles(IReadOnlyList<string> files)
    {
        if (_service is null)
        {
            return;
        }

        // The whole batch runs as one Run call, so no other action can start until every file is
        // done.
        await Run(async () =>
        {
            // Linked to the lifetime, so either CancelUpload or the host shutting down stops the
            // upload; it is disposed after the finally block clears _upload.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime);
            _upload = cancellation;
            UploadPanel.Visibility = Visibility.Visible;
            CancelButton.IsEnabled = true;
            // Refreshed now because a non-null _upload changes the empty-state text.
            UpdateControls();
            try
            {
                var completed = 0;
                foreach (var file in files)
                {
                    // Cancellation is also checked between files, not only inside UploadAsync.
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (!File.Exists(file))
                    {
                        // A path that is not a file, such as a dropped folder, ends the batch;
                        // files uploaded before it remain.
                        throw new ArgumentException("Выберите файлы. Для папок используйте «Новая папка».");
                    }

                    // Created on the UI thread, so reports update the controls there; completed
                    // counts finished files, so for example the second of three files at 5,242,880
                    // of 10,485,760 bytes shows "файл 2 из 3 · 5.0 / 10.0 МБ" and a bar at 50.
                    var progress = new Progress<DiskProgress>(value =>
                    {
                        UploadText.Text = value.Finalizing
                            ? $"{value.Name} · сохраняем файл…"
                            : $"{value.Name} · файл {completed + 1} из {files.Count} · {value.Sent / 1_048_576d:0.0} / {value.Total / 1_048_576d:0.0} МБ";
                        UploadProgress.IsIndeterminate = value.Finalizing;
                        // A zero-byte file shows as complete instead of dividing by zero.
                        UploadProgress.Value = value.Total == 0 ? 100 : value.Sent * 100d / value.Total;
                    });
                    await _service.UploadAsync(_prefix, file, progress, cancellation.Token);
                    completed++;
                }

                ShowMessage($"Загружено файлов: {completed}.");
            }
            finally
            {
                _upload = null;
                UploadPanel.Visibility = Visibility.Collapsed;
                UploadProgress.IsIndeterminate = false;
                // Reloads even after a failure or cancel, so files already uploaded appear; reload
                // errors are swallowed so Run reports the upload's own outcome.
                if (!_lifetime.IsCancellationRequested && _allowed)
                {
                    try
                    {
                        await Reload();
                    }
                    catch
                    {
                    }
                }
            }
        });
    }

    private void CancelUpload(object sender, RoutedEventArgs e)
    {
        _upload?.Cancel();
        // Disabled so the cancel cannot be repeated; the text stays until the upload loop ends and
        // the panel is hidden.
        CancelButton.IsEnabled = false;
        UploadText.Text = "Отмена и удаление временных частей…";
    }
}
