/*
 * Checks that 1 to 20 screenshots and a note of at most 4000 characters were given, has
 * ScreenshotUploadPreparer make WebP copies, enforces size limits, then posts everything as one
 * multipart request through AuthenticationService and turns the returned token into a share link.
 * Progress moves through three phases, Compressing, Uploading and Finalizing, and
 * ProgressFileContent feeds byte counts from the HTTP stream back into the Uploading reports. The
 * prepared batch is kept alive until the method returns, because the request factory reads the
 * WebP files from its paths.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using RalvaRel.App.Infrastructure;

namespace RalvaRel.App.Services;

public sealed class ScreenshotWebsiteUploadService
{
    /// <summary>
    /// The limits are 32 MiB per file and 100 MiB per batch, measured on the WebP output rather
    /// than the source files.
    /// </summary>
    private const long MaxFileBytes = 32L * 1024 * 1024;
    private const long MaxBatchBytes = 100L * 1024 * 1024;

    private readonly AuthenticationService _authentication;

    public ScreenshotWebsiteUploadService(AuthenticationService authentication) => _authentication = authentication;

    public async Task<ScreenshotWebsiteUploadResult> UploadAsync(
        IReadOnlyList<string> sourcePaths, string note, IProgress<ScreenshotUploadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (sourcePaths.Count is < 1 or > 20) throw new InvalidOperationException("Выберите от одного до 20 скриншотов.");
        if (note.Length > 4000) throw new InvalidOperationException("Заметка должна быть не длиннее 4000 символов.");
        // The Compressing percent is completed * 100 / total, so 1 of 4 done reports 25; the text
        // names the next shot (completed + 1) until completed equals total.
        using var batch = await ScreenshotUploadPreparer.PrepareAsync(sourcePaths, (completed, total) =>
            progress?.Report(new(ScreenshotUploadPhase.Compressing, completed * 100 / total, completed == total ? "WebP без потери качества готов" : $"Сжимаем снимок {completed + 1} из {total}", 0, 0)),
            cancellationToken);
        // This runs before any bytes are sent, so an oversized batch fails without a network call;
        // a single 40 MiB file trips it, and so do five 25 MiB files.
        if (batch.Files.Any(file => new FileInfo(file.WebpPath).Length > MaxFileBytes) ||
            batch.Files.Sum(file => new FileInfo(file.WebpPath).Length) > MaxBatchBytes)
            throw new InvalidOperationException("Подборка слишком большая для загрузки (до 32 МБ на снимок и 100 МБ всего).");
        var totalBytes = batch.Files.Sum(file => new FileInfo(file.WebpPath).Length);
        progress?.Report(new(ScreenshotUploadPhase.Uploading, 0, "Передаём скриншоты в облако", 0, totalBytes));
        var transferredBytes = 0L;
        // The request is built inside a factory, and each build starts a fresh form and resets the
        // byte counter, so if the factory is invoked again the count starts over instead of adding
        // to the earlier attempt.
        using var response = await _authentication.SendAuthorizedAsync(() =>
        {
            transferredBytes = 0;
            var form = new MultipartFormDataContent();
            var noteContent = new StringContent(note);
            // The quotes are part of the value so that the part header is written as name="note".
            noteContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"note\"" };
            form.Add(noteContent);
            foreach (var file in batch.Files)
            {
                var content = new ProgressFileContent(file.WebpPath, sent =>
                {
                    transferredBytes += sent;
                    // The percent is capped at 99 while sending: 60 MiB of 100 MiB gives 60, and
                    // 100 appears only after the response is read and its token checked.
                    progress?.Report(new(ScreenshotUploadPhase.Uploading, Math.Min(99, (int)(transferredBytes * 100 / totalBytes)), "Передаём скриншоты в облако", transferredBytes, totalBytes));
                });
                content.Headers.ContentType = new MediaTypeHeaderValue("image/webp");
                content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    Name = "\"images\"",
                    FileName = "\"" + Path.GetFileName(file.WebpPath) + "\""
                };
                form.Add(content);
            }
            return new(HttpMethod.Post, "api/v1/screens") { Content = form };
        }, cancellationToken);
        progress?.Report(new(ScreenshotUploadPhase.Finalizing, 99, "Проверяем созданную ссылку", totalBytes, totalBytes));
        UploadResponse result;
        // A 404 is rethrown as a message saying screenshot upload is not yet available on the
        // site, with the API exception kept as the inner exception.
        try
        {
            result = await AuthenticationService.ReadRequiredAsync<UploadResponse>(response, cancellationToken);
        }
        catch (RalvaRelApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException("На сайте пока недоступна загрузка скриншотов. После обновления сайта попробуйте снова.", exception);
        }
        // A response without a token counts as a failure even when the request itself succeeded.
        if (string.IsNullOrWhiteSpace(result.Screen.Token)) throw new InvalidOperationException("Сайт не вернул ссылку на скриншоты.");
        progress?.Report(new(ScreenshotUploadPhase.Finalizing, 100, "Скриншоты опубликованы", totalBytes, totalBytes));
        // The link is built from the token, escaped with Uri.EscapeDataString, not from the Url
        // field of the response.
        return new(result.Screen.Token, "https://screenshare.example/screen/" + Uri.EscapeDataString(result.Screen.Token));
    }

    /// <summary>
    /// Streams one file from disk as an HTTP content part and calls back with the byte count after
    /// each chunk, so the caller can sum progress across all parts.
    /// </summary>
    private sealed class ProgressFileContent : HttpContent
    {
        private readonly string _path;
        private readonly Action<int> _onSent;

        public ProgressFileContent(string path, Action<int> onSent)
        {
            _path = path;
            _onSent = onSent;
        }

        /// <summary>
        /// Gives the part a known length from the file size, which the enclosing multipart form
        /// needs to compute its own length.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = new FileInfo(_path).Length;
            return true;
        }

        /// <summary>
        /// The overload without a token copies with CancellationToken.None, so cancellation reaches
        /// the copy only through the overload that takes a token.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => CopyAsync(stream, CancellationToken.None);
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken) => CopyAsync(stream, cancellationToken);

        /// <summary>
        /// Opens the file anew on each serialization and copies it in 64 KiB chunks; the callback
        /// gets 65536 for each full chunk and the remainder for the last one.
        /// </summary>
        private async Task CopyAsync(Stream destination, CancellationToken cancellationToken)
        {
            await using var source = File.OpenRead(_path);
            var buffer = new byte[64 * 1024];
            while (await source.ReadAsync(buffer, cancellationToken) is var read && read > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                _onSent(read);
            }
        }
    }

    /// <summary>
    /// Maps a JSON body of the form screen with token and url properties.
    /// </summary>
    private sealed record UploadResponse([property: JsonPropertyName("screen")] UploadedScreen Screen);
    private sealed record UploadedScreen(
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("url")] string Url);
}
