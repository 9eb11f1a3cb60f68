/*
 * Shows the link to a published video, with buttons to copy it, open it, open the profile library
 * and, when allowed, a YouTube publishing page. When the window loads, it asks the API through the
 * authentication service whether the current account may use YouTube. The YouTube button appears
 * only if that reply reports both access and a paid plan. Closing the window sets a flag and
 * cancels a shared token source, so an unfinished check stops and a late result is ignored.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RalvaRel.App.Infrastructure;
using RalvaRel.App.Services;

namespace RalvaRel.App.Views;

public partial class PublishedVideoWindow : Window
{
    private readonly string _videoUrl;
    private readonly string _libraryUrl;
    private readonly string? _youTubeUrl;
    private readonly AuthenticationService? _authentication;
    /// <summary>
    /// Cancelled and disposed when the window closes; the access check links its timeout to this
    /// token.
    /// </summary>
    private readonly CancellationTokenSource _youTubeLifetime = new();
    private bool _closed;

    public PublishedVideoWindow(
        string videoUrl,
        WebsiteReportType reportType,
        string websiteBaseUrl,
        AuthenticationService? authentication = null,
        string? videoToken = null)
    {
        InitializeComponent();
        WindowWorkArea.Attach(this);
        _videoUrl = videoUrl;
        _libraryUrl = $"{websiteBaseUrl.TrimEnd('/')}/profile";
        _authentication = authentication;
        // Either of the two listed HTTPS hosts on the default port maps to one fixed base for the
        // YouTube link. Any other base is used as given, minus a trailing slash. The library link
        // always uses the base as given.
        string webBase = Uri.TryCreate(websiteBaseUrl, UriKind.Absolute, out Uri? baseUri) &&
            baseUri.Scheme == Uri.UriSchemeHttps &&
            baseUri.IsDefaultPort &&
            (baseUri.Host.Equals("videoshare.example", StringComparison.OrdinalIgnoreCase) ||
                baseUri.Host.Equals("videoshare-ru.example", StringComparison.OrdinalIgnoreCase))
            ? "https://videoshare.example"
            : websiteBaseUrl.TrimEnd('/');
        // With no video token there is no YouTube link, so the access check returns at once and
        // the button stays hidden. The token is escaped, so "a b" becomes "a%20b".
        _youTubeUrl = string.IsNullOrWhiteSpace(videoToken)
            ? null
            : $"{webBase}/profile/youtube?video={Uri.EscapeDataString(videoToken)}";
        Loaded += async (_, _) => await CheckYouTubeAccessAsync();
        // The flag is set before cancelling, so code resuming after an await sees the window as
        // closed.
        Closed += (_, _) => { _closed = true; _youTubeLifetime.Cancel(); _youTubeLifetime.Dispose(); };
        LinkText.Text = videoUrl;
        PublicationTypeText.Text = reportType == WebsiteReportType.InGame
            ? "РЕПОРТ-ТИКЕТ · ДО 1 МИНУТЫ"
            : "ЖАЛОБА НА ФОРУМ · ДО 90 МИНУТ";
    }

    private void CopyLink(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_videoUrl);
        CopyButton.Content = "СКОПИРОВАНО";
        StatusText.Text = "Ссылка скопирована в буфер обмена";
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
    }

    private void OpenVideo(object sender, RoutedEventArgs e) => OpenUrl(_videoUrl);
    private void OpenLibrary(object sender, RoutedEventArgs e) => OpenUrl(_libraryUrl);
    private void OpenYouTube(object sender, RoutedEventArgs e)
    {
        // Checking visibility as well means a click can't open the page before access has been
        // confirmed.
        if (_youTubeUrl != null && YouTubeButton.Visibility == Visibility.Visible) OpenUrl(_youTubeUrl);
    }
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    private async Task CheckYouTubeAccessAsync()
    {
        if (_authentication == null || _youTubeUrl == null || _closed) return;
        // The account id is kept so the result can be thrown away if a different user signs in
        // while the request runs.
        string? accountId = _authentication.CurrentUser?.Id;
        if (accountId == null) return;
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_youTubeLifetime.Token);
        // The linked token fires when the window closes or after five seconds, whichever comes
        // first.
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            using HttpResponseMessage response = await _authentication.SendAuthorizedAsync(
                () => new HttpRequestMessage(HttpMethod.Get, "/api/v1/youtube/access"), timeout.Token);
            if (!response.IsSuccessStatusCode) return;
            var access = await response.Content.ReadFromJsonAsync<YouTubeAccessResponse>(
                new JsonSerializerOptions(JsonSerializerDefaults.Web), timeout.Token);
            // The awaits resume on the UI context, so the button can be set here. A reply that
            // arrives just as the timeout fires is discarded.
            if (!_closed && !timeout.IsCancellationRequested &&
                _authentication.CurrentUser?.Id == accountId &&
                access is { Allowed: true, PaidPlan: true })
                YouTubeButton.Visibility = Visibility.Visible;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or RalvaRelApiException or AuthenticationRequiredException) { }
    }

    private static void OpenUrl(string url)
    {
        // Shell execution opens the URL in the system's default handler.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// The web defaults match the JSON's camelCase names, such as "paidPlan", without regard to
    /// case.
    /// </summary>
    private sealed record YouTubeAccessResponse(bool Allowed, bool PaidPlan);
}
