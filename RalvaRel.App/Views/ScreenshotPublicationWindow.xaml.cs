/*
 * Drives a window that publishes a set of screenshot files through ScreenshotWebsiteUploadService
 * and then shows progress, an error or the published link. On load it either shows an error passed
 * in by the caller or starts PublishAsync. PublishAsync first ensures interactive sign-in, then
 * runs the upload under a cancellation source linked to the lifetime token. Progress reports
 * update a compression bar until the first report from a later phase, after which the upload bar
 * takes over. The _busy flag prevents overlapping runs and turns any close attempt made during a
 * run into a cancellation request.
 */
using System.Diagnostics; using System.IO; using System.Linq; using System.Net.Http; using System.Windows; using System.Windows.Media; using System.Windows.Controls; using RalvaRel.App.Infrastructure; using RalvaRel.App.Services;
namespace RalvaRel.App.Views;
public partial class ScreenshotPublicationWindow : Window { private readonly IReadOnlyList<string> _paths; private readonly string _note; private readonly AuthenticationService _authentication; private readonly CancellationToken _lifetimeToken; private readonly Action<Exception> _reportError; private readonly string? _initialError; private CancellationTokenSource? _operation; private bool _busy; public string? PublishedUrl { get; private set; }
public ScreenshotPublicationWindow(IReadOnlyList<string> paths,string note,AuthenticationService authentication,CancellationToken lifetimeToken,Action<Exception> reportError,string? initialError=null){InitializeComponent();WindowWorkArea.Attach(this);_paths=paths;_note=note;_authentication=authentication;_lifetimeToken=lifetimeToken;_reportError=reportError;_initialError=initialError;}
/// <summary>
/// With an initial error the retry button is hidden, so this window never starts an upload.
/// </summary>
private async void WindowLoaded(object sender,RoutedEventArgs e){ if(_initialError is not null){RetryButton.Visibility=Visibility.Collapsed;ShowError(_initialError);return;} await PublishAsync(); }
private async Task PublishAsync(){
 // The _busy check makes a second Retry click a no-op. The linked source is cancelled by either
 // the Cancel button or the caller's lifetime token.
 if(_busy)return;_busy=true;_operation=CancellationTokenSource.CreateLinkedTokenSource(_lifetimeToken);
 // A fixed height keeps the window from resizing while the progress texts change. ShowResult and
 // ShowError switch back to sizing to content.
 SizeToContent=SizeToContent.Manual;Height=510;
 HeadingText.Text="Готовим скриншоты";IntroText.Text="Сожмём изображения без потери качества и загрузим их в RalvaRel";
 CompressProgress.Value=0;CompressProgress.IsIndeterminate=true;CompressPercentText.Text="0%";CompressDetailText.Text="Проверяем вход в аккаунт…";
 UploadProgress.Value=0;UploadProgress.IsIndeterminate=false;UploadPercentText.Text="ОЖИДАНИЕ";UploadDetailText.Text="Начнётся после сжатия";
 CancelButton.IsEnabled=true;BusyPanel.Visibility=Visibility.Visible;ErrorPanel.Visibility=ResultPanel.Visibility=Visibility.Collapsed;
 // Progress<T> is created on the UI thread, so UpdateProgress runs there. Cancellation is checked
 // right after sign-in because sign-in is not given the token.
 try{await _authentication.EnsureInteractiveAuthenticationAsync(this);_operation.Token.ThrowIfCancellationRequested();IProgress<ScreenshotUploadProgress> progress=new Progress<ScreenshotUploadProgress>(UpdateProgress);var service=new ScreenshotWebsiteUploadService(_authentication);var result=await service.UploadAsync(_paths,_note,progress,_operation.Token);PublishedUrl=result.Url;ShowResult();}
 catch(OperationCanceledException)when(_operation.IsCancellationRequested){ShowError("Публикация отменена. Если отправка уже завершилась, проверьте раздел «Мои материалы».");}
 catch(Exception exception){ErrorReportService.Report("view-screenshotpublication",exception);_reportError(exception);ShowError(FriendlyError(exception));}
 finally{_busy=false;_operation?.Dispose();_operation=null;}
}
/// <summary>
/// Progress posts its reports asynchronously, so reports arriving after success or after the run
/// has ended are dropped. A compressing report at 0% shows an indeterminate bar, and any other
/// phase marks compression as 100%. When finalizing below 100%, the upload bar is indeterminate.
/// Byte counts are appended only while uploading and only when the total is known.
/// </summary>
private void UpdateProgress(ScreenshotUploadProgress progress){ if(PublishedUrl is not null||!_busy)return; if(progress.Phase==ScreenshotUploadPhase.Compressing){CompressProgress.IsIndeterminate=progress.Percent==0;CompressProgress.Value=progress.Percent;CompressPercentText.Text=$"{progress.Percent}%";CompressDetailText.Text=progress.Detail;return;} CompressProgress.IsIndeterminate=false;CompressProgress.Value=100;CompressPercentText.Text="100%";CompressDetailText.Text="WebP без потери качества готов"; HeadingText.Text=progress.Phase==ScreenshotUploadPhase.Finalizing?"Создаём ссылку":"Отправляем скриншоты"; UploadProgress.Value=progress.Percent; UploadProgress.IsIndeterminate=progress.Phase==ScreenshotUploadPhase.Finalizing&&progress.Percent<100; UploadPercentText.Text=progress.Percent<100&&progress.Phase==ScreenshotUploadPhase.Finalizing?"ПРОВЕРКА":$"{progress.Percent}%"; UploadPercentText.Foreground=(Brush)FindResource("AccentBrush"); UploadDetailText.Text=progress.TotalBytes>0&&progress.Phase==ScreenshotUploadPhase.Uploading?$"{progress.Detail} · {FormatBytes(progress.TransferredBytes)} из {FormatBytes(progress.TotalBytes)}":progress.Detail; }
private void ShowResult(){BusyPanel.Visibility=ErrorPanel.Visibility=Visibility.Collapsed;ResultPanel.Visibility=Visibility.Visible;HeadingText.Text="Скриншоты опубликованы";IntroText.Text=_paths.Count==1?"Снимок доступен по ссылке":$"Подборка из {_paths.Count} снимков доступна по ссылке";LinkText.Text=PublishedUrl??string.Empty;SizeToContent=SizeToContent.Height;}
private void ShowError(string message){BusyPanel.Visibility=ResultPanel.Visibility=Visibility.Collapsed;ErrorPanel.Visibility=Visibility.Visible;HeadingText.Text="Публикация не завершена";IntroText.Text="Проверьте причину и попробуйте снова";ErrorText.Text=message;SizeToContent=SizeToContent.Height;}
/// <summary>
/// The button stays disabled until the next PublishAsync run. The outcome is then shown by
/// PublishAsync's cancellation handler.
/// </summary>
private void CancelUpload(object sender,RoutedEventArgs e){CancelButton.IsEnabled=false;CompressDetailText.Text="Отменяем операцию…";_operation?.Cancel();}
private async void RetryUpload(object sender,RoutedEventArgs e)=>await PublishAsync();
/// <summary>
/// While a run is active, the close is refused and turned into a cancel. The user has to close the
/// window again after the run finishes.
/// </summary>
private void WindowClosing(object? sender,System.ComponentModel.CancelEventArgs e){if(!_busy)return;e.Cancel=true;CancelUpload(this,new RoutedEventArgs());}
private void CloseWindow(object sender,RoutedEventArgs e)=>Close();
private void OpenLink(object sender,RoutedEventArgs e){OpenUrl(PublishedUrl);}
private void OpenLibrary(object sender,RoutedEventArgs e){OpenUrl("https://ralvarel.example/profile?tab=screens");}
/// <summary>
/// Shell execution lets the default browser handle the URL. If that fails, the error is reported
/// and the link stays visible in the result panel.
/// </summary>
private void OpenUrl(string? url){if(url is null)return;try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch(Exception exception){ErrorReportService.Report("view-screenshotpublication",exception);_reportError(exception);ResultStatusText.Text="Не удалось открыть браузер. Ссылка доступна в поле выше.";ResultStatusText.Foreground=(Brush)FindResource("WarningBrush");}}
/// <summary>
/// Sizes below 1 MiB are shown in whole KiB, so 524288 bytes gives "512 КБ". Larger sizes use MiB
/// with one decimal, so 3145728 gives "3.0 МБ" in the current culture's format.
/// </summary>
private static string FormatBytes(long bytes)=>bytes<1024L*1024L?$"{bytes/1024.0:0} КБ":$"{bytes/1024.0/1024.0:0.0} МБ";
/// <summary>
/// HttpRequestException and TaskCanceledException, which HttpClient throws on timeout, get a fixed
/// connectivity message. Any other error shows only the first non-empty line of its message. That
/// line is cut to 277 characters plus an ellipsis when it is longer than 280.
/// </summary>
private static string FriendlyError(Exception ex){ if(ex is HttpRequestException or TaskCanceledException)return "Нет связи с сайтом RalvaRel. Проверьте подключение к интернету и попробуйте снова."; var detail=ex.Message.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()??"Неизвестная ошибка";return detail.Length>280?detail[..277]+"…":detail;}
}
