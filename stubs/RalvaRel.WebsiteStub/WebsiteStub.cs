// Stand-in for the RalvaRel website, which cannot be had here: a small local server with only the
// endpoints the desktop app calls. The disk, video and screenshot uploads and error reports are
// kept for real in a folder on disk. Sign-in is a plain stand-in (a device code is approved when
// its verification URL is opened, for one stand-in account), the plan is unpaid unless a test sets
// PaidPlan, and YouTube publishing is never available.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using RalvaRel.Core.Services;

namespace RalvaRel.Stubs;

public sealed class WebsiteStub : IAsyncDisposable
{
    private const int PartSize = 1024 * 1024;
    private readonly WebApplication _app;
    private readonly string _data;
    private readonly string _host;
    private readonly TimeSpan _deviceCodeLifetime;
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, Device> _devices = new();
    private readonly ConcurrentDictionary<string, bool> _sessions = new();
    private readonly ConcurrentDictionary<string, (string Session, DateTimeOffset ExpiresAt)> _accessTokens = new();
    private readonly ConcurrentDictionary<string, (string Path, bool Download, DateTimeOffset ExpiresAt)> _links = new();
    private int _httpsPort;

    /// <summary>Usage: RalvaRel.WebsiteStub PORT [HOST [DATA-FOLDER]]. HOST defaults to 127.0.0.1.</summary>
    public static async Task Main(string[] args)
    {
        await using var stub = await StartAsync(int.Parse(args[0]), args.ElementAtOrDefault(1),
            args.ElementAtOrDefault(2) ?? Path.Combine(Path.GetTempPath(), "ralvarel-website-stub"));
        Console.WriteLine($"RalvaRel website stand-in at {stub.BaseUrl}, data in {stub._data}. Ctrl+C stops it.");
        await stub._app.WaitForShutdownAsync();
    }

