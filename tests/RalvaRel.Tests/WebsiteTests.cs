/*
 * Drives the app's sign-in, disk, video, screenshot and error-report clients against a local
 * WebsiteStub, which each test starts with its data in a temporary folder. InitializeAsync starts
 * the stub and builds an AuthenticationService from the resolved address, keeping the session in a
 * file that later clients in a test can reopen through SessionPath. Most tests first complete the
 * device flow in SignInAsync, then set the stub's PaidPlan to move from refused to allowed paths.
 * A module initializer moves per-user app data to a temporary folder before any test runs.
 */
using System.Net;
using System.Runtime.CompilerServices;
using RalvaRel.App.Services;
using RalvaRel.Core.Models;
using RalvaRel.Core.Services;
using RalvaRel.Stubs;

namespace RalvaRel.Tests;

internal static class UserFolders
{
    /// <summary>
    /// The installation identity and the error queue live under LocalApplicationData, which on
    /// Linux follows XDG_DATA_HOME: the tests point it at a temporary folder, not the user's home.
    /// </summary>
    [ModuleInitializer]
    internal static void Redirect()
    {
        var root = Directory.CreateTempSubdirectory("ralvarel-user-").FullName;
        // Set before any test code runs, so every later lookup in this process resolves into the
        // temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        // Removed at process exit; an IOException leaves the folder behind rather than failing
        // shutdown.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch (IOException) { } };
    }
}

/// <summary>
/// Sign-in, the disk, video and screenshot publishing and error reports through the app's own
/// website classes, against the website stand-in on 127.0.0.1.
/// </summary>
public sealed class WebsiteTests : IAsyncLifetime
{
    /// <summary>
    /// Per test instance; the stub's data and the session file live here.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ralvarel-website-").FullName;
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private WebsiteStub _site = null!;
    private AuthenticationService _authentication = null!;

    /// <summary>
    /// Shared by the first client and any client created later in a test, which is how restoring a
    /// session is exercised.
    /// </summary>
    private string SessionPath => Path.Combine(_folder, "session.json");

    public async Task InitializeAsync()
    {
        _site = await WebsiteStub.StartAsync(0, null, Path.Combine(_folder, "site"));
        // As the app does at start: the configured site passes the resolver, then signs in.
        _authentication = new AuthenticationService(await WebsiteEndpointResolver.ResolveAsync(_site.BaseUrl + "/ ", default), SessionPath);
    }

