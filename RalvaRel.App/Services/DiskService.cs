/*
 * Wraps the site's disk API for listing, creating folders, deleting, renaming, uploading and
 * getting file links. Each public method first checks its paths and names with DiskPath, then
 * sends a request built by a factory through SendAsync, which uses the authentication service and
 * reads a required typed body. Keys returned by the server are validated again before they are
 * handed back. An upload opens a server session, sends the local file in numbered parts with
 * progress reports, then completes the session, and asks the server to abort it if anything fails
 * after the session exists.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using RalvaRel.Core.Services;

namespace RalvaRel.App.Services;

public sealed class DiskService(AuthenticationService authentication)
{
    private readonly AuthenticationService _authentication = authentication;

    /// <summary>
    /// The response is disposed once the typed body has been read, so callers get only the value.
    /// Only the mutating calls pass the website origin; AccessAsync and ListAsync leave it null.
    /// </summary>
    private async Task<T> SendAsync<T>(
        Func<HttpRequestMessage> factory,
        CancellationToken token,
        string? origin = null)
    {
        using var response = await _authentication.SendAuthorizedAsync(factory, token, origin);
        return await AuthenticationService.ReadRequiredAsync<T>(response, token);
    }

    public Task<DiskAccess> AccessAsync(CancellationToken token) => SendAsync<DiskAccess>(() =>
        new HttpRequestMessage(HttpMethod.Get, "api/v1/disk/access"), token);

    /// <summary>
    /// Every returned entry must be a valid path of its kind and start with the requested prefix
    /// under ordinal comparison. A single bad entry fails the whole listing rather than being
    /// dropped.
    /// </summary>
    public async Task<DiskEntry[]> ListAsync(string prefix, CancellationToken token)
    {
        DiskPath.Validate(prefix, folder: true);
        var response = await SendAsync<EntriesResponse>(() =>
            new HttpRequestMessage(HttpMethod.Get, "api/v1/disk/entries?prefix=" + Uri.EscapeDataString(prefix)), token);
        foreach (var entry in response.Entries)
        {
            DiskPath.Validate(entry.Key, entry.IsFolder);
            if (!entry.Key.StartsWith(prefix, StringComparison.Ordinal))
                throw new InvalidDataException("Сайт вернул недопустимый путь.");
        }
        return response.Entries;
    }

    public Task<object> CreateFolderAsync(string prefix, string name, CancellationToken token)
    {
        DiskPath.Validate(prefix, folder: true);
        DiskPath.Name(name);
        return SendAsync<object>(() => new HttpRequestMessage(HttpMethod.Post, "api/v1/disk/folder")
        {
            Content = JsonContent.Create(new { prefix, name })
        }, token, _authentication.WebsiteBaseUrl);
    }

    public Task<object> DeleteAsync(DiskEntry entry, CancellationToken token)
    {
        DiskPath.Validate(entry.Key, entry.IsFolder);
        // Validation alone does not exclude the root, so it is refused here before any request is
        // sent.
        if (entry.Key == DiskPath.Root) throw new ArgumentException("Корень BB нельзя удалить.");
        return SendAsync<object>(() => new HttpRequestMessage(HttpMethod.Post, "api/v1/disk/delete")
        {
            Content = JsonContent.Create(new { key = entry.Key, isFolder = entry.IsFolder })
        }, token, _authentication.WebsiteBaseUrl);
    }

    public async Task<string> UploadAsync(
        string prefix,
        string file,
        IProgress<DiskProgress> progress,
        CancellationToken token)
    {
        DiskPath.Validate(prefix, folder: true);
        var name = DiskPath.Name(Path.GetFileName(file));
        await using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true);
        var size = source.Length;
        // The size limit is checked before any request, so an oversized file never opens a
        // session.
        if (size > DiskPath.MaximumFileSize) throw new InvalidOperationException("Максимальный размер одного файла — 15 ГБ.");

        var origin = _authentication.WebsiteBaseUrl;
        UploadResponse? upload = null;
        try
        {
            upload = await SendAsync<UploadResponse>(() => new HttpRequestMessage(HttpMethod.Post, "api/v1/disk/uploads")
            {
                Content = JsonContent.Create(new { prefix, name, size })
            }, token, origin);
            DiskPath.Validate(upload.Key, false);
            // The part size must be between 1 byte and 8 MiB. This also caps the buffer allocated
            // for each part, and the lower bound keeps the division below from being by zero.
            if (!upload.Key.StartsWith(prefix, StringComparison.Ordinal) || !Guid.TryParse(upload.Id, out _) ||
                upload.PartSize is < 1 or > 8 * 1024 * 1024)
                throw new InvalidDataException("Некорректная сессия загрузки.");

            // Ceiling division: a 20 MiB file with 8 MiB parts gives (20 + 8 − 1) / 8 = 3 parts of
            // 8, 8 and 4 MiB. An empty file still gives one zero-length part.
            var count = Math.Max(1, (size + upload.PartSize - 1) / upload.PartSize);
            for (var number = 1; number <= count; number++)
            {
                token.ThrowIfCancellationRequested();
                // ReadExactlyAsync advances the stream, so its position is the absolute file
                // offset of this part and progress is reported against the whole file.
                var offset = source.Position;
                var length = (int)Math.Min(upload.PartSize, size - offset);
                var bytes = new byte[length];
                await source.ReadExactlyAsync(bytes, token);
                progress.Report(new DiskProgress(name, offset, size, false));
                // A per-iteration copy keeps this part's number in the factory, because a for loop
                // shares one variable across iterations.
                var partNumber = number;
                var part = await SendAsync<PartResponse>(() => new HttpRequestMessage(
                    HttpMethod.Put,
                    $"api/v1/disk/uploads/{upload.Id}/part?number={partNumber}")
                {
                    Content = new ProgressBytesContent(bytes, sent => progress.Report(new DiskProgress(name, offset + sent, size, false)))
                }, token, origin);
                // The server may report completion on a part, in which case its key is returned
                // and the complete call is skipped.
                if (part.Completed) return DiskPath.Validate(part.Key, false);
            }

            progress.Report(new DiskProgress(name, size, size, true));
            var complete = await SendAsync<CompleteResponse>(() => new HttpRequestMessage(
                HttpMethod.Post,
                "api/v1/disk/uploads/" + upload.Id + "/complete"), token, origin);
            return DiskPath.Validate(complete.Key, false);
        }
        catch (Exception error) when (upload is not null)
        {
            // The abort gets its own 20-second token instead of the caller's, so it can still be
            // sent after cancellation. Because of the filter, failures before the session existed
            // propagate unchanged.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try
            {
                var abort = await SendAsync<AbortResponse>(() => new HttpRequestMessage(
                    HttpMethod.Delete,
                    "api/v1/disk/uploads/" + upload.Id), cleanup.Token, origin);
                // If the server says the session was not cancelled but still gives a key, the
                // upload is treated as finished and that key is returned instead of the error.
                if (!abort.Cancelled && abort.Key is not null) return DiskPath.Validate(abort.Key, false);
            }
            catch
            {
                // A failed abort is reported with the original error kept as the inner exception.
                throw new InvalidOperationException("Передача остановлена. Очистку временных частей завершит сайт.", error);
            }
            // Reached when the abort succeeded without a usable key; the original exception is
            // rethrown with its stack intact.
            throw;
        }
    }

    public async Task<object> RenameAsync(DiskEntry entry, string name, CancellationToken token)
    {
        DiskPath.Validate(entry.Key, entry.IsFolder);
        DiskPath.Name(name);
        try
        {
            return await SendAsync<object>(() => new HttpRequestMessage(HttpMethod.Post, "api/v1/disk/rename")
            {
                Content = JsonContent.Create(new { key = entry.Key, isFolder = entry.IsFolder, name })
            }, token, _authentication.WebsiteBaseUrl);
        }
        catch (RalvaRelApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 from this endpoint is reported as a server that lacks rename support, not as a
            // missing entry.
            throw new InvalidOperationException(
                "Переименование пока недоступно. Требуется обновление сервера RalvaRel.", exception);
        }
    }

    public async Task<DiskLink> LinkAsync(DiskEntry entry, bool download, CancellationToken token)
    {
        if (entry.IsFolder) throw new ArgumentException("Выберите файл.");
        DiskPath.Validate(entry.Key, false);
        DiskLink result;
        try
        {
            result = await SendAsync<DiskLink>(() => new HttpRequestMessage(HttpMethod.Get,
                "api/v1/disk/link?key=" + Uri.EscapeDataString(entry.Key) + "&download=" + (download ? "true" : "false")), token,
                _authentication.WebsiteBaseUrl);
        }
        catch (RalvaRelApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException(
                "Просмотр, ссылки и скачивание пока недоступны. Требуется обновление сервера RalvaRel.",
                exception);
        }
        // The link must be an absolute HTTPS URL with no user info and must not already be expired
        // by the local UTC clock.
        if (!Uri.TryCreate(result.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(uri.UserInfo) || result.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidDataException("Не удалось получить ссылку на файл.");
        return result;
    }
    private sealed record EntriesResponse(DiskEntry[] Entries);
    private sealed record UploadResponse(string Id, string Key, bool Multipart, int PartSize);
    private sealed record PartResponse(string Key, bool Completed);
    private sealed record CompleteResponse(string Key);
    private sealed record AbortResponse(bool Cancelled, string? Key);

    /// <summary>
    /// Sends a fixed byte array as octet-stream and reports the cumulative number of bytes written
    /// after each chunk.
    /// </summary>
    private sealed class ProgressBytesContent : HttpContent
    {
        private readonly byte[] _bytes;
        private readonly Action<long> _progress;
        public ProgressBytesContent(byte[] bytes, Action<long> progress)
        {
            _bytes = bytes;
            _progress = progress;
            Headers.ContentType = new("application/octet-stream");
        }
        /// <summary>
        /// The length is always known, so the body can be sent with a fixed length.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = _bytes.Length; return true; }
        /// <summary>
        /// The overload without a token delegates with CancellationToken.None, so cancellation
        /// applies only when the token overload is used.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken token)
        {
            var offset = 0;
            while (offset < _bytes.Length)
            {
                var length = Math.Min(64 * 1024, _bytes.Length - offset);
                await stream.WriteAsync(_bytes.AsMemory(offset, length), token);
                // For a 150 KiB buffer the writes are 64, 64 and 22 KiB, reporting 64, 128 and 150
                // KiB; the offset then passes the length and the loop ends.
                _progress(offset + length);
                offset += (64 * 1024);
            }
        }
    }
}
