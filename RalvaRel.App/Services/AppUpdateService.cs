/*
 * Wraps Velopack's UpdateManager so the app can find, download and install updates from a web
 * feed. The constructor resolves the feed URL through ResolveFeedUrl and leaves _manager null when
 * Velopack throws its locator error, as happens in a portable copy. Every query then goes through
 * CanInstallUpdates, so such a copy reports no pending or available update. Callers first get an
 * AppUpdateInfo from GetPendingUpdate or CheckForUpdatesAsync, then pass it to DownloadAsync and
 * finally to ApplyAndRestart.
 */
using Velopack;
using Velopack.Sources;

namespace RalvaRel.App.Services;

/// <summary>
/// Pairs the release to install with the plan needed to download it; a null DownloadPlan marks a
/// release that is already downloaded, which is what GetPendingUpdate produces.
/// </summary>
public sealed record AppUpdateInfo(VelopackAsset Target, UpdateInfo? DownloadPlan)
{
    public string Version => Target.Version.ToString();
    public long Size => Target.Size;
    public string ReleaseNotes => Target.NotesMarkdown ?? string.Empty;
    /// <summary>
    /// Derived only from the missing plan, so DownloadAsync skips fetching for these entries.
    /// </summary>
    public bool IsDownloaded => DownloadPlan is null;
}

public sealed class AppUpdateService
{
    private const string UpdatePath = "desktop-updates/win-x64/stable";
    private const string ProductionWebsiteUrl = "https://product-site.example";
    private const string ProductionUpdateUrl = "https://updates.product-site.example/win-x64/stable";
    private readonly UpdateManager? _manager;

    public AppUpdateService(string websiteBaseUrl)
    {
        FeedUrl = ResolveFeedUrl(websiteBaseUrl);
        try
        {
            // Port progression is switched off whenever an http or https override is in effect;
            // this repeats the same parsing of RALVAREL_UPDATE_URL that ResolveFeedUrl does.
            var isCustomFeed = Uri.TryCreate(Environment.GetEnvironmentVariable("RALVAREL_UPDATE_URL")?.Trim(), UriKind.Absolute, out var customFeed)
                && customFeed.Scheme is "http" or "https";
            var source = new SimpleWebSource(
                FeedUrl,
                new UpdateFileDownloader(allowPortProgression: !isCustomFeed),
                30);
            _manager = new UpdateManager(source, new UpdateOptions { ExplicitChannel = "win" }, null);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("VelopackLocator", StringComparison.OrdinalIgnoreCase))
        {
            // Portable development/archive copy: Velopack needs its installed context.
            _manager = null;
        }
    }

    public string FeedUrl { get; }

    /// <summary>
    /// False both when there is no manager and when Velopack reports the app as not installed.
    /// </summary>
    public bool CanInstallUpdates => _manager?.IsInstalled == true;

    public string CurrentVersion => _manager?.CurrentVersion?.ToString()
        ?? typeof(AppUpdateService).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";

    /// <summary>
    /// Returns an update already downloaded and waiting for the next explicit restart.
    /// This must not contact the update feed; it is safe to call on every application start.
    /// </summary>
    public AppUpdateInfo? GetPendingUpdate()
    {
        var target = CanInstallUpdates
            ? _manager!.UpdatePendingRestart
            : null;
        return target is null ? null : new AppUpdateInfo(target, null);
    }

    public async Task<AppUpdateInfo?> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        if (!CanInstallUpdates)
        {
            return null;
        }

        // WaitAsync only stops waiting when the token is cancelled; the check itself is started
        // without a token and keeps running.
        var result = await _manager!.CheckForUpdatesAsync().WaitAsync(cancellationToken);
        // The check result becomes the download plan, so IsDownloaded is false for these entries.
        return result is null ? null : new AppUpdateInfo(result.TargetFullRelease, result);
    }

    public Task DownloadAsync(
        AppUpdateInfo update,
        Action<int> progress,
        CancellationToken cancellationToken = default)
    {
        // An already-downloaded entry reports 100% at once, so the progress UI completes without
        // touching the manager.
        if (update.DownloadPlan is null)
        {
            progress(100);
            return Task.CompletedTask;
        }

        // Throws only when there is a plan to download but no manager.
        return (_manager ?? throw new InvalidOperationException("Обновления недоступны в portable-версии RalvaRel."))
            .DownloadUpdatesAsync(update.DownloadPlan, progress, cancellationToken);
    }

    public void ApplyAndRestart(AppUpdateInfo update)
    {
        (_manager ?? throw new InvalidOperationException("Обновления недоступны в portable-версии RalvaRel."))
            .ApplyUpdatesAndRestart(update.Target, Array.Empty<string>());
    }

    internal static string ResolveFeedUrl(string websiteBaseUrl)
    {
        var testUrl = Environment.GetEnvironmentVariable("RALVAREL_UPDATE_URL")?.Trim();
        // A valid http or https override in RALVAREL_UPDATE_URL takes precedence over the site
        // URL, with any trailing slash removed.
        if (Uri.TryCreate(testUrl, UriKind.Absolute, out var testUri)
            && testUri.Scheme is "http" or "https")
        {
            return testUri.AbsoluteUri.TrimEnd('/');
        }

        // Surrounding spaces and trailing slashes are trimmed. A base matching the production
        // site, ignoring case, maps to the fixed production feed; any other base gets "/" and
        // UpdatePath appended.
        var site = websiteBaseUrl.Trim().TrimEnd('/');
        return string.Equals(site, ProductionWebsiteUrl, StringComparison.OrdinalIgnoreCase)
            ? ProductionUpdateUrl
            : $"{site}/{UpdatePath}";
    }
}
