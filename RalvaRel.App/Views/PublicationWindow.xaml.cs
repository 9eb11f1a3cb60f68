/*
 * Drives publishing a finished video either to the RalvaRel site or to YouTube, as a WPF window
 * that moves through the stages Setup, Preparing, Approving or Retry, Tracking and Result. The
 * injected preparation delegate uploads the file and returns either a site link or a YouTube job.
 * For YouTube, the window then asks the service to approve the job, polls its status and can
 * cancel it. The _busy flag and _operation hold the one cancellable step in progress, and a close
 * attempted during that step is deferred until FinishOperation runs. After every state change,
 * UpdateActions recomputes labels, enabled states and window size. Every token source is linked to
 * _lifetime, so closing the window stops all pending work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalvaRel.App.Infrastructure;
using RalvaRel.App.Services;
using RalvaRel.Core.Services;

namespace RalvaRel.App.Views;

public partial class PublicationWindow : Window
{
    /// <summary>
    /// Parent of every linked token source here; it is cancelled and disposed in Closed, so access
    /// checks, preparation, approval and polling all stop when the window goes away.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly IYouTubePublicationService _youtube;
    /// <summary>
    /// Performs the upload and preparation, reporting progress; its result carries either a YouTube
    /// job or a RalvaRel site result.
    /// </summary>
    private readonly Func<PublicationOptions, IProgress<PublicationProgress>, CancellationToken, Task<PublicationPreparation>> _prepare;
    /// <summary>
    /// Token source of the running busy step (preparation, approval or cancel-upload), so the close
    /// button and OnClosing can cancel it; FinishOperation sets it back to null.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Non-null only while a TrackAsync loop runs; it blocks a second loop and hides the
    /// refresh-status button.
    /// </summary>
    private CancellationTokenSource? _poll;
    private YouTubePublicationAccess? _access;
    private YouTubePublicationJob? _job;
    private PublicationStage _stage = PublicationStage.Setup;
    /// <summary>
    /// _busy marks a cancellable step in progress, _refreshing guards the access check, _closed is
    /// set once Closed fires, _closeRequested records a close deferred while busy, and
    /// _connectionOpened triggers one re-check of access on the next activation.
    /// </summary>
    private bool _busy, _refreshing, _closed, _closeRequested, _connectionOpened;
    private string? _localPath, _resultUrl;
    /// <summary>
    /// Consent is captured from the terms checkbox when preparation starts and is required by
    /// ApproveAsync. _accessVerified is true only after an access check succeeds and is false while
    /// one runs.
    /// </summary>
    private bool _consentedToYouTube, _accessVerified;
    /// <summary>
    /// Stage and YouTube choice that the window was last sized for; null forces the next
    /// UpdateWindowSize to resize.
    /// </summary>
    private (PublicationStage Stage, bool YouTube)? _windowLayout;

    public PublicationWindow(IYouTubePublicationService youtube, string title, string description,
        Func<PublicationOptions, IProgress<PublicationProgress>, CancellationToken, Task<PublicationPreparation>> prepare,
        string? videoSummary = null)
    {
        _youtube = youtube;
        _prepare = prepare;
        InitializeComponent();
        WindowWorkArea.Attach(this);
        VideoSummaryText.Text = videoSummary ?? "Готовое видео";
        // Cuts the title to the same 100-character limit that UpdateActions requires before
        // YouTube publishing is enabled.
        TitleBox.Text = title.Length <= 100 ? title : title[..100];
        DescriptionBox.Text = description;
        Loaded += (_, _) => UpdateActions();
        // After the user opens the connection page and comes back, access is re-checked once. The
        // flag is cleared first, so later activations do nothing until the page is opened again.
        Activated += async (_, _) =>
        {
            if (!_connectionOpened || _stage != PublicationStage.Setup || YouTubeChoice.IsChecked != true) return;
            _connectionOpened = false;
            await RefreshAccessAsync();
        };
        Closing += OnClosing;
        // _closed is set before cancelling, so continuations resumed by the cancellation see it
        // and leave the UI alone.
        Closed += (_, _) => { _closed = true; _lifetime.Cancel(); _lifetime.Dispose(); };
        UpdateActions();
    }

    private async void DestinationChanged(object sender, RoutedEventArgs e)
    {
        // Returns while ActionButton is still null, which happens if the event is raised while
        // InitializeComponent is still connecting named elements.
        if (ActionButton is null) return;
        YouTubeSettings.Visibility = YouTubeChoice.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ClearError();
        UpdateActions();
        if (YouTubeChoice.IsChecked == true) await RefreshAccessAsync();
    }

    private void SettingsChanged(object sender, RoutedEventArgs e) => UpdateActions();

    /// <summary>
    /// Single place that derives heading, button texts, enabled states and visibility from _stage
    /// and the flags; every state change calls it.
    /// </summary>
    private void UpdateActions()
    {
        if (ActionButton is null) return;
        HeadingText.Text = _stage switch
        {
            PublicationStage.Setup => "Где опубликовать видео?",
            PublicationStage.Approving or PublicationStage.Retry => "Отправка на YouTube",
            _ => "Публикация видео"
        };
        // N0 adds culture group separators to the count; the 5000 limit matches the check in the
        // publish condition below.
        DescriptionCountText.Text = $"{DescriptionBox.Text.Length:N0} / 5 000";
        AudienceHintText.Visibility = AudienceBox.SelectedItem is null ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.Content = _busy ? "Отменить" : "Закрыть";
        DestinationPanel.IsEnabled = !_busy;
        YouTubeSettings.IsEnabled = !_busy;
        RefreshChannelButton.IsEnabled = !_refreshing && !_busy;
        CancelUploadButton.IsEnabled = !_busy;
        ActionButton.Visibility = Visibility.Visible;
        if (_stage == PublicationStage.Setup)
        {
            ActionButton.Content = YouTubeChoice.IsChecked == true ? "Опубликовать на YouTube" : "Опубликовать";
            // The RalvaRel destination only needs the window not to be busy. YouTube needs no
            // refresh running, verified access with every flag set and a channel, a trimmed title
            // of 1 to 100 characters, a description of at most 5000 characters, an audience choice
            // and accepted terms.
            ActionButton.IsEnabled = !_busy && (YouTubeChoice.IsChecked != true || (!_refreshing && _accessVerified &&
                _access is { Allowed: true, Configured: true, PaidPlan: true, DesktopPublishing: true, DesktopPasswordlessApproval: true, Channel: not null } &&
                TitleBox.Text.Trim() is { Length: > 0 and <= 100 } && DescriptionBox.Text.Length <= 5000 &&
                AudienceBox.SelectedItem is not null && TermsCheckBox.IsChecked == true));
        }
        else if (_stage == PublicationStage.Retry)
        {
            ActionButton.Content = "Повторить отправку";
            ActionButton.IsEnabled = !_busy && _consentedToYouTube;
        }
        else if (_stage == PublicationStage.Tracking)
        {
            ActionButton.Content = "Обновить статус";
            // Visible only when no poll loop runs, i.e. after polling stopped on an error or a
            // cancel left the job non-terminal.
            ActionButton.Visibility = _poll is null ? Visibility.Visible : Visibility.Collapsed;
            ActionButton.IsEnabled = !_busy;
        }
        else if (_stage == PublicationStage.Result)
        {
            ActionButton.Content = "Открыть видео";
            // Failed or cancelled YouTube results pass a null URL, so no open button appears for
            // them.
            ActionButton.Visibility = _resultUrl is null ? Visibility.Collapsed : Visibility.Visible;
            ActionButton.IsEnabled = true;
        }
        else ActionButton.Visibility = Visibility.Collapsed;
        UpdateWindowSize();
    }

    private void UpdateWindowSize()
    {
        var youTubeChoice = _stage == PublicationStage.Setup && YouTubeChoice.IsChecked == true;
        // The destination panel is compact while the YouTube settings are shown below it.
        DestinationPanel.Height = youTubeChoice ? 46 : 130;
        var layout = (_stage, youTubeChoice);
        // Typing calls UpdateActions on every change, so resizing happens only when the stage or
        // the YouTube choice changes.
        if (_windowLayout == layout) return;
        _windowLayout = layout;

        (double width, double height) = _stage switch
        {
            PublicationStage.Setup => youTubeChoice ? (920d, 0d) : (620d, 0d),
            PublicationStage.Approving or PublicationStage.Retry => (740d, 0d),
            PublicationStage.Result => (720d, 0d),
            PublicationStage.Tracking => (740d, 0d),
            _ => (620d, 0d)
        };

        var area = SystemParameters.WorkArea;
        // The centre is taken before resizing, so the window grows or shrinks around the same
        // point.
        var center = (X: Left + Width / 2, Y: Top + Height / 2);
        MinHeight = _stage == PublicationStage.Setup ? 320 : 260;
        // For example, 920 on a work area 800 wide becomes 776, but never less than MinWidth.
        Width = Math.Max(MinWidth, Math.Min(width, area.Width - 24));
        if (Content is FrameworkElement content)
        {
            content.UpdateLayout();
            content.InvalidateMeasure();
            // Measures at the new width with unlimited height to get the content's natural height,
            // then rounds it up and adds 4.
            content.Measure(new Size(Math.Max(0, Width - 2), double.PositiveInfinity));
            height = Math.Ceiling(content.DesiredSize.Height) + 4;
        }
        Height = Math.Max(MinHeight, Math.Min(height, area.Height - 24));
        // Before loading, WPF's startup placement is kept. After that, the window is clamped
        // inside the work area with an 8-pixel margin, and Math.Max keeps the upper bound at least
        // the lower one, since Math.Clamp throws when max is below min.
        if (!IsLoaded) return;
        Left = Math.Clamp(center.X - Width / 2, area.Left + 8, Math.Max(area.Left + 8, area.Right - Width - 8));
        Top = Math.Clamp(center.Y - Height / 2, area.Top + 8, Math.Max(area.Top + 8, area.Bottom - Height - 8));
    }

    private async Task RefreshAccessAsync()
    {
        // Checks run only in Setup, never in parallel, and not after closing.
        if (_refreshing || _closed || _stage != PublicationStage.Setup) return;
        _refreshing = true;
        _accessVerified = false;
        // A previously known channel title stays visible while the check runs.
        ChannelText.Text = _access?.Channel?.Title ?? "Проверяем подключение…";
        AccessHintText.Text = "";
        UpdateActions();
        // 15-second limit linked to the lifetime, so closing the window also stops the request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            var access = await _youtube.GetAccessAsync(timeout.Token);
            // The window closed during the await; leave the UI untouched.
            if (_closed) return;
            _access = access;
            _accessVerified = true;
            ChannelText.Text = access.Channel?.Title ?? "Канал не подключён";
            ConnectButton.Content = access.Channel is null ? "Подключить на сайте" : "Изменить канал на сайте";
            // The first failing condition picks the hint. For example, if Allowed is false but
            // every other flag is set and a channel exists, the not-available message near the end
            // is chosen.
            AccessHintText.Text = !access.Allowed && !access.DesktopPublishing
                ? "YouTube пока недоступен для этого аккаунта."
                : !access.DesktopPublishing || !access.DesktopPasswordlessApproval
                    ? "Для публикации из приложения требуется обновление сервера RalvaRel."
                    : !access.Configured
                        ? "Подключение YouTube на сервере ещё не настроено."
                        : !access.PaidPlan
                            ? "Для YouTube нужен действующий платный или тестовый тариф."
                            : access.Channel is null
                                ? "Подключите канал на сайте, затем вернитесь в это окно."
                                : !access.Allowed ? "YouTube пока недоступен для этого аккаунта."
                                : "Настройте и отправьте видео прямо здесь. Подключение канала управляется на сайте.";
        }
        catch (Exception ex)
        {
            if (_closed) return;
            // An authentication failure drops the cached access. Other failures keep it for
            // display, but _accessVerified stays false, so publishing remains disabled.
            if (ex is AuthenticationRequiredException) _access = null;
            ChannelText.Text = _access?.Channel?.Title ?? "Не удалось проверить канал";
            // Closing returns above, so a cancellation here means the 15-second timeout fired.
            AccessHintText.Text = ex is OperationCanceledException ? "Проверка заняла слишком много времени. Нажмите «Обновить»."
                : _access?.Channel is not null ? "Не удалось обновить данные канала. Нажмите «Обновить»." : ex.Message;
        }
        finally
        {
            _refreshing = false;
            // Hint and channel texts may have changed height, so clearing the layout forces a
            // re-measure.
            if (!_closed) { _windowLayout = null; UpdateActions(); }
        }
    }

    private async void RefreshChannel(object sender, RoutedEventArgs e) => await RefreshAccessAsync();
    private void ConnectChannel(object sender, RoutedEventArgs e)
    {
        // Makes the next window activation re-check access.
        _connectionOpened = true;
        OpenUrl(_youtube.ConnectionUrl);
    }
    private void OpenYouTubeTerms(object sender, RoutedEventArgs e) =>
        OpenUrl("https://www.youtube.com/t/terms");

    private async void PrimaryAction(object sender, RoutedEventArgs e)
    {
        // Re-checks the button's state, so a click on a disabled button starts nothing.
        if (_busy || ActionButton is not { IsEnabled: true }) return;
        switch (_stage)
        {
            case PublicationStage.Setup: await PrepareAsync(); break;
            case PublicationStage.Retry: await ApproveAsync(); break;
            case PublicationStage.Tracking: await TrackAsync(); break;
            case PublicationStage.Result when _resultUrl is not null: OpenUrl(_resultUrl); break;
        }
    }

    private async Task PrepareAsync()
    {
        // Recomputes IsEnabled from the current inputs before relying on it, so a stale enabled
        // state cannot start publication.
        UpdateActions();
        if (_busy || _stage != PublicationStage.Setup || ActionButton is not { IsEnabled: true }) return;
        var selected = YouTubeChoice.IsChecked == true;
        var options = new PublicationOptions(
            selected ? PublicationDestination.YouTube : PublicationDestination.RalvaRel,
            TitleBox.Text.Trim(),
            DescriptionBox.Text,
            (PrivacyBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "unlisted",
            (AudienceBox.SelectedItem as ComboBoxItem)?.Tag as string == "true");
        // Captured before preparation, to compare with the channel of the returned job.
        var channelId = _access?.Channel?.Id;
        _consentedToYouTube = options.Destination == PublicationDestination.YouTube && TermsCheckBox.IsChecked == true;
        _job = null;
        _busy = true;
        _stage = PublicationStage.Preparing;
        ClearError();
        SetupPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        StageText.Text = "Готовим видео";
        PublicationProgressBar.IsIndeterminate = false;
        PublicationProgressBar.Value = 0;
        ProgressDetailText.Text = "";
        SubtitleText.Text = "Загружаем видеофайл на сервер RalvaRel";
        // Reachable through _operation by CloseWindow and OnClosing; the using disposes it when
        // this method ends.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _operation = operation;
        UpdateActions();
        var sendToYouTube = false;
        try
        {
            // Progress created on the UI thread posts reports back to it. Reports arriving after
            // the stage has left Preparing are ignored.
            var preparation = await _prepare(options, new Progress<PublicationProgress>(p =>
            {
                if (_closed || _stage != PublicationStage.Preparing) return;
                StageText.Text = p.Stage;
                PublicationProgressBar.Value = Math.Clamp(p.Percent, 0, 100);
                ProgressDetailText.Text = p.Detail;
                // A report without a path keeps the path already known.
                _localPath = p.LocalPath ?? _localPath;
                UpdateLocalFile();
            }), operation.Token);
            _localPath = preparation.LocalPath;
            UpdateLocalFile();
            // A cancel that lands after the delegate returned still counts as a cancellation.
            operation.Token.ThrowIfCancellationRequested();
            if (preparation.YouTube is { } job)
            {
                // Any difference from the settings at start fails the publication: missing
                // consent, another destination, channel, title, privacy or kids flag, or changed
                // user notes. Descriptions are compared through VideoDescription.UserNotes on both
                // sides, not as raw text.
                if (!_consentedToYouTube || options.Destination != PublicationDestination.YouTube ||
                    job.Channel.Id != channelId ||
                    job.Title != options.Title ||
                    job.Privacy != options.Privacy ||
                    job.MadeForKids != options.MadeForKids ||
                    VideoDescription.UserNotes(job.Description) != VideoDescription.UserNotes(options.Description))
                {
                    // The server job is cancelled on a best-effort basis; a failure here is
                    // swallowed, so the mismatch message is the one shown.
                    try { await _youtube.CancelAsync(job.Id, operation.Token); } catch { }
                    // Unchecking terms forces fresh consent before the next attempt.
                    TermsCheckBox.IsChecked = false;
                    throw new InvalidOperationException("Канал или параметры публикации изменились. Обновите канал и проверьте настройки перед отправкой.");
                }
                _job = job;
                sendToYouTube = true;
            }
            else if (preparation.RalvaRel is { } website)
                ShowResult("Видео опубликовано на RalvaRel",
                    "Ссылка доступна всем, кому вы её отправите.", website.Url);
            else throw new InvalidOperationException("Сервис не вернул результат публикации.");
        }
        catch (Exception ex)
        {
            // This exception carries the path of a file produced before the failure, so the
            // open-file button can still appear.
            if (ex is PublicationPreparationException prepared) _localPath = prepared.LocalPath;
            _consentedToYouTube = false;
            _stage = PublicationStage.Setup;
            SetupPanel.Visibility = Visibility.Visible;
            ProgressPanel.Visibility = Visibility.Collapsed;
            SubtitleText.Text = "Выберите, где разместить готовое видео";
            // A cancellation shows a cancelled message; any other exception shows its own message.
            ShowError(ex is OperationCanceledException ? "Публикация отменена." : ex.Message);
        }
        finally { FinishOperation(); }
        // Approval starts only after the finally, so _busy and _operation are reset first. It is
        // skipped when a close was requested, because FinishOperation has already closed the
        // window.
        if (sendToYouTube && !_closed && !_closeRequested) await ApproveAsync();
    }

    private async Task ApproveAsync()
    {
        // The Retry button is enabled only with consent, and this guard repeats that rule for
        // every caller.
        if (_job is null || !_consentedToYouTube) return;
        _busy = true;
        _stage = PublicationStage.Approving;
        ProgressPanel.Visibility = Visibility.Visible;
        StageText.Text = "Отправляем на YouTube";
        ProgressDetailText.Text = "Передаём параметры публикации";
        SubtitleText.Text = "Видеофайл загружен. Начинаем публикацию на YouTube";
        PublicationProgressBar.IsIndeterminate = true;
        ClearError();
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _operation = operation;
        UpdateActions();
        var approved = false;
        try
        {
            _job = await _youtube.ApproveAsync(_job, _consentedToYouTube, operation.Token);
            // Any status other than "pending" counts as approved.
            approved = _job.Status != "pending";
        }
        catch (Exception ex)
        {
            // Unless the window is closing, the job is fetched once with a 10-second limit. If it
            // is no longer pending, it is treated as approved, and the error is not shown.
            if (!_closeRequested && !_closed)
            {
                try
                {
                    using var check = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    check.CancelAfter(TimeSpan.FromSeconds(10));
                    _job = await _youtube.GetJobAsync(_job.Id, check.Token);
                    approved = _job.Status != "pending";
                }
                catch { }
                if (!approved) ShowError(ex is OperationCanceledException
                    ? "Отправка прервана. Проверьте статус перед повторной отправкой." : ex.Message);
            }
        }
        finally
        {
            if (!approved)
            {
                PublicationProgressBar.IsIndeterminate = false;
                StageText.Text = "Не удалось начать отправку на YouTube";
            }
            // Retry lets the primary button call ApproveAsync again with the same job.
            _stage = approved ? PublicationStage.Tracking : PublicationStage.Retry;
            FinishOperation();
        }
        // Tracking begins after FinishOperation, so it runs while the window is not busy and can
        // be closed freely.
        if (approved && !_closed) await TrackAsync();
    }

    private async Task TrackAsync()
    {
        // Only one poll loop may run at a time.
        if (_job is null || _poll is not null || _closed) return;
        _stage = PublicationStage.Tracking;
        ProgressPanel.Visibility = Visibility.Visible;
        CancelUploadButton.Visibility = Visibility.Visible;
        SubtitleText.Text = "Можно закрыть окно — отправка на YouTube продолжится";
        ClearError();
        // Cancelled by CancelUploadAsync through _poll, or by the lifetime on close. CloseWindow
        // does not cancel it, since tracking leaves _busy false.
        using var poll = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _poll = poll;
        UpdateActions();
        try
        {
            while (!poll.IsCancellationRequested)
            {
                // A terminal status shows the result and ends the loop.
                if (ShowJobOutcome(_job)) return;
                StageText.Text = _job.Status == "queued" ? "Ожидаем отправку на YouTube" : "Отправляем на YouTube";
                PublicationProgressBar.IsIndeterminate = _job.Status == "queued";
                // For example, 30,000,000 of 120,000,000 bytes gives 25; a size of zero shows 0.
                var value = _job.Size > 0 ? Math.Clamp(_job.UploadedBytes * 100d / _job.Size, 0, 100) : 0;
                PublicationProgressBar.Value = value;
                ProgressDetailText.Text = $"{value:0}% · {_job.Title}";
                // Waits 2 seconds between polls, and each status request gets its own 15-second
                // limit.
                await Task.Delay(TimeSpan.FromSeconds(2), poll.Token);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(poll.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                var latest = await _youtube.GetJobAsync(_job.Id, timeout.Token);
                // A status that arrives after polling was cancelled, for example by the cancel
                // button, is discarded.
                poll.Token.ThrowIfCancellationRequested();
                _job = latest;
            }
        }
        catch (Exception ex)
        {
            // Other errors stop the loop with a message. Clearing _poll in the finally brings back
            // the refresh-status button.
            if (!poll.IsCancellationRequested && !_closed)
                ShowError("Не удалось получить статус. Отправка на сервере продолжается. Нажмите «Обновить статус».\n" + ex.Message);
        }
        finally
        {
            // Clears the field only if it still refers to this loop's token source.
            if (ReferenceEquals(_poll, poll)) _poll = null;
            if (!_closed) UpdateActions();
        }
    }

    /// <summary>
    /// Returns true and shows the result for the terminal statuses completed, failed and cancelled;
    /// other statuses return false.
    /// </summary>
    private bool ShowJobOutcome(YouTubePublicationJob job)
    {
        if (job.Status == "completed")
        {
            // A null actual privacy means the requested one; if YouTube applied a different one, a
            // note is added.
            var actual = job.ActualPrivacy ?? job.Privacy;
            var detail = job.Channel.Title + " · " + PrivacyLabel(actual);
            if (actual != job.Privacy) detail += "\nYouTube изменил доступ к ролику. Проверить настройки можно в YouTube Studio.";
            ShowResult("Видео опубликовано на YouTube", detail, job.YoutubeUrl);
            return true;
        }
        if (job.Status is "failed" or "cancelled")
        {
            // Known error codes map to specific hints. An unknown code gives an empty detail for
            // cancelled and a generic message for failed.
            var detail = job.ErrorCode switch
            {
                "YOUTUBE_APPROVAL_EXPIRED" => "Срок подтверждения истёк. Начните публикацию заново.",
                "YOUTUBE_RECONNECT_REQUIRED" or "YOUTUBE_CHANNEL_CHANGED" => "Подключите нужный канал заново на сайте RalvaRel.",
                "YOUTUBE_PAID_PLAN_REQUIRED" => "Для отправки нужен действующий платный или тестовый тариф RalvaRel.",
                "YOUTUBE_ACCESS_REVOKED" => "Доступ к публикации на YouTube для этого аккаунта закрыт.",
                "YOUTUBE_SOURCE_UNAVAILABLE" => "Исходник в облаке недоступен или изменился. Начните публикацию заново.",
                "YOUTUBE_SESSION_EXPIRED" => "Сессия отправки YouTube истекла. Проверьте свой канал перед повторной публикацией.",
                "YOUTUBE_UPLOAD_REJECTED" => "YouTube отклонил отправку. Проверьте ограничения своего канала.",
                _ => job.Status == "cancelled" ? "" : "Отправка завершилась с ошибкой. Проверьте свой канал перед повторной публикацией."
            };
            ShowResult(job.Status == "cancelled" ? "Отправка отменена" : "Не удалось отправить видео на YouTube",
                detail + (detail.Length > 0 ? "\n" : "") + "Локальный файл сохранён.", null);
            return true;
        }
        return false;
    }

    private async void CancelUpload(object sender, RoutedEventArgs e) => await CancelUploadAsync();
    /// <summary>
    /// Stops polling, asks the server to cancel, then refetches the job. If the status is still not
    /// terminal, the stage stays Tracking with no poll, so the refresh-status button returns.
    /// </summary>
    private async Task CancelUploadAsync()
    {
        // Ignored while another busy step runs.
        if (_job is null || _busy) return;
        _busy = true;
        _poll?.Cancel();
        UpdateActions();
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _operation = operation;
        try
        {
            await _youtube.CancelAsync(_job.Id, operation.Token);
            _job = await _youtube.GetJobAsync(_job.Id, operation.Token);
            ShowJobOutcome(_job);
        }
        catch (Exception ex) { if (!_closed) ShowError(ex.Message); }
        finally { FinishOperation(); }
    }

    private void ShowResult(string title, string detail, string? url)
    {
        _stage = PublicationStage.Result;
        _resultUrl = url;
        // The chained assignment collapses the setup and progress panels and the cancel button
        // together.
        SetupPanel.Visibility = ProgressPanel.Visibility = CancelUploadButton.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;
        ResultTitleText.Text = title;
        ResultDetailText.Text = detail;
        ResultLinkText.Text = url ?? "";
        ResultLinkPanel.Visibility = url is null ? Visibility.Collapsed : Visibility.Visible;
        SubtitleText.Text = "Готово";
        UpdateActions();
    }

    private void UpdateLocalFile()
    {
        // Shown only when a path is known and the file exists on disk.
        LocalFileButton.Visibility = _localPath is not null && File.Exists(_localPath) ? Visibility.Visible : Visibility.Collapsed;
        LocalFileButton.ToolTip = _localPath;
    }

    private void FinishOperation()
    {
        // Runs in every finally of a busy step, so _busy and _operation are reset even on failure.
        _busy = false;
        _operation = null;
        if (_closed) return;
        UpdateLocalFile();
        UpdateActions();
        // Completes a close that OnClosing cancelled while busy; _busy is now false, so the close
        // goes through.
        if (_closeRequested) Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        UpdateLocalFile();
    }

    private void ClearError()
    {
        ErrorText.Text = "";
        ErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Unknown privacy values are shown as they are.
    /// </summary>
    private static string PrivacyLabel(string privacy) => privacy switch
    {
        "unlisted" => "По ссылке", "private" => "Личное", "public" => "Открытый доступ", _ => privacy
    };

    private void CloseWindow(object? sender, RoutedEventArgs e)
    {
        // While busy, the button cancels the current step instead of closing the window.
        if (_busy) { _operation?.Cancel(); return; }
        Close();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // When not busy, including during tracking, the close proceeds, and the lifetime token
        // then stops polling.
        if (!_busy) return;
        e.Cancel = true;
        _closeRequested = true;
        _operation?.Cancel();
    }

    private void CopyLink(object sender, RoutedEventArgs e)
    {
        // Clipboard errors are shown in the window instead of escaping the handler.
        try { if (_resultUrl is not null) Clipboard.SetText(_resultUrl); }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private void OpenLocalFile(object sender, RoutedEventArgs e)
    {
        try
        {
            // Explorer's /select opens the folder with the file highlighted; the path is quoted so
            // spaces survive.
            if (_localPath is not null && File.Exists(_localPath))
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _localPath + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private void OpenUrl(string url)
    {
        try
        {
            var uri = new Uri(url);
            // Only HTTPS links, or HTTP to a loopback host, are opened; anything else shows an
            // error.
            if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
                throw new InvalidOperationException("Некорректная ссылка.");
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// Setup → Preparing → Approving → Tracking → Result, with Retry after a failed approval and a
    /// return to Setup after a failed preparation.
    /// </summary>
    private enum PublicationStage { Setup, Preparing, Approving, Retry, Tracking, Result }
}
