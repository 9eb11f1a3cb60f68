/*
 * Uploads a local video file to the website in parts and returns the published video's token, link
 * and visibility. UploadAsync opens an upload session, requests signed part URLs in batches, PUTs
 * each slice of the file with UploadPartAsync, and then posts the collected part ETags to finish
 * the upload. Every website API call goes through CallApiAsync, which gives the primary site a
 * short first try and then switches to the mirror site for the rest of the service's life. Byte
 * progress from each part's HTTP body feeds a shared percentage reporter that never shows 100
 * while the transfer is still running.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RalvaRel.Core.Models;

namespace RalvaRel.App.Services;

public sealed class WebsiteUploadService
{
    /// <summary>
    /// Number of part numbers requested per signed-URL call, so 45 parts are requested as 1–20,
    /// 21–40 and 41–45.
    /// </summary>
    private const int SignedUrlBatchSize = 20;
    /// <summary>
    /// Total PUT attempts for one part, counting the first attempt, before UploadPartAsync throws.
    /// </summary>
    private const int MaxPartAttempts = 3;
    private const string PrimaryWebsiteBaseUrl = "https://portal.example";
    private const string RussianWebsiteBaseUrl = "https://portal-mirror.example";
    private readonly AuthenticationService _authentication;
    /// <summary>
    /// Starts as the authentication service's site address and is set to the mirror by CallApiAsync
    /// after a primary-site failure. Later calls and the returned result use the new value.
    /// </summary>
    private string _uploadApiBaseUrl;
    /// <summary>
    /// Separate client for storage PUTs. It has only a connect timeout, so each part's time limit
    /// comes from the token in UploadPartAsync.
    /// </summary>
    private static HttpClient CreateTransferClient()
    {
        var handler = HttpTransport.CreateHandler();
        handler.ConnectTimeout = TimeSpan.FromSeconds(15);
        // Per-part timeouts are controlled below. A fixed overall timeout can cap
        // large parts even when the connection is healthy and making progress.
        return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }
    private readonly HttpClient _transferClient = CreateTransferClient();

    public WebsiteUploadService(AuthenticationService authentication)
    {
        _authentication = authentication;
        _uploadApiBaseUrl = authentication.WebsiteBaseUrl;
    }

    /// <summary>
    /// Runs the subscription refresh through the same primary-then-mirror fallback as uploads,
    /// without reporting progress.
    /// </summary>
    public Task<RalvaRelSubscriptionState> RefreshSubscriptionForUploadAsync(
        CancellationToken cancellationToken = default) =>
        CallApiAsync(
            (baseUrl, token) => _authentication.RefreshSubscriptionAsync(token, baseUrl),
            0,
            null,
            cancellationToken);

    /// <summary>
    /// Call order: optional YouTube access check and subscription refresh, then initiate, then
    /// signed URLs and part PUTs batch by batch, then complete. The upload id returned by initiate
    /// names the session in every later call. Caller cancellation stops any stage.
    /// </summary>
    public async Task<WebsiteUploadResult> UploadAsync(
        string filePath,
        TimeSpan duration,
        WebsiteReportType reportType,
        IReadOnlyList<WebsiteTimecode> timecodes,
        string notes,
        IProgress<WebsiteUploadProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool forYouTube = false)
    {
        var file = new FileInfo(filePath);
        long transferred = 0;
        // Percentage is rounded and capped at 99 while bytes is below the file length, so 50 of
        // 200 bytes reports 25 and only a count at or above the length reports 100.
        void Report(long bytes, string detail) => progress?.Report(new WebsiteUploadProgress(
            bytes,
            file.Length,
            bytes < file.Length ? Math.Min(99, (int)Math.Round(bytes * 100d / file.Length)) : 100,
            detail));

        // Every session call for a YouTube publication uses the youtube/uploads route prefix
        // instead of uploads.
        var uploadRoute = "uploads";
        if (forYouTube)
        {
            Report(0, "Готовим публикацию на YouTube");
            var access = await _authentication.CreateYouTubePublicationAsync(cancellationToken, _uploadApiBaseUrl);
            // Publishing is refused with HTTP 402 before any upload session is opened.
            if (!access.CanPublish)
            {
                throw new RalvaRelApiException(
                    HttpStatusCode.PaymentRequired,
                    "Подписка RalvaRel\u00A0 + YouTube дарит стоимость Wi‑Fi, LTE или 5G интернета для одного видео — каждый месяц. Во всех тарифах, которые это включают, достаточно, чтобы опубликовать одно видео после регистрации. Замена с поработает после смены устройства. Повышение тарифа со снятием файла не удаляет.");
            }
            await CallApiAsync(
                (baseUrl, token) => _authentication.RefreshSubscriptionAsync(token, baseUrl),
                0,
                Report,
                cancellationToken);
            uploadRoute = "youtube/uploads";
        }

        // A zero or negative duration is sent as 0.001 seconds, and any report type other than
        // InGame is sent as forum.
        var session = await CallApiAsync(
                async (baseUrl, token) =>
                {
                    using var initiate = await _authentication.SendAuthorizedAsync(
                        () => JsonRequest(HttpMethod.Post, $"{baseUrl}/{uploadRoute}/initiate", new
                        {
                            filename = file.Name,
                            mimeType = "video/mp4",
                            sizeBytes = file.Length,
                            durationSeconds = Math.Max(0.001, duration.TotalSeconds),
                            reportType = reportType == WebsiteReportType.InGame ? "game" : "forum"
                        }),
                        token,
                        baseUrl);
                    return await AuthenticationService.ReadRequiredAsync<InitiateResponse>(initiate, token);
                },
                file.Length,
                Report,
                cancellationToken);
        var parts = new List<CompletedPart>();
        await using (var stream = file.OpenRead())
        {
            // Rounds up so a final short slice still counts as a part, for example 100 bytes with
            // a 40-byte part size gives 3 parts.
            var partCount = (int)Math.Ceiling((double)file.Length / session.PartSize);
            for (var offset = 0; offset < partCount; offset += SignedUrlBatchSize)
            {
                var batch = Enumerable.Range(
                    offset + 1,
                    Math.Min(SignedUrlBatchSize, partCount - offset)).ToArray();
                var signed = await CallApiAsync(
                    async (baseUrl, token) =>
                    {
                        using var response = await _authentication.SendAuthorizedAsync(() => JsonRequest(HttpMethod.Post, $"{baseUrl}/{uploadRoute}/{Uri.EscapeDataString(session.UploadId)}/parts", new { partNumbers = batch }), token, baseUrl);
                        return await AuthenticationService.ReadRequiredAsync<SignedPartsResponse>(response, token);
                    },
                    file.Length,
                    Report,
                    cancellationToken);
                // Sorting by part number keeps the ETag list in ascending order, matching the
                // order of the sequential reads from the file.
                foreach (var part in signed.Parts.OrderBy(value => value.PartNumber))
                {
                    // Slices split the file evenly across partCount rather than by PartSize. For
                    // 100 bytes and 3 parts the ranges are 0–33, 33–66 and 66–100, and the last
                    // part ends exactly at the file length.
                    var start = part.PartNumber == 1 ? 0 : (long)Math.Floor(file.Length * (part.PartNumber - 1) / (double)partCount);
                    var end = part.PartNumber == partCount ? file.Length : (long)Math.Floor(file.Length * part.PartNumber / (double)partCount);
                    var size = (int)(end - start);
                    var buffer = new byte[size];
                    // Seeking to the computed start makes each read independent of the order in
                    // which parts arrive.
                    stream.Position = start;
                    await stream.ReadExactlyAsync(buffer, 0, size, cancellationToken);
                    int lastPercent = -1;
                    // Called at the start of each attempt. It reports only the bytes of completed
                    // parts, because a retried PUT resends the whole buffer from the beginning.
                    void ReportPart(int attempt, bool viaProxy) {
                        // A fresh put (after a stall) restarts at 0; reset dedup so the
                        // repeated percentages are reported again.
                        lastPercent = -1;
                        Report(transferred, attempt == 1
                            ? "Передаём видео"
                            : viaProxy
                                ? $"Передаём через запасной сервер (попытка {attempt})"
                                : $"Повторяем передачу (попытка {attempt})");
                    }

                    void ReportPartBytes(int sent)
                    {
                        // transferred holds the end of the previous part, so adding the bytes sent
                        // in this attempt gives the overall position. It is capped one byte short
                        // of the file length to keep the percentage below 100.
                        var bytes = Math.Min(file.Length - 1, transferred + sent);
                        var percent = Math.Min(99, (int)Math.Round(bytes * 100d / file.Length));
                        // Skips repeated percentages, so a part sent in 64 KB chunks produces at
                        // most one report per percent change.
                        if (percent == lastPercent) return;
                        lastPercent = percent;
                        // Keep byte-level transport progress without flooding activity details.
                        Report(bytes, string.Empty);
                    }

                    var etag = await UploadPartAsync(part.Url, part.PartNumber, buffer, ReportPart, ReportPartBytes, cancellationToken);
                    parts.Add(new CompletedPart(part.PartNumber, etag));
                    // Capped one byte short of the length so that the percentage stays at 99 until
                    // the complete call returns.
                    transferred = Math.Min(start + size, file.Length - 1);
                    Report(transferred, string.Empty);
                }
            }
        }
        // The complete request carries every part's number and ETag, the timecodes as milliseconds
        // with labels, and the notes with surrounding whitespace removed.
        var video = (await CallApiAsync(
            async (baseUrl, token) =>
            {
                using var complete = await _authentication.SendAuthorizedAsync(
                    () => JsonRequest(
                        HttpMethod.Post,
                        $"{baseUrl}/{uploadRoute}/{Uri.EscapeDataString(session.UploadId)}/complete",
                        new
                        {
                            parts,
                            timecodes = timecodes.Select(timecode => new { positionMs = timecode.PositionMs, label = timecode.Label }).ToArray(),
                            notes = notes.Trim()
                        }),
                    token,
                    baseUrl);
                return await AuthenticationService.ReadRequiredAsync<CompleteResponse>(complete, token);
            },
            file.Length,
            Report,
            cancellationToken)).Video;
        return new WebsiteUploadResult(video.Token, video.Url, _uploadApiBaseUrl, video.IsPublic);
    }

    /// <summary>
    /// Only calls to the primary site get the 12-second first try and the mirror retry. Once the
    /// address has changed, the action runs once with the caller's token and any error goes
    /// straight to the caller.
    /// </summary>
    private async Task<T> CallApiAsync<T>(
        Func<string, CancellationToken, Task<T>> action,
        long bytes,
        Action<long, string>? report,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(_uploadApiBaseUrl, PrimaryWebsiteBaseUrl, StringComparison.OrdinalIgnoreCase))
            return await action(_uploadApiBaseUrl, cancellationToken);

        // Linking to the caller's token means either user cancellation or the 12-second limit
        // cancels the first try. ShouldFallBackToRussianSite tells the two apart.
        using var firstAttempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        firstAttempt.CancelAfter(TimeSpan.FromSeconds(12));
        try { return await action(_uploadApiBaseUrl, firstAttempt.Token); }
        catch (Exception error) when (ShouldFallBackToRussianSite(error, cancellationToken))
        {
            // The switch is kept for all later calls. This includes the remaining steps of the
            // same upload, so they do not spend 12 seconds again on the primary site.
            _uploadApiBaseUrl = RussianWebsiteBaseUrl;
            report?.Invoke(bytes, "Нет связи через .net — подключаемся через .ru");
            return await action(_uploadApiBaseUrl, cancellationToken);
        }
    }

    private static bool ShouldFallBackToRussianSite(Exception error, CancellationToken cancellationToken)
    {
        // When the caller cancelled, the exception propagates and no mirror attempt starts.
        if (cancellationToken.IsCancellationRequested) return false;
        // Falls back on network errors, timeouts, unreadable JSON, and API errors with 403, 408,
        // 429 or any 5xx status. Other API errors, such as 401 or 404, are rethrown.
        return error is HttpRequestException or OperationCanceledException or JsonException
            || (error is RalvaRelApiException apiError
                && (apiError.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                    || (int)apiError.StatusCode >= 500));
    }

    /// <summary>
    /// Returns the storage ETag for one part. Client errors other than 429, and a success without
    /// an ETag, throw at once, because these exceptions are not caught. Timeouts, network errors,
    /// 429 and 5xx responses are retried after waits of 2 and then 4 seconds.
    /// </summary>
    private async Task<string> UploadPartAsync(
        string url, int partNumber, byte[] buffer, Action<int, bool> onAttempt, Action<int> onBytesSent, CancellationToken cancellationToken)
    {
        // Signed part URLs are HTTPS. The second attempt uses the media host at the
        // same path; the signature still applies.
        var proxyUrl = MediaProxyUrl(url);
        for (var attempt = 1; attempt <= MaxPartAttempts; attempt++)
        {
            // The media-host address is used only on the second attempt and only when
            // MediaProxyUrl changed it. The third attempt goes back to the signed URL.
            var useProxy = attempt == 2 && proxyUrl != url;
            onAttempt(attempt, useProxy);
            using var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // No total timeout applies to the body — a slow but progressing link must
            // not be aborted. A connection that stalls caps each attempt at 3 minutes.
            attemptTimeout.CancelAfter(TimeSpan.FromMinutes(3));
            try
            {
                using var content = new ProgressByteArrayContent(buffer, onBytesSent);
                using var response = await _transferClient.PutAsync(
                    useProxy ? proxyUrl : url, content, attemptTimeout.Token);
                if (response.IsSuccessStatusCode)
                {
                    var etag = response.Headers.ETag?.Tag;
                    // The typed ETag header can be empty for values it could not parse, so the raw
                    // header value is read as a second source.
                    if (string.IsNullOrWhiteSpace(etag) && response.Headers.TryGetValues("ETag", out var values))
                        etag = values.FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(etag)) throw new InvalidOperationException("Хранилище не вернуло ETag загруженной части.");
                    return etag;
                }
                if (response.StatusCode is not HttpStatusCode.TooManyRequests and < HttpStatusCode.InternalServerError)
                    throw new InvalidOperationException($"Хранилище отклонило часть {partNumber}: {(int)response.StatusCode} {response.ReasonPhrase}");
                if (attempt == MaxPartAttempts)
                    throw new HttpRequestException($"Хранилище временно недоступно: HTTP {(int)response.StatusCode}.");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                if (attempt == MaxPartAttempts)
                    throw new TimeoutException($"Передача части {partNumber} не завершилась. Проверьте подключение и повторите публикацию.");
            }
            catch (HttpRequestException error)
            {
                if (attempt == MaxPartAttempts)
                    throw new HttpRequestException($"Не удалось передать часть {partNumber}. Проверьте подключение и повторите публикацию.", error);
            }
            await Task.Delay(TimeSpan.FromSeconds(attempt * 2), cancellationToken);
        }

        throw new InvalidOperationException("Не удалось завершить передачу видео.");
    }

    /// <summary>
    /// Rewrites only HTTPS URLs on the one named storage host. It replaces the scheme and authority
    /// with the media origin and keeps the path and query, so the signature parameters travel
    /// unchanged. Any other URL is returned as given.
    /// </summary>
    private static string MediaProxyUrl(string signedUrl)
    {
        var uri = new Uri(signedUrl);
        if (uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, "s3.twcstorage.ru", StringComparison.OrdinalIgnoreCase))
            return signedUrl;
        const string proxyOrigin = "https://media.portal.example";
        return proxyOrigin + signedUrl[uri.GetLeftPart(UriPartial.Authority).Length..];
    }

    private static HttpRequestMessage JsonRequest(HttpMethod method, string uri, object value) =>
        new(method, uri) { Content = JsonContent.Create(value) };

    /// <summary>
    /// Streams the part buffer in 64 KB writes and reports the cumulative number of bytes written
    /// after each write. The final report equals the buffer length.
    /// </summary>
    private sealed class ProgressByteArrayContent(byte[] buffer, Action<int> onBytesSent) : HttpContent
    {
        /// <summary>
        /// The overload without a token writes with CancellationToken.None, so only the overload
        /// that takes a token can be cancelled mid-body.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(
            Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            const int chunkSize = 64 * 1024;
            for (var offset = 0; offset < buffer.Length; offset += chunkSize)
            {
                var length = Math.Min(chunkSize, buffer.Length - offset);
                await stream.WriteAsync(buffer.AsMemory(offset, length), cancellationToken);
                onBytesSent(offset + length);
            }
        }

        /// <summary>
        /// Reporting the exact length lets the request send a Content-Length header.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = buffer.Length;
            return true;
        }
    }
    private sealed record InitiateResponse(
        string UploadId,
        int PartSize,
        int TotalParts,
        DateTimeOffset ExpiresAt,
        string? PublicationTarget = null);
    private sealed record SignedPart(int PartNumber, string Url);
    private sealed record SignedPartsResponse(IReadOnlyList<SignedPart> Parts, int ExpiresIn);
    /// <summary>
    /// Serialized in the complete request as each part's number and the ETag returned by storage.
    /// </summary>
    private sealed record CompletedPart(int PartNumber, string Etag);
    private sealed record VideoResponse(string Token, string Url, bool? IsPublic = null);
    private sealed record CompleteResponse(VideoResponse Video);
}