    /// <summary>
    /// Serves http on the port (0 = any free one) and https on the next one (or any free one), on
    /// every address of the host.
    /// </summary>
    public static async Task<WebsiteStub> StartAsync(int port, string? host, string dataFolder, TimeSpan? deviceCodeLifetime = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var addresses = host is null ? [IPAddress.Loopback] : await Dns.GetHostAddressesAsync(host);
        var certificate = CreateCertificate(host ?? "127.0.0.1");
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            foreach (var address in addresses)
            {
                kestrel.Listen(address, port);
                // The app accepts only https disk links, so files are also served over TLS.
                kestrel.Listen(address, port == 0 ? 0 : port + 1, listen => listen.UseHttps(certificate));
            }
        });
        var stub = new WebsiteStub(builder.Build(), dataFolder, host ?? "127.0.0.1", deviceCodeLifetime ?? TimeSpan.FromMinutes(10));
        await stub._app.StartAsync();
        var bound = stub._app.Urls.Select(url => new Uri(url)).ToArray();
        stub.BaseUrl = $"http://{stub._host}:{bound.First(url => url.Scheme == "http").Port}";
        stub._httpsPort = bound.First(url => url.Scheme == "https").Port;
        return stub;
    }

    private WebsiteStub(WebApplication app, string data, string host, TimeSpan deviceCodeLifetime)
    {
        _app = app;
        _data = Path.GetFullPath(data);
        _host = host;
        _deviceCodeLifetime = deviceCodeLifetime;
        Directory.CreateDirectory(DiskFile(DiskPath.Root));
        Map();
    }

    public string BaseUrl { get; private set; } = "";
    public string DataFolder => _data;

    /// <summary>Only a test sets this; everyone starts on the free plan without cloud upload.</summary>
    public bool PaidPlan { get; set; }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private void Map()
    {
        var app = _app;
        app.Use(async (context, next) =>
        {
            // DiskPath refusals and bad requests answer 400 with the reason, as the site does.
            try { await next(); }
            catch (Exception error) when (error is ArgumentException or InvalidDataException or JsonException)
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsJsonAsync(new { message = error.Message });
            }
        });
        app.MapGet("/api/health", () => new { status = "ok", service = "ralvarel" });

        app.MapPost("/api/v1/desktop/auth/device", (HttpContext context) =>
        {
            var requestId = NewToken();
            var code = $"{RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ", 4)}-{RandomNumberGenerator.GetString("23456789", 4)}";
            var device = _devices[requestId] = new Device(NewToken(), code, DateTimeOffset.UtcNow + _deviceCodeLifetime);
            return new { requestId, deviceSecret = device.Secret, userCode = code, verificationUrl = $"{Origin(context)}/device?code={code}", expiresAt = device.ExpiresAt, pollInterval = 2 };
        });
        app.MapGet("/device", (string code) =>
        {
            var device = _devices.Values.FirstOrDefault(device => device.UserCode == code && device.ExpiresAt > DateTimeOffset.UtcNow);
            if (device is null) return Results.Text("Код не найден или истёк.", "text/plain; charset=utf-8", statusCode: 404);
            device.Approved = true;
            return Results.Text("Вход подтверждён. Вернитесь в RalvaRel.", "text/plain; charset=utf-8");
        });
        app.MapPost("/api/v1/desktop/auth/device/poll", (PollRequest request) =>
        {
            if (!_devices.TryGetValue(request.RequestId, out var device) || device.Secret != request.DeviceSecret)
                return Error(400, "Неизвестный запрос входа.");
            if (device.ExpiresAt <= DateTimeOffset.UtcNow) return Results.Json(new { status = "expired" });
            if (!device.Approved) return Results.Json(new { status = "pending" });
            _devices.TryRemove(request.RequestId, out _);
            var session = NewToken();
            _sessions[session] = true;
            return Tokens(session);
        });
        app.MapPost("/api/v1/desktop/auth/refresh", (RefreshRequest request) =>
            _sessions.ContainsKey(request.RefreshToken) ? Tokens(request.RefreshToken) : Error(401, "Сессия завершена. Войдите снова."));
        app.MapPost("/api/v1/desktop/auth/logout", (RefreshRequest request) => new { loggedOut = _sessions.TryRemove(request.RefreshToken, out _) });
        app.MapPost("/api/v1/desktop/errors", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var proof = body.RootElement.GetProperty("proof");
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(proof.GetProperty("publicKey").GetString()!), out _);
            var signed = $"{proof.GetProperty("installationId").GetString()}:{proof.GetProperty("issuedAt").GetInt64()}";
            if (!key.VerifyData(Encoding.UTF8.GetBytes(signed), Convert.FromBase64String(proof.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256))
                return Error(401, "Подпись установки не подтверждена.");
            var reports = body.RootElement.GetProperty("reports").GetArrayLength();
            if (reports is < 1 or > 20) return Error(400, "Нужно от 1 до 20 отчётов.");
            Directory.CreateDirectory(Path.Combine(_data, "errors"));
            await File.WriteAllTextAsync(Path.Combine(_data, "errors", $"{DateTime.UtcNow.Ticks}-{NewToken()}.json"), body.RootElement.GetRawText());
            return Results.Json(new { accepted = reports });
        });
        app.MapGet("/files/{token}", (string token) => _links.TryGetValue(token, out var link) && link.ExpiresAt > DateTimeOffset.UtcNow && File.Exists(link.Path)
            ? Results.File(link.Path, "application/octet-stream", link.Download ? Path.GetFileName(link.Path) : null)
            : Error(404, "Ссылка устарела."));
        app.MapGet("/v/{token}", (string token) => File.Exists(VideoFile(token)) ? Results.File(VideoFile(token), "video/mp4") : Error(404, "Видео не найдено."));
        // Signed part URLs need no sign-in, like object storage; the signature is the permission.
        app.MapPut("/storage/{id}/{number:int}", async (string id, int number, string signature, HttpContext context) =>
        {
            if (signature != Sign(id, number) || !Directory.Exists(VideoUpload(id))) return Error(403, "Подпись не подходит.");
            var part = Path.Combine(VideoUpload(id), $"part-{number:D5}");
            await using (var file = File.Create(part)) await context.Request.Body.CopyToAsync(file);
            context.Response.Headers.ETag = ETag(part);
            return Results.Ok();
        });

        var signedIn = app.MapGroup("").AddEndpointFilter(async (context, next) =>
            SignedIn(context.HttpContext) ? await next(context) : Error(401, "Войдите в аккаунт RalvaRel."));
        signedIn.MapGet("/api/v1/subscription", Subscription);
        signedIn.MapGet("/api/v1/youtube/access", YouTubeAccess);
        signedIn.MapPost("/api/v1/youtube/publications", YouTubeAccess);

        var disk = signedIn.MapGroup("/api/v1/disk").AddEndpointFilter(async (context, next) =>
            PaidPlan || context.HttpContext.Request.Path.Value!.EndsWith("/access") ? await next(context) : Error(403, "Облачный диск не входит в тариф."));
        disk.MapGet("/access", () => new { allowed = PaidPlan, root = DiskPath.Root, maxFileSize = DiskPath.MaximumFileSize });
        disk.MapGet("/entries", (string prefix) =>
        {
            var folder = new DirectoryInfo(DiskFile(DiskPath.Validate(prefix, true)));
            if (!folder.Exists) return Error(404, "Папка не найдена.");
            return Results.Json(new
            {
                entries = folder.EnumerateFileSystemInfos().Select(entry => new
                {
                    key = prefix + entry.Name + (entry is DirectoryInfo ? "/" : ""),
                    name = entry.Name,
                    isFolder = entry is DirectoryInfo,
                    size = (entry as FileInfo)?.Length ?? 0,
                    lastModified = new DateTimeOffset(entry.LastWriteTimeUtc)
                })
            });
        });
        disk.MapPost("/folder", (NameRequest request) =>
        {
            var key = DiskPath.Validate(DiskPath.Validate(request.Prefix!, true) + DiskPath.Name(request.Name) + "/", true);
            if (Path.Exists(DiskFile(key))) return Error(409, "Имя уже занято.");
            Directory.CreateDirectory(DiskFile(key));
            return Results.Json(new { key });
        });
        disk.MapPost("/delete", (EntryRequest request) =>
        {
            var path = DiskFile(DiskPath.Validate(request.Key, request.IsFolder));
            if (request.Key == DiskPath.Root || !Path.Exists(path)) return Error(404, "Нет такого файла или папки.");
            if (request.IsFolder) Directory.Delete(path, true);
            else File.Delete(path);
            return Results.Json(new { deleted = true });
        });
        disk.MapPost("/rename", (EntryRequest request) =>
        {
            var key = DiskPath.Validate(request.Key, request.IsFolder);
            var renamed = DiskPath.Validate(key[..(key.TrimEnd('/').LastIndexOf('/') + 1)] + DiskPath.Name(request.Name!) + (request.IsFolder ? "/" : ""), request.IsFolder);
            if (key == DiskPath.Root || !Path.Exists(DiskFile(key))) return Error(404, "Нет такого файла или папки.");
            if (Path.Exists(DiskFile(renamed))) return Error(409, "Имя уже занято.");
            if (request.IsFolder) Directory.Move(DiskFile(key), DiskFile(renamed));
            else File.Move(DiskFile(key), DiskFile(renamed));
            return Results.Json(new { key = renamed });
        });
        disk.MapPost("/uploads", (NameRequest request) =>
        {
            var key = DiskPath.Validate(DiskPath.Validate(request.Prefix!, true) + DiskPath.Name(request.Name));
            if (request.Size is < 0 or > DiskPath.MaximumFileSize) return Error(413, "Файл больше 15 ГБ.");
            if (Path.Exists(DiskFile(key))) return Error(409, "Имя уже занято.");
            var id = Guid.NewGuid().ToString();
            Directory.CreateDirectory(DiskUpload(id));
            File.WriteAllText(Path.Combine(DiskUpload(id), "upload.json"), JsonSerializer.Serialize(new UploadState(key, request.Size)));
            return Results.Json(new { id, key, multipart = request.Size > PartSize, partSize = PartSize });
        });
        disk.MapPut("/uploads/{id}/part", async (string id, int number, HttpRequest request) =>
        {
            if (!Directory.Exists(DiskUpload(id))) return Error(404, "Загрузка не найдена.");
            await using (var file = File.Create(Path.Combine(DiskUpload(id), $"part-{number:D5}"))) await request.Body.CopyToAsync(file);
            var state = ReadUpload(id);
            // A file of one part is finished by that part.
            return state.Size <= PartSize ? FinishDiskUpload(id) : Results.Json(new { key = state.Key, completed = false });
        });
        disk.MapPost("/uploads/{id}/complete", (string id) => Directory.Exists(DiskUpload(id)) ? FinishDiskUpload(id) : Error(404, "Загрузка не найдена."));
        disk.MapDelete("/uploads/{id}", (string id) =>
        {
            var cancelled = Directory.Exists(DiskUpload(id));
            if (cancelled) Directory.Delete(DiskUpload(id), true);
            return new { cancelled };
        });
        disk.MapGet("/link", (string key, bool download, HttpContext context) =>
        {
            var path = DiskFile(DiskPath.Validate(key));
            if (!File.Exists(path)) return Error(404, "Файл не найден.");
            var token = NewToken();
            var expiresAt = DateTimeOffset.UtcNow.AddHours(1);
            _links[token] = (path, download, expiresAt);
            return Results.Json(new { url = $"https://{context.Request.Host.Host}:{_httpsPort}/files/{token}", expiresAt });
        });

        var paid = signedIn.MapGroup("").AddEndpointFilter(async (context, next) =>
            PaidPlan ? await next(context) : Error(402, "Облачная загрузка не входит в тариф «Бесплатный»."));
        paid.MapPost("/uploads/initiate", (InitiateRequest request) =>
        {
            if (request.SizeBytes <= 0 || request.MimeType != "video/mp4") return Error(400, "Нужен непустой MP4.");
            var uploadId = Guid.NewGuid().ToString();
            Directory.CreateDirectory(VideoUpload(uploadId));
            File.WriteAllText(Path.Combine(VideoUpload(uploadId), "upload.json"), JsonSerializer.Serialize(new UploadState(request.Filename, request.SizeBytes)));
            return Results.Json(new { uploadId, partSize = PartSize, totalParts = (request.SizeBytes + PartSize - 1) / PartSize, expiresAt = DateTimeOffset.UtcNow.AddHours(1) });
        });
        paid.MapPost("/uploads/{id}/parts", (string id, PartsRequest request, HttpContext context) => Directory.Exists(VideoUpload(id))
            ? Results.Json(new
            {
                parts = request.PartNumbers.Select(number => new { partNumber = number, url = $"{Origin(context)}/storage/{id}/{number}?signature={Sign(id, number)}" }),
                expiresIn = 3600
            })
            : Error(404, "Загрузка не найдена."));
        paid.MapPost("/uploads/{id}/complete", (string id, CompleteRequest request, HttpContext context) =>
        {
            if (!Directory.Exists(VideoUpload(id))) return Error(404, "Загрузка не найдена.");
            var parts = request.Parts.OrderBy(part => part.PartNumber).Select(part => (Path: Path.Combine(VideoUpload(id), $"part-{part.PartNumber:D5}"), part.Etag)).ToArray();
            if (parts.Any(part => !File.Exists(part.Path) || ETag(part.Path) != part.Etag)) return Error(400, "Части не совпадают с загруженными.");
            var token = NewToken()[..12];
            Directory.CreateDirectory(Path.Combine(_data, "videos"));
            if (Concatenate(parts.Select(part => part.Path), VideoFile(token)) != ReadState(VideoUpload(id)).Size)
            {
                File.Delete(VideoFile(token));
                return Error(400, "Размер видео не совпадает.");
            }
            File.WriteAllText(Path.ChangeExtension(VideoFile(token), ".json"), JsonSerializer.Serialize(new { request.Notes, request.Timecodes }));
            Directory.Delete(VideoUpload(id), true);
            return Results.Json(new { video = new { token, url = $"{Origin(context)}/v/{token}", isPublic = false } });
        });
        paid.MapPost("/api/v1/screens", async (HttpRequest request, HttpContext context) =>
        {
            var form = await request.ReadFormAsync();
            var images = form.Files.GetFiles("images");
            if (images.Count is < 1 or > 20 || images.Any(image => image.ContentType != "image/webp")) return Error(400, "Нужно от 1 до 20 изображений WebP.");
            var token = NewToken()[..12];
            var folder = Directory.CreateDirectory(Path.Combine(_data, "screens", token)).FullName;
            for (var index = 0; index < images.Count; index++)
            {
                await using var file = File.Create(Path.Combine(folder, $"{index + 1:D2}.webp"));
                await images[index].CopyToAsync(file);
            }
            await File.WriteAllTextAsync(Path.Combine(folder, "note.txt"), form["note"].ToString());
            return Results.Json(new { screen = new { token, url = $"{Origin(context)}/screen/{token}" } });
        });
    }

    private bool SignedIn(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && _accessTokens.TryGetValue(header[7..], out var access)
            && access.ExpiresAt > DateTimeOffset.UtcNow && _sessions.ContainsKey(access.Session);
    }

    private IResult Tokens(string session)
    {
        var accessToken = NewToken();
        _accessTokens[accessToken] = (session, DateTimeOffset.UtcNow.AddHours(1));
        return Results.Json(new { status = "approved", accessToken, refreshToken = session, expiresIn = 3600, user = new { id = "stub-user", nickname = "Тестовый игрок" } });
    }

    private object Subscription() => new
    {
        plan = new
        {
            id = PaidPlan ? "basic" : "free",
            name = PaidPlan ? "Основной" : "Бесплатный",
            monthlyPriceKopecks = PaidPlan ? 49_000 : 0,
            priceFrom = false,
            description = PaidPlan ? "Публикация видео и скриншотов, облачный диск" : "Запись и монтаж на компьютере",
            cloudUpload = PaidPlan,
            videoLimit = (int?)null,
            storageLimitBytes = (long?)null,
            retentionDays = (int?)null,
            timecodes = PaidPlan,
            isCustom = false,
            isConfigured = true,
            highlighted = false,
            features = Array.Empty<string>()
        },
        usage = new { videosUsed = 0, videosReserved = 0, storageUsedBytes = 0L, storageReservedBytes = 0L, videosRemaining = (int?)null, storageRemainingBytes = (long?)null },
        billing = PaidPlan ? new { endsAt = DateTimeOffset.UtcNow.AddDays(30) } : null
    };

    private object YouTubeAccess() => new { allowed = false, configured = false, paidPlan = PaidPlan, desktopPublishing = false, channel = (object?)null, monthlyLimit = 0, canPublish = false };

    private IResult FinishDiskUpload(string id)
    {
        var state = ReadUpload(id);
        var parts = Directory.GetFiles(DiskUpload(id), "part-*").Order(StringComparer.Ordinal);
        if (!Directory.Exists(Path.GetDirectoryName(DiskFile(state.Key)))) return Error(404, "Папка удалена.");
        if (Concatenate(parts, DiskFile(state.Key)) != state.Size)
        {
            File.Delete(DiskFile(state.Key));
            return Error(400, "Размер файла не совпадает.");
        }
        Directory.Delete(DiskUpload(id), true);
        return Results.Json(new { key = state.Key, completed = true });
    }

    private static long Concatenate(IEnumerable<string> parts, string target)
    {
        using var output = File.Create(target);
        foreach (var part in parts)
            using (var input = File.OpenRead(part)) input.CopyTo(output);
        return output.Length;
    }

    private UploadState ReadUpload(string id) => ReadState(DiskUpload(id));
    private static UploadState ReadState(string folder) => JsonSerializer.Deserialize<UploadState>(File.ReadAllText(Path.Combine(folder, "upload.json")))!;
    private string DiskFile(string key) => Path.Combine(_data, "disk", key.TrimEnd('/'));
    private string DiskUpload(string id) => Path.Combine(_data, "disk-uploads", Guid.Parse(id).ToString());
    private string VideoUpload(string id) => Path.Combine(_data, "video-uploads", Guid.Parse(id).ToString());
    private string VideoFile(string token) => Path.Combine(_data, "videos", Path.GetFileName(token) + ".mp4");
    private string Sign(string id, int number) => Convert.ToHexString(HMACSHA256.HashData(_signingKey, Encoding.UTF8.GetBytes($"{id}/{number}")));
    private static string ETag(string path) => $"\"{Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path))).ToLowerInvariant()}\"";
    private static string Origin(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";
    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    private static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    private static X509Certificate2 CreateCertificate(string host)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var certificate = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        // Loaded again from PFX so Kestrel gets a key it can use on every platform.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    private sealed class Device(string secret, string userCode, DateTimeOffset expiresAt)
    {
        public string Secret { get; } = secret;
        public string UserCode { get; } = userCode;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public bool Approved { get; set; }
    }

    private sealed record UploadState(string Key, long Size);
    private sealed record PollRequest(string RequestId, string DeviceSecret);
    private sealed record RefreshRequest(string RefreshToken);
    private sealed record NameRequest(string? Prefix, string Name, long Size);
    private sealed record EntryRequest(string Key, bool IsFolder, string? Name);
    private sealed record InitiateRequest(string Filename, string MimeType, long SizeBytes, double DurationSeconds, string ReportType);
    private sealed record PartsRequest(int[] PartNumbers);
    private sealed record CompletedPart(int PartNumber, string Etag);
    private sealed record Timecode(int PositionMs, string Label);
    private sealed record CompleteRequest(CompletedPart[] Parts, Timecode[] Timecodes, string Notes);
}
