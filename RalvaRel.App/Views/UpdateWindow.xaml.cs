/*
 * Downloads one given update and restarts into it as soon as the window loads, leaving the user
 * only Retry and Exit. DownloadAndInstallAsync runs on Loaded and on Retry. The _working flag
 * stops overlapping runs, and each run owns a fresh CancellationTokenSource that Exit cancels.
 * Closing is refused unless _allowClose has been set, which only Exit and the cancellation path
 * do. Download progress is marshalled onto the UI thread.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RalvaRel.App.Infrastructure;
using RalvaRel.App.Services;

namespace RalvaRel.App.Views;

public partial class UpdateWindow : Window
{
    private readonly AppUpdateService _updates;
    private readonly AppUpdateInfo _update;
    private CancellationTokenSource? _download;
    private bool _working;
    private bool _allowClose;

    public UpdateWindow(AppUpdateService updates, AppUpdateInfo update)
    {
        InitializeComponent();
        WindowWorkArea.Attach(this);
        _updates = updates;
        _update = update;
        VersionText.Text = $"RalvaRel {_updates.CurrentVersion} → {_update.Version}";
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await DownloadAndInstallAsync();
    }

    private async Task DownloadAndInstallAsync()
    {
        if (_working)
        {
            return;
        }

        _working = true;
        RetryButton.Visibility = Visibility.Collapsed;
        ExitButton.IsEnabled = true;
        ErrorText.Text = string.Empty;
        DownloadProgress.Value = 0;
        PercentText.Text = "0%";
        // An already-downloaded update shows the preparing text, an update with a known size shows
        // that size, and anything else gets a generic downloading text.
        StatusText.Text = _update.IsDownloaded
            ? "Обновление уже загружено. Подготавливаем установку…"
            : _update.Size > 0
                ? $"Скачиваем пакет · {FormatBytes(_update.Size)}"
                : "Скачиваем пакет обновления…";

        _download = new CancellationTokenSource();
        try
        {
            await _updates.DownloadAsync(_update, value =>
            {
                // Invoke applies the update on the UI thread, whichever thread the callback comes
                // from.
                Dispatcher.Invoke(() =>
                {
                    DownloadProgress.Value = value;
                    PercentText.Text = $"{value}%";
                    StatusText.Text = value >= 100
                        ? "Подготавливаем установку…"
                        : "Скачиваем и проверяем файлы…";
                });
            }, _download.Token);

            DownloadProgress.Value = 100;
            PercentText.Text = "100%";
            StatusText.Text = "Перезапускаем RalvaRel…";
            // Exit is disabled before installing so it can no longer cancel, and awaiting the
            // short delay lets the final status render before ApplyAndRestart.
            ExitButton.IsEnabled = false;
            await Task.Delay(250);
            _updates.ApplyAndRestart(_update);
        }
        catch (OperationCanceledException) when (_download.IsCancellationRequested)
        {
            _allowClose = true;
            Close();
        }
        catch (Exception ex)
        {
            // A cancellation not requested by the user is reported as a download timeout.
            var error = ex is OperationCanceledException
                ? new TimeoutException("Истекло время скачивания обновления.", ex)
                : ex;
            ErrorReportService.Report("view-update", error);
            StatusText.Text = "Обновление не установлено";
            ErrorText.Text = "Не удалось скачать или проверить обновление. Проверьте интернет и повторите попытку.\n" +
                FriendlyError(error);
            RetryButton.Visibility = Visibility.Visible;
            ExitButton.IsEnabled = true;
        }
        finally
        {
            // Clearing the flag and the token source lets Retry start a new run.
            _working = false;
            _download?.Dispose();
            _download = null;
        }
    }

    private async void RetryDownload(object sender, RoutedEventArgs e)
    {
        await DownloadAndInstallAsync();
    }

    private void ExitApplication(object sender, RoutedEventArgs e)
    {
        _allowClose = true;
        _download?.Cancel();
        Close();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Blocks system close and Alt+F4 until Exit or the cancellation path allows it.
        if (!_allowClose)
        {
            e.Cancel = true;
        }
    }

    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private static string FriendlyError(Exception ex)
    {
        // Keeps the first non-empty line of the message and falls back to a generic text when
        // there is none. A 300-character line is cut to 217 characters plus an ellipsis.
        var message = ex.Message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
            ?? "Неизвестная ошибка.";
        return message.Length <= 220 ? message : message[..217] + "…";
    }

    private static string FormatBytes(long bytes)
    {
        const double gigabyte = 1024 * 1024 * 1024;
        const double megabyte = 1024 * 1024;
        // Uses binary units: 1,610,612,736 bytes gives "1.50 ГБ" and 52,428,800 gives "50 МБ",
        // with the current culture's decimal separator.
        return bytes >= gigabyte
            ? $"{bytes / gigabyte:0.00} ГБ"
            : $"{bytes / megabyte:0} МБ";
    }
}