    public async Task DisposeAsync()
    {
        _authentication.Dispose();
        await _site.DisposeAsync();
        // The recursive delete removes the stub's data and the session file.
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task DeviceSignInIsRestoredAndEndsWhenTheSiteDropsTheSession()
    {
        // The resolver got the address with a trailing slash and space, yet the client holds the
        // plain base URL, so both are trimmed.
        Assert.Equal(_site.BaseUrl, _authentication.WebsiteBaseUrl);
        var states = new List<bool>();
        _authentication.AuthenticationStateChanged += (_, signedIn) => states.Add(signedIn);
        await SignInAsync(_authentication);
        // One completed device flow raises exactly one change, to signed in.
        Assert.Equal([true], states);
        Assert.Equal("stub-user", _authentication.CurrentUser?.Id);
        // PaidPlan starts unset, so cloud upload is off.
        Assert.False(_authentication.CurrentSubscription?.Plan.CloudUpload);

        // A second client reading the same session file behaves like the app starting again.
        using var restored = new AuthenticationService(_site.BaseUrl, SessionPath);
        Assert.True(await restored.TryRestoreAsync(default));
        Assert.Equal(_authentication.CurrentUser, restored.CurrentUser);
        Assert.False((await restored.RefreshSubscriptionAsync(default)).Plan.CloudUpload);

        // Signing out elsewhere ends the session on the site: the restored copy's next call gets a
        // 401, its refresh is refused, and it is signed out too.
        await _authentication.LogoutAsync(default);
        // Logout raises the change to false on the first client only; the restored one learns of
        // it on its next call.
        Assert.Equal([true, false], states);
        await Assert.ThrowsAsync<AuthenticationRequiredException>(() => restored.RefreshSubscriptionAsync(default));
        Assert.False(restored.IsAuthenticated);
        using var later = new AuthenticationService(_site.BaseUrl, SessionPath);
        // After both sign-outs a new client finds nothing to restore in the shared file.
        Assert.False(await later.TryRestoreAsync(default));
    }

    [Fact]
    public async Task ExpiredDeviceCodeAsksToSignInAgain()
    {
        // A separate stub in its own folder; the one from InitializeAsync takes no part in this
        // test.
        await using var site = await WebsiteStub.StartAsync(0, null, Path.Combine(_folder, "expired"), TimeSpan.Zero);
        using var authentication = new AuthenticationService(site.BaseUrl, SessionPath);
        var authorization = await authentication.BeginDeviceAuthorizationAsync(default);
        // Here polling throws, unlike the still-pending poll in SignInAsync, which returns false.
        await Assert.ThrowsAsync<AuthenticationRequiredException>(() => authentication.PollDeviceAuthorizationAsync(authorization, default));
        Assert.False(authentication.IsAuthenticated);
    }

    [Fact]
    public async Task DiskKeepsFoldersAndMultipartUploads()
    {
        await SignInAsync(_authentication);
        var disk = new DiskService(_authentication);
        // The disk belongs to the paid plan: the site refuses it until the test pays.
        Assert.False((await disk.AccessAsync(default)).Allowed);
        _site.PaidPlan = true;
        // Once paid, access reports the BB/ root and DiskPath's size limit.
        Assert.Equal(new DiskAccess(true, "BB/", DiskPath.MaximumFileSize), await disk.AccessAsync(default));

        await disk.CreateFolderAsync("BB/", "Клипы", default);
        var folder = Assert.Single(await disk.ListAsync("BB/", default));
        // Folder keys end with a slash.
        Assert.Equal(("BB/Клипы/", true), (folder.Key, folder.IsFolder));
        var file = Path.Combine(_folder, "match.bin");
        // 2,500,000 bytes over 1 MiB parts of 1,048,576 give two full parts and one of 402,848.
        var bytes = RandomBytes(2_500_000);
        await File.WriteAllBytesAsync(file, bytes);
        var progress = new Recorder<DiskProgress>();
        Assert.Equal("BB/Клипы/match.bin", await disk.UploadAsync(folder.Key, file, progress, default));
        // Three parts of at most 1 MiB, reported as they go, then the finishing step.
        Assert.Contains(progress.Items, item => item.Sent is > 1_048_576 and < 2_097_152);
        // The last report carries the full size as both sent and total, with the finished flag
        // set.
        Assert.Equal(new DiskProgress("match.bin", bytes.Length, bytes.Length, true), progress.Items[^1]);

        var uploaded = Assert.Single(await disk.ListAsync(folder.Key, default));
        Assert.Equal(bytes.Length, uploaded.Size);
        await disk.RenameAsync(uploaded, "final.bin", default);
        var renamed = Assert.Single(await disk.ListAsync(folder.Key, default));
        Assert.Equal("BB/Клипы/final.bin", renamed.Key);
        var link = await disk.LinkAsync(renamed, true, default);
        // This client accepts any certificate, unlike the plain clients elsewhere; the downloaded
        // bytes must equal the upload exactly.
        using (var browser = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }))
            Assert.Equal(bytes, await browser.GetByteArrayAsync(link.Url));

