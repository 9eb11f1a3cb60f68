/*
 * Turns the timeline into an MP4 and sends it out, either saved locally through a save dialog or
 * published to the website and optionally YouTube through a modal publication window. PublishSite
 * checks the timeline, duration limit, sign-in and plan, then opens the window with a callback
 * that runs PreparePublicationAsync: export, metadata save, library reload, upload and, for
 * YouTube, a draft. Both export paths share _busy, which blocks reentry and keyboard shortcuts,
 * and _operation, the cancellation source that CancelOperation, Cancel and OnClosing cancel.
 * Closing cancels the window lifetime token, resets both previews and deletes the working
 * directory once pending preview preparations finish.
 */
using Microsoft.Win32;
using RalvaRel.App.Services;
using RalvaRel.Core.Models;
using System.Windows;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace RalvaRel.App.Views;

public partial class EditorWindow : Window
{
    private async void PublishSite(object sender, RoutedEventArgs e)
    {
        // _openingPublication covers the sign-in prompt and subscription check, which are awaited
        // before PreparePublicationAsync sets _busy, so a second click during them is ignored.
        if (_busy || _openingPublication) return;
        if (_rows.Count == 0)
        {
            MessageBox.Show(this, "На дорожке нет фрагментов для публикации.", "Пустая дорожка", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var limit = PublicationLimit;
        // A 500 ms tolerance applies: with the one-minute limit, a 60.4 s timeline passes and a
        // 60.6 s timeline is rejected.
        if (TotalDuration > limit + TimeSpan.FromMilliseconds(500))
        {
            MessageBox.Show(this,
                $"Текущая лента длится {Format(TotalDuration)}. Лимит публикации — {FormatPublication(limit)}.\n\n" +
                "Укоротите ленту. Локальное сохранение MP4 остаётся без ограничения.",
                "Превышен лимит публикации", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Without both services publication cannot run, and the message names this as the
        // diagnostic mode.
        if (_authentication is null || _websiteUploader is null)
        {
            MessageBox.Show(this, "Публикация недоступна в диагностическом режиме.", "RalvaRel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Set before the first await and reset in the outer finally, even when sign-in, the check
        // or the dialog throws.
        _openingPublication = true;
        try
        {
            // An AuthenticationRequiredException from here or from later steps lands in the outer
            // handler, which shows its message as a sign-in warning.
            await _authentication.EnsureInteractiveAuthenticationAsync(this);
            RalvaRelSubscriptionState state;
            try
            {
                // The plan state is fetched fresh and tied to the window lifetime token, so
                // closing the editor cancels it. Network, API and cancellation failures are
                // reported and shown, and publication stops; other exceptions are not caught here.
                state = await _websiteUploader.RefreshSubscriptionForUploadAsync(_lifetime.Token);
                UpdateSubscriptionControls();
            }
            catch (Exception exception) when (exception is HttpRequestException or RalvaRelApiException or TaskCanceledException)
            {
                ErrorReportService.Report("view-editor", exception);
                MessageBox.Show(this, "Не удалось проверить тариф и остаток лимитов:\n" + exception.Message, "Тариф RalvaRel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A non-null result is a message explaining why the plan forbids this upload; it
            // depends on the state and on whether the timeline has markers.
            var restriction = SubscriptionPolicy.GetUploadRestriction(state, null, _markers.Count > 0);
            if (restriction is not null)
            {
                ShowPlanRestriction(restriction);
                return;
            }
            PausePlayback();
            // The description is refreshed before the notes text is read for the dialog.
            UpdateVideoDescription();
            var youtube = new YouTubePublicationService(_authentication);
            // Captured so the callback can refuse to prepare if the signed-in user changes while
            // the dialog is open.
            var accountId = _authentication.CurrentUser?.Id;
            var window = new PublicationWindow(
                youtube,
                Path.GetFileNameWithoutExtension(_rows[0].SourcePath),
                NotesTextBox.Text.Trim(),
                async (options, progress, token) =>
                {
                    // Runs each time the dialog asks for preparation, so the account check happens
                    // at that moment, not only at opening.
                    if (_authentication.CurrentUser?.Id != accountId)
                        throw new AuthenticationRequiredException("Аккаунт изменился. Откройте окно публикации заново.");
                    return await PreparePublicationAsync(options, youtube, progress, token);
                },
                "Готовое видео · " + Format(TotalDuration))
            { Owner = this };
            // The editor is blurred behind the modal dialog; the frozen effect is immutable. The
            // finally restores the previous effect and hides the backdrop even if the dialog
            // throws.
            var previousEffect = EditorRoot.Effect;
            var blur = new BlurEffect { Radius = 8 };
            blur.Freeze();
            EditorRoot.Effect = blur;
            PublicationBackdrop.Visibility = Visibility.Visible;
            try { window.ShowDialog(); }
            finally
            {
                EditorRoot.Effect = previousEffect;
                PublicationBackdrop.Visibility = Visibility.Collapsed;
            }
        }
        catch (AuthenticationRequiredException exception)
        {
            MessageBox.Show(this, exception.Message, "Требуется вход", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _openingPublication = false; }
    }

    /// <summary>
    /// The longest video the website takes for the report type: a forum complaint up to 90
    /// minutes, an in-game report up to one.
    /// </summary>
    private TimeSpan PublicationLimit => _reportType == WebsiteReportType.Forum ? TimeSpan.FromMinutes(90) : TimeSpan.FromMinutes(1);

    /// <summary>
    /// Exports the timeline into a new file in the save folder, stores its metadata, reloads the
    /// library, uploads the file and, for the YouTube destination, creates a draft from the upload
    /// token. Progress is reported in stages: export percent is the exporter's 0 to 1 value times
    /// 100, then the uploader's percent with byte counts, then a fixed 100 for the YouTube step.
    /// The result holds the upload for the website destination, or no upload and the YouTube job
    /// otherwise.
    /// </summary>
    private async Task<PublicationPreparation> PreparePublicationAsync(
        PublicationOptions options,
        IYouTubePublicationService youtube,
        IProgress<PublicationProgress> progress,
        CancellationToken cancellationToken)
    {
        // Also refuses while a local save holds _busy, so two exports never run at once.
        if (_busy || _websiteUploader is null)
            throw new InvalidOperationException("Публикация сейчас недоступна.");
        // The path, account, clips, notes, timecodes and duration are captured once before any
        // await, so export, metadata and upload all use the same values.
        var target = NextDefaultPath();
        var accountId = _authentication?.CurrentUser?.Id;
        var clips = CurrentClips();
        var notes = NotesTextBox.Text.Trim();
        var timecodes = CurrentWebsiteTimecodes();
        var duration = TotalDuration;
        // Cancelled by the dialog's token or by the window closing; storing it in _operation lets
        // CancelOperation, Cancel and OnClosing stop it too. The using disposes it after the
        // finally clears _operation.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        _busy = true;
        _operation = operation;
        try
        {
            progress.Report(new PublicationProgress("Готовим видео", 0, "Собираем и проверяем MP4…", target));
            await _exporter.ExportAsync(clips, target, _settings, new Progress<double>(value =>
                progress.Report(new PublicationProgress("Готовим видео", value * 100, "Собираем и проверяем MP4…", target))), operation.Token);
            // Set right after the export, so the local file counts as saved even if the upload
            // fails later.
            WasSavedSuccessfully = true;
            await SaveVideoMetadataAsync(target, duration, notes, timecodes);
            progress.Report(new PublicationProgress("Передаём готовый файл", 0, "Локальный MP4 сохранён", target));
            await LoadLibraryAsync();
            // Metadata saving and library reload take no token, so cancellation requested during
            // them is checked here, before the upload starts.
            operation.Token.ThrowIfCancellationRequested();
            // A second account check: the local file is kept, but nothing is uploaded to a
            // different account.
            if (_authentication?.CurrentUser?.Id != accountId)
                throw new AuthenticationRequiredException("Аккаунт изменился. Локальный MP4 сохранён.");
            var forYouTube = options.Destination == PublicationDestination.YouTube;
            var upload = await _websiteUploader.UploadAsync(
                target,
                duration,
                _reportType,
                timecodes,
                notes,
                new Progress<WebsiteUploadProgress>(value => progress.Report(new PublicationProgress(
                    "Передаём готовый файл",
                    value.Percent,
                    $"{value.Detail} · {FormatBytes(value.TransferredBytes)} из {FormatBytes(value.TotalBytes)}",
                    target))),
                operation.Token,
                forYouTube);
            // For the website destination the upload result is final; the draft step below runs
            // only for YouTube.
            if (!forYouTube) return new PublicationPreparation(target, upload, null);
            progress.Report(new PublicationProgress("Готовим публикацию на YouTube", 100, "Проверяем параметры отправки", target));
            var job = await youtube.CreateDraftAsync(upload.Token, options, operation.Token);
            return new PublicationPreparation(target, null, job);
        }
        // A cancellation stays itself, so the dialog reports it as cancelled; the dialog already
        // knows the local file from the progress reports.
        catch (Exception exception) when (exception is not OperationCanceledException && File.Exists(target))
        {
            // Wrapping carries the local path with the cause; if the export failed before the file
            // appeared, the filter is false and the original exception passes through unchanged.
            throw new PublicationPreparationException(target, exception);
        }
        finally
        {
            // Cleared on every exit, so a failed publication does not leave the editor locked.
            _busy = false;
            _operation = null;
        }
    }

    private async void SaveAs(object sender, RoutedEventArgs e)
    {
        // Opens in the save folder only when it exists and proposes a name stamped to the second.
        var dialog = new SaveFileDialog
        {
            Title = "Сохранить повтор как",
            Filter = "Видео MP4 (*.mp4)|*.mp4",
            OverwritePrompt = true,
            DefaultExt = ".mp4",
            AddExtension = true,
            InitialDirectory = Directory.Exists(_settings.SaveFolder) ? _settings.SaveFolder : null,
            FileName = $"RalvaRel-{DateTime.Now:yyyy-MM-dd-HHmmss}.mp4"
        };
        // ShowDialog returns true only on confirmation; false or null skips the export.
        if (dialog.ShowDialog(this) == true)
            await RunExportAsync(dialog.FileName);
    }

    /// <summary>
    /// Local export with the editor overlay: validates, exports, saves metadata and reloads the
    /// library when the file landed in the save folder. Cancellation closes the overlay silently;
    /// other failures are reported and shown, and the finally always unlocks the editor.
    /// </summary>
    private async Task RunExportAsync(string target)
    {
        if (_busy) return;
        if (_rows.Count == 0)
        {
            MessageBox.Show(this, "На дорожке нет фрагментов для сохранения.", "Пустая дорожка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        UpdateVideoDescription();
        var videoNotes = NotesTextBox.Text.Trim();
        var videoTimecodes = CurrentWebsiteTimecodes();
        var videoDuration = TotalDuration;
        var fullTarget = Path.GetFullPath(target);
        // Full paths are compared case-insensitively, so "clips\a.mp4" and "C:\...\Clips\A.MP4"
        // resolving to the same file count as the same source and are refused.
        if (_rows.Any(row => string.Equals(Path.GetFullPath(row.SourcePath), fullTarget, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "Нельзя заменить файл, который сейчас используется на ленте. Выберите другое имя.", "Выберите другой файл", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _busy = true;
        // Linked only to the window lifetime, so closing the editor or the cancel buttons stop it;
        // disposed in the finally.
        _operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        PausePlayback();
        ShowExportOperation(target, publishToWebsite: false);
        try
        {
            // Progress<double> is created on the UI thread, so its callbacks update the overlay
            // there.
            var progress = new Progress<double>(UpdateProcessingProgress);
            await _exporter.ExportAsync(CurrentClips(), target, _settings, progress, _operation.Token);
            // Forced to 100% in case the exporter's last report stayed below 1.
            UpdateProcessingProgress(1);
            ProcessingDetailText.Text = "Готовый MP4 собран и проверен";
            WasSavedSuccessfully = true;
            await SaveVideoMetadataAsync(target, videoDuration, videoNotes, videoTimecodes);
            // Trailing separators are trimmed so "C:\Videos\" matches "C:\Videos". Files saved in
            // a subfolder or elsewhere do not trigger the reload.
            var directory = Path.GetDirectoryName(fullTarget)?.TrimEnd(Path.DirectorySeparatorChar);
            var saveFolder = Path.GetFullPath(_settings.SaveFolder).TrimEnd(Path.DirectorySeparatorChar);
            if (string.Equals(directory, saveFolder, StringComparison.OrdinalIgnoreCase))
            {
                ProcessingDetailText.Text = "Обновляем медиатеку…";
                await LoadLibraryAsync();
                ProcessingDetailText.Text = "Готовый MP4 собран и проверен";
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            ErrorReportService.Report("view-editor", exception);
            MessageBox.Show(this, exception.Message, "Не удалось сохранить видео", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
            _operation?.Dispose();
            _operation = null;
            ExportOperationOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Converts the timecodes to markers and stores them with duration and notes for the finished
    /// file. File-system and argument errors are reported and shown as a warning since the video
    /// itself already exists; other exceptions go to the caller.
    /// </summary>
    private async Task SaveVideoMetadataAsync(
        string target,
        TimeSpan duration,
        string notes,
        IReadOnlyList<WebsiteTimecode> timecodes)
    {
        var markers = timecodes
            .Select(timecode => new VideoEditMarker(timecode.PositionMs, timecode.Label))
            .ToArray();
        try
        {
            await _videoMetadata.SaveAsync(target, duration, notes, markers);
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            ErrorReportService.Report("view-editor", exception);
            MessageBox.Show(this,
                "Видео сохранено, но не удалось сохранить метки и заметку:\n" + exception.Message,
                "Метаданные RalvaRel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Resets both progress sections and labels for a new run. With publishToWebsite false, as
    /// RunExportAsync passes, the upload stage panel stays collapsed.
    /// </summary>
    private void ShowExportOperation(string target, bool publishToWebsite)
    {
        OperationOverlayEyebrow.Text = publishToWebsite ? "ПУБЛИКАЦИЯ RALVAREL.NET" : "ЭКСПОРТ MP4";
        OperationOverlayTitle.Text = publishToWebsite ? "Готовим видео к публикации" : "Обрабатываем видео";
        OperationOverlayDescription.Text = publishToWebsite
            ? "Сначала RalvaRel соберёт готовый файл, затем автоматически загрузит его на сайт."
            : "Редактор временно заблокирован до завершения обработки и проверки файла.";
        OperationFileText.Text = Path.GetFileName(target);
        ProcessingProgress.Value = 0;
        ProcessingPercentText.Text = "0%";
        ProcessingDetailText.Text = "Собираем фрагменты в готовый MP4…";
        UploadStagePanel.Visibility = publishToWebsite ? Visibility.Visible : Visibility.Collapsed;
        CloudUploadProgress.Value = 0;
        CloudUploadPercentText.Text = "ОЖИДАНИЕ";
        CloudUploadPercentText.Foreground = (Brush)FindResource("MutedBrush");
        CloudUploadBytesText.Text = "Начнётся после обработки видео";
        OperationOverlayNoteText.Text = publishToWebsite
            ? "После загрузки откроется отдельное окно со ссылкой"
            : "Не закрывайте RalvaRel до завершения операции";
        ExportOperationOverlay.Visibility = Visibility.Visible;
    }

    private void UpdateProcessingProgress(double value)
    {
        // Clamped and rounded: 0.456 gives 46, and -0.2 gives 0.
        var percent = (int)Math.Round(Math.Clamp(value, 0, 1) * 100);
        ProcessingProgress.Value = percent;
        ProcessingPercentText.Text = $"{percent}%";
    }

    /// <summary>
    /// Marks processing complete and switches the overlay to the upload stage. The target file must
    /// exist, since its length supplies the byte total.
    /// </summary>
    private void BeginUploadStage(string target)
    {
        OperationOverlayTitle.Text = "Загружаем видео на сайт";
        OperationOverlayDescription.Text = "Обработка завершена. Передаём готовый файл в аккаунт RalvaRel.";
        ProcessingProgress.Value = 100;
        ProcessingPercentText.Text = "100%";
        ProcessingDetailText.Text = "MP4 готов";
        CloudUploadProgress.Value = 0;
        CloudUploadPercentText.Text = "0%";
        CloudUploadPercentText.Foreground = (Brush)FindResource("AccentBrush");
        CloudUploadBytesText.Text = "0 Б из " + FormatBytes(new FileInfo(target).Length);
        ExportOperationOverlay.Visibility = Visibility.Visible;
    }

    private void UpdateCloudUploadProgress(WebsiteUploadProgress progress)
    {
        // The bar is clamped to 0 to 100 while the text shows the percent as reported.
        CloudUploadProgress.Value = Math.Clamp(progress.Percent, 0, 100);
        CloudUploadPercentText.Text = $"{progress.Percent}%";
        CloudUploadBytesText.Text = $"{progress.Detail} · {FormatBytes(progress.TransferredBytes)} из {FormatBytes(progress.TotalBytes)}";
    }

    private void CancelOperation(object sender, RoutedEventArgs e)
    {
        // Cancellation is cooperative; the running operation ends through its
        // OperationCanceledException path.
        if (!_busy) return;
        OperationOverlayDescription.Text = "Останавливаем текущую операцию…";
        _operation?.Cancel();
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or at the largest unit: 512 stays "512" bytes with no
    /// decimals, 1536 becomes 1.5 in kilobytes with one decimal, and negative counts show as zero.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
        double value = Math.Max(0, bytes);
        int index = 0;
        while (value >= 1024 && index < units.Length - 1) { value /= 1024; index++; }
        return index == 0 ? $"{value:0} {units[index]}" : $"{value:0.0} {units[index]}";
    }

    private void Cancel(object sender, RoutedEventArgs e)
    {
        // While busy the button cancels the operation instead of closing; otherwise _closing is
        // set so OnClosing skips its confirmation.
        if (_busy) { _operation?.Cancel(); return; }
        _closing = true;
        Close();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Typing in the notes box keeps every key, including Space and Delete.
        if (NotesTextBox.IsKeyboardFocusWithin) return;
        // While the tag editor is open, typing (e.g. Space in its TextBox) must
        // never leak into the timeline/player shortcuts below.
        if (MarkerEditorPopup.IsOpen) return;
        // While busy all shortcuts are swallowed so the timeline cannot change during export.
        if (_busy) { e.Handled = true; return; }
        // Arrows, S and T act only without modifiers; Ctrl+Z matches even with extra modifiers;
        // Delete and Space act with any modifiers. Delete removes the selected marker first and a
        // clip only when no marker is selected.
        if (e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.None) { SeekRelative(-1); e.Handled = true; }
        else if (e.Key == Key.Right && Keyboard.Modifiers == ModifierKeys.None) { SeekRelative(1); e.Handled = true; }
        else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.None) { SplitAtPlayhead(sender, e); e.Handled = true; }
        else if (e.Key == Key.T && Keyboard.Modifiers == ModifierKeys.None) { AddMarkerAtPlayhead(sender, e); e.Handled = true; }
        else if (e.Key == Key.Delete) { if (_selectedMarker is not null) DeleteSelectedMarker(sender, e); else RemoveSelectedClip(sender, e); e.Handled = true; }
        else if (e.Key == Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { UndoEdit(sender, e); e.Handled = true; }
        else if (e.Key == Key.Space) { TogglePlay(sender, e); e.Handled = true; }
    }
    /// <summary>
    /// When busy and not already closing, asks before cancelling; "No" keeps the window open.
    /// Teardown then unsubscribes from plan changes, stops both timers, cancels the lifetime token,
    /// clears both previews and starts directory cleanup.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_busy && !_closing)
        {
            if (MessageBox.Show(this, "Прервать сохранение/загрузку и закрыть редактор? Локальный файл останется, если экспорт уже завершён.",
                "RalvaRel", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            { e.Cancel = true; return; }
            _operation?.Cancel();
        }
        _closing = true;
        if (_authentication is not null)
            _authentication.SubscriptionChanged -= AuthenticationSubscriptionChanged;
        _timer.Stop();
        _scrubDebounce.Stop();
        _lifetime.Cancel();
        _primaryPreview.Reset(clearSource: true);
        _secondaryPreview.Reset(clearSource: true);
        // Not awaited because closing cannot wait; the pending preview preparations are copied now
        // so cleanup waits for them.
        _ = CleanupWorkingDirectoryAsync(_previewPreparationTasks.Values.ToArray());
    }

    /// <summary>
    /// Failures of the preparations are ignored since only their completion matters. Yielding at
    /// ApplicationIdle lets queued higher-priority dispatcher work run before the directory is
    /// deleted.
    /// </summary>
    private async Task CleanupWorkingDirectoryAsync(Task<string>[] pendingPreparations)
    {
        try { await Task.WhenAll(pendingPreparations); }
        catch (Exception) { }
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        BufferService.TryDeleteDirectory(_workingDirectory);
    }

    private void AuthenticationSubscriptionChanged(object? sender, EventArgs e)
    {
        // The event may arrive on another thread, so the update is marshalled to the UI thread.
        if (Dispatcher.CheckAccess()) UpdateSubscriptionControls();
        else Dispatcher.BeginInvoke(new Action(UpdateSubscriptionControls));
    }

    private void UpdateSubscriptionControls()
    {
        // The named controls are null until the XAML has been loaded, so early calls do nothing.
        if (AddMarkerButton is null || PublishSiteButton is null) return;
        var subscriptionPlan = _authentication?.CurrentSubscription?.Plan;
        AddMarkerButton.IsEnabled = subscriptionPlan?.Timecodes ?? false;
        AddMarkerButton.ToolTip = subscriptionPlan?.Timecodes == true
            ? "Добавить метку (T)"
            : "Метки важных моментов доступны с тарифа «Основной»";
        // Being signed out takes precedence; with no authentication service the tooltip falls
        // through to the plan check.
        PublishSiteButton.ToolTip = _authentication?.IsAuthenticated == false
            ? "Войдите в аккаунт RalvaRel для публикации"
            : subscriptionPlan?.CloudUpload == true
                ? "Опубликовать видео на RalvaRel или YouTube"
                : "Облачная загрузка не входит в текущий тариф";
    }

    private void ShowPlanRestriction(string message)
    {
        var result = MessageBox.Show(this, message + "\n\nОткрыть тарифы RalvaRel?", "Ограничение тарифа",
            MessageBoxButton.YesNo, MessageBoxImage.Information);
        // Yes opens the pricing section of the website in the default browser; trimming the
        // trailing slash avoids a double slash.
        if (result == MessageBoxResult.Yes && _authentication is not null)
            Process.Start(new ProcessStartInfo(_authentication.WebsiteBaseUrl.TrimEnd('/') + "/#pricing") { UseShellExecute = true });
    }

    private string NextDefaultPath()
    {
        // The save folder is created if it is missing. Names use second precision, and a collision
        // appends -2, -3 and so on, for example "RalvaRel-…-2.mp4".
        Directory.CreateDirectory(_settings.SaveFolder);
        var stem = $"RalvaRel-{DateTime.Now:yyyy-MM-dd-HHmmss}";
        var path = Path.Combine(_settings.SaveFolder, stem + ".mp4");
        var index = 2;
        while (File.Exists(path))
            path = Path.Combine(_settings.SaveFolder, $"{stem}-{index++}.mp4");
        return path;
    }

    /// <summary>
    /// Walks visual parents starting with the element itself and returns the first of type T, or
    /// null at the root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match) return match;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    /// <summary>
    /// True if <paramref name="source"/> lies inside the popup's child panel.
    /// </summary>
    private static bool IsInsidePopup(Popup popup, DependencyObject? source)
    {
        var root = popup.Child;
        // A popup without content or a null source is never inside.
        if (root is null || source is null) return false;
        var current = source;
        while (current is not null)
        {
            if (current == root) return true;
            // FrameworkContentElement.Parent covers runs/inlines that have no visual
            // parent but still live inside the popup visual tree.
            current = current is FrameworkContentElement fce
                ? fce.Parent
                : VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Same walk as IsInsidePopup against any root; the source itself counts as inside.
    /// </summary>
    private static bool IsInsideElement(DependencyObject root, DependencyObject? source)
    {
        var current = source;
        while (current is not null)
        {
            if (current == root) return true;
            current = current is FrameworkContentElement fce
                ? fce.Parent
                : VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Returns the marker from the nearest element, starting with the source itself, whose Tag
    /// holds one; used to map a click back to its marker.
    /// </summary>
    private static TimelineMarker? FindTaggedMarker(DependencyObject? current)
    {
        while (current is not null)
        {
            if (current is FrameworkElement element && element.Tag is TimelineMarker marker)
                return marker;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    /// <summary>
    /// Hours appear only from one hour up: 75.25 s gives "01:15.2" and 1 h 2 min 3.4 s gives
    /// "01:02:03.4"; the tenths digit is truncated.
    /// </summary>
    private static string Format(TimeSpan value) =>
        value.TotalHours >= 1 ? value.ToString(@"hh\:mm\:ss\.f") : value.ToString(@"mm\:ss\.f");

    /// <summary>
    /// Negative values become zero, and minutes are total minutes, so 90 minutes gives "90:00".
    /// </summary>
    private static string FormatPublication(TimeSpan value)
    {
        if (value < TimeSpan.Zero) value = TimeSpan.Zero;
        // A 30-second limit is reported as 00:30 instead of 00:00.
        return $"{(int)Math.Floor(value.TotalMinutes):00}:{value.Seconds:00}";
    }

    /// <summary>
    /// No leading zero, for ruler labels: 65 s gives "1:05" and one hour gives "1:00:00".
    /// </summary>
    private static string FormatRuler(TimeSpan value) =>
        value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss");
}