        // Names DiskPath refuses never reach the site.
        await Assert.ThrowsAsync<ArgumentException>(() => disk.CreateFolderAsync("BB/", "../up", default));
        await Assert.ThrowsAsync<ArgumentException>(() => disk.ListAsync("BB/../", default));
        // Deleting the folder removes its uploaded file too, leaving BB/ empty.
        await disk.DeleteAsync(folder, default);
        Assert.Empty(await disk.ListAsync("BB/", default));
    }

    [Fact]
    public async Task VideoIsRefusedWhileUnpaidAndPublishedAfterPayment()
    {
        await SignInAsync(_authentication);
        var uploader = new WebsiteUploadService(_authentication);
        var video = Path.Combine(_folder, "clip.mp4");
        var bytes = RandomBytes(2_200_000);
        await File.WriteAllBytesAsync(video, bytes);
        // A non-null restriction means uploading is refused; unpaid, one is expected.
        Assert.NotNull(SubscriptionPolicy.GetUploadRestriction(await uploader.RefreshSubscriptionForUploadAsync()));
        var refused = await Assert.ThrowsAsync<RalvaRelApiException>(() =>
            uploader.UploadAsync(video, TimeSpan.FromSeconds(40), WebsiteReportType.Forum, [], ""));
        // The site answers 402.
        Assert.Equal(HttpStatusCode.PaymentRequired, refused.StatusCode);

        _site.PaidPlan = true;
        // After payment, no restriction applies even for this file's size.
        Assert.Null(SubscriptionPolicy.GetUploadRestriction(await uploader.RefreshSubscriptionForUploadAsync(), bytes.Length, true));
        var progress = new Recorder<WebsiteUploadProgress>();
        var result = await uploader.UploadAsync(video, TimeSpan.FromSeconds(40), WebsiteReportType.InGame,
            [new WebsiteTimecode(1_500, "Начало")], " Заметка ", progress);
        // The published video is not public.
        Assert.Equal((_site.BaseUrl, false), (result.WebsiteBaseUrl, result.IsPublic));
        // A percent strictly between 0 and 99 shows that progress is reported mid-upload, not only
        // at the start and end.
        Assert.Contains(progress.Items, item => item.Percent is > 0 and < 99);
        using var browser = new HttpClient();
        // The returned URL serves exactly the uploaded bytes.
        Assert.Equal(bytes, await browser.GetByteArrayAsync(result.Url));
        // YouTube publishing is never open on the stand-in, so the YouTube route stops before any upload.
        await Assert.ThrowsAsync<RalvaRelApiException>(() =>
            uploader.UploadAsync(video, TimeSpan.FromSeconds(40), WebsiteReportType.Forum, [], "", forYouTube: true));
    }

    [Fact]
    public async Task ScreenshotsArePublishedAsLosslessWebp()
    {
        // MediaTests links Debian's FFmpeg in as tools/ffmpeg.exe.
        RuntimeHelpers.RunClassConstructor(typeof(MediaTests).TypeHandle);
        var ffmpeg = new FfmpegService();
        // Each PNG's file name is the lavfi source that draws it, read back below with
        // GetFileNameWithoutExtension.
        var shots = new[] { "testsrc", "smptebars" }.Select(pattern => Path.Combine(_folder, pattern + ".png")).ToArray();
        foreach (var shot in shots)
            Assert.True((await ffmpeg.RunAsync(["-loglevel", "error", "-f", "lavfi", "-i", Path.GetFileNameWithoutExtension(shot) + "=size=320x180", "-frames:v", "1", shot])).Success);
        await SignInAsync(_authentication);
        _site.PaidPlan = true;
        var progress = new Recorder<ScreenshotUploadProgress>();

        var result = await new ScreenshotWebsiteUploadService(_authentication).UploadAsync(shots, "Два снимка", progress);

        Assert.Equal("https://screenshare.example/screen/" + result.Token, result.Url);
        // The final report is the finishing phase at 100 %, with the sent bytes equal to the
        // total.
        Assert.Equal(new ScreenshotUploadProgress(ScreenshotUploadPhase.Finalizing, 100, "Скриншоты опубликованы",
            progress.Items[^1].TotalBytes, progress.Items[^1].TotalBytes), progress.Items[^1]);
        // The stub stores each published set under its token, one .webp per screenshot, beside the
        // note.
        var stored = Directory.GetFiles(Path.Combine(_site.DataFolder, "screens", result.Token), "*.webp").Order().ToArray();
        Assert.Equal(2, stored.Length);
        // RIFF....WEBPVP8L: a lossless WebP bitstream.
        Assert.All(stored, file => Assert.Equal("WEBPVP8L", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(file), 8, 8)));
        // The note is stored exactly as given.
        Assert.Equal("Два снимка", File.ReadAllText(Path.Combine(_site.DataFolder, "screens", result.Token, "note.txt")));
    }

    [Fact]
    public async Task QueuedErrorReportIsFlushedToTheSite()
    {
        // Twelve hex characters of a new GUID let this report be found among others in the shared
        // queue and the stub's folder.
        var marker = Guid.NewGuid().ToString("N")[..12];
        // The message carries a bearer token and an email address, so the masking can be checked.
        ErrorReportService.Report("tests-" + marker, new InvalidOperationException("Bearer abc.def failed for player@example.com"));
        var errors = Path.Combine(_site.DataFolder, "errors");
        string? sent = null;
        // Configure flushes the queue; it is repeated because a flush already under way absorbs
        // the next one.
        for (var attempt = 0; attempt < 20 && sent is null; attempt++)
        {
            ErrorReportService.Configure(_site.BaseUrl);
            await Task.Delay(500);
            // Only a stored report containing this run's marker counts.
            sent = Directory.Exists(errors) ? Directory.GetFiles(errors).Select(File.ReadAllText).FirstOrDefault(text => text.Contains(marker)) : null;
        }
        Assert.NotNull(sent);
        // Secrets and addresses are masked before the report leaves the computer.
        Assert.Contains("Bearer [redacted] failed for [email]", sent);
    }

    /// <summary>
    /// Runs the whole device flow: begin, poll once while pending, confirm through a GET on the
    /// verification URL, then poll again, which must succeed.
    /// </summary>
    private static async Task SignInAsync(AuthenticationService authentication)
    {
        var authorization = await authentication.BeginDeviceAuthorizationAsync(default);
        Assert.False(await authentication.PollDeviceAuthorizationAsync(authorization, default));
        // The user opens the verification page and confirms the code there.
        using (var browser = new HttpClient())
            (await browser.GetAsync(authorization.VerificationUrl)).EnsureSuccessStatusCode();
        Assert.True(await authentication.PollDeviceAuthorizationAsync(authorization, default));
    }

    /// <summary>
    /// Random contents mean an upload that drops or reorders parts cannot pass the byte
    /// comparisons.
    /// </summary>
    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        Random.Shared.NextBytes(bytes);
        return bytes;
    }

    /// <summary>Records reports at once, unlike Progress, which posts them later.</summary>
    private sealed class Recorder<T> : IProgress<T>
    {
        public List<T> Items { get; } = [];
        /// <summary>
        /// Locked because reports may arrive from several threads.
        /// </summary>
        public void Report(T value) { lock (Items) Items.Add(value); }
    }
}
