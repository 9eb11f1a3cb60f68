using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using RalvaRel.App.Infrastructure;
using RalvaRel.App.Views;
using RalvaRel.Core.Models;

namespace RalvaRel.App.Services;

public sealed record RalvaRelUser(string Id, string? Nickname);

/// <summary>
/// The desktop session with the RalvaRel site: device-code sign-in, a refresh token kept on disk
/// between runs, short-lived access tokens for API calls and the last plan fetched. Events may
/// fire off the UI thread.
/// </summary>
public sealed class AuthenticationService : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly string _sessionPath;
    private StoredSession? _session;
    private string? _accessToken;
    private DateTimeOffset _accessTokenExpiresAt;

    public AuthenticationService(string websiteBaseUrl, string? sessionPath = null)
    {
        WebsiteBaseUrl = websiteBaseUrl.Trim().TrimEnd('/');
        _sessionPath = sessionPath ?? Path.Combine(AppPaths.Root, "session.json");
        var handler = HttpTransport.CreateHandler();
        handler.ConnectTimeout = TimeSpan.FromSeconds(15);
        // Disk parts and screenshot batches go through here, so the limit is generous; callers
        // pass their own tighter tokens where they need them.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
    }

    public string WebsiteBaseUrl { get; }
    public bool IsAuthenticated => _session is not null;
    public RalvaRelUser? CurrentUser => _session?.User;
    public RalvaRelSubscriptionState? CurrentSubscription { get; private set; }
    public event EventHandler? SubscriptionChanged;
    public event EventHandler<bool>? AuthenticationStateChanged;

    /// <summary>
    /// Signs in with the session saved by an earlier run. A site that cannot answer leaves the
    /// saved session for the next try; a refused one deletes it.
    /// </summary>
    public async Task<bool> TryRestoreAsync(CancellationToken cancellationToken)
    {
        if (_session is not null) return true;
        StoredSession? stored;
        try { stored = JsonSerializer.Deserialize<StoredSession>(await File.ReadAllTextAsync(_sessionPath, cancellationToken), Json); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return false; }
        if (stored?.RefreshToken is null || stored.User is null) return false;
        try { return await RefreshAccessTokenAsync(stored, cancellationToken); }
        catch (Exception exception) when (exception is HttpRequestException or RalvaRelApiException or JsonException) { return false; }
    }

    public async Task<DeviceAuthorization> BeginDeviceAuthorizationAsync(CancellationToken cancellationToken)
    {
        var installationId = InstallationIdentityVault.LoadOrCreate().InstallationId;
        using var response = await _http.PostAsJsonAsync(WebsiteBaseUrl + "/api/v1/desktop/auth/device", new { installationId }, Json, cancellationToken);
        return await ReadRequiredAsync<DeviceAuthorization>(response, cancellationToken) with { InstallationId = installationId };
    }

    /// <summary>
    /// False while the code waits for approval on the site; true once approved, with the plan
    /// fetched (left unknown when the site cannot answer). An expired or denied code throws
    /// AuthenticationRequiredException.
    /// </summary>
    public async Task<bool> PollDeviceAuthorizationAsync(DeviceAuthorization authorization, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(WebsiteBaseUrl + "/api/v1/desktop/auth/device/poll",
            new { authorization.RequestId, authorization.DeviceSecret, authorization.InstallationId }, Json, cancellationToken);
        var result = await ReadRequiredAsync<TokenResponse>(response, cancellationToken);
        if (result.Status == "pending") return false;
        if (result is not { Status: "approved", RefreshToken: not null, User: not null })
            throw new AuthenticationRequiredException(result.Status == "denied"
                ? "Вход отклонён на сайте RalvaRel."
                : "Код подключения истёк. Нажмите «Повторить».");
        SetSession(new StoredSession(result.RefreshToken, result.User), result);
        try { await RefreshSubscriptionAsync(cancellationToken); }
        catch (Exception exception) when (exception is HttpRequestException or RalvaRelApiException or JsonException) { }
        return true;
    }

    /// <summary>
    /// Shows the sign-in window when signed out; throws AuthenticationRequiredException when the
    /// user closes it without signing in.
    /// </summary>
    public Task EnsureInteractiveAuthenticationAsync(Window? owner)
    {
        if (IsAuthenticated) return Task.CompletedTask;
        var window = new AuthWindow(this) { Owner = owner };
        return window.ShowDialog() == true && IsAuthenticated
            ? Task.CompletedTask
            : Task.FromException(new AuthenticationRequiredException("Войдите в аккаунт RalvaRel, чтобы продолжить."));
    }

    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        var session = _session;
        if (session is null) return;
        try
        {
            using var response = await _http.PostAsJsonAsync(WebsiteBaseUrl + "/api/v1/desktop/auth/logout", new { refreshToken = session.RefreshToken }, Json, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException
            || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Signing out of this computer must not depend on the site being reachable; a
            // connect timeout comes as a cancellation.
        }
        SignOutLocally();
    }

    public async Task<RalvaRelSubscriptionState> RefreshSubscriptionAsync(CancellationToken cancellationToken, string? baseUrl = null)
    {
        using var response = await SendAuthorizedAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/v1/subscription"), cancellationToken, baseUrl);
        var subscription = await ReadRequiredAsync<RalvaRelSubscriptionState>(response, cancellationToken);
        CurrentSubscription = subscription;
        SubscriptionChanged?.Invoke(this, EventArgs.Empty);
        return subscription;
    }

    /// <summary>
    /// Asks the site to open a YouTube publication for the next upload; CanPublish is false when
    /// the plan or the monthly limit does not cover it.
    /// </summary>
    public async Task<YouTubePublicationAccess> CreateYouTubePublicationAsync(CancellationToken cancellationToken, string baseUrl)
    {
        using var response = await SendAuthorizedAsync(() => new HttpRequestMessage(HttpMethod.Post, "api/v1/youtube/publications"), cancellationToken, baseUrl);
        return await ReadRequiredAsync<YouTubePublicationAccess>(response, cancellationToken);
    }

    /// <summary>
    /// Sends a request with the session's access token. Relative paths resolve against origin, or
    /// the site when none is given. A 401 refreshes the token and builds the request once more
    /// through the factory. Other failures come back as the response; no session throws
    /// AuthenticationRequiredException.
    /// </summary>
    public async Task<HttpResponseMessage> SendAuthorizedAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken,
        string? origin = null)
    {
        string? rejected = null;
        while (true)
        {
            var token = await GetAccessTokenAsync(rejected, cancellationToken);
            using var request = requestFactory();
            if (request.RequestUri is { IsAbsoluteUri: false } relative)
                request.RequestUri = new Uri(new Uri((origin ?? WebsiteBaseUrl).TrimEnd('/') + "/"), relative.OriginalString.TrimStart('/'));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await _http.SendAsync(request, cancellationToken);
            if (response.StatusCode != HttpStatusCode.Unauthorized || rejected is not null) return response;
            response.Dispose();
            rejected = token;
        }
    }

    /// <summary>
    /// Throws RalvaRelApiException with the site's message for a non-2xx status; otherwise reads
    /// the camelCase JSON body, which must not be empty.
    /// </summary>
    public static async Task<T> ReadRequiredAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            string? message = null;
            try { message = (await response.Content.ReadFromJsonAsync<ErrorResponse>(Json, cancellationToken))?.Message; }
            catch (Exception exception) when (exception is JsonException or NotSupportedException) { }
            throw new RalvaRelApiException(response.StatusCode, string.IsNullOrWhiteSpace(message)
                ? $"Сайт RalvaRel ответил ошибкой {(int)response.StatusCode}."
                : message);
        }
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
            ?? throw new JsonException("Сайт RalvaRel вернул пустой ответ.");
    }

    public void Dispose()
    {
        _http.Dispose();
        _refreshGate.Dispose();
    }

    /// <summary>
    /// Refreshes the access token when there is none, it is about to expire or the site has just
    /// rejected it; a request that raced with another refresh reuses that one's token.
    /// </summary>
    private async Task<string> GetAccessTokenAsync(string? rejected, CancellationToken cancellationToken)
    {
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            var session = _session ?? throw new AuthenticationRequiredException("Войдите в аккаунт RalvaRel.");
            if ((_accessToken is null || _accessToken == rejected || DateTimeOffset.UtcNow >= _accessTokenExpiresAt)
                && !await RefreshAccessTokenAsync(session, cancellationToken))
                throw new AuthenticationRequiredException("Сессия RalvaRel завершена. Войдите снова.");
            return _accessToken!;
        }
        finally { _refreshGate.Release(); }
    }

    /// <summary>
    /// Exchanges the refresh token for an access token. A refresh token the site refuses ends the
    /// session here and on disk.
    /// </summary>
    private async Task<bool> RefreshAccessTokenAsync(StoredSession session, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(WebsiteBaseUrl + "/api/v1/desktop/auth/refresh", new { refreshToken = session.RefreshToken }, Json, cancellationToken);
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            SignOutLocally();
            return false;
        }
        var tokens = await ReadRequiredAsync<TokenResponse>(response, cancellationToken);
        SetSession(new StoredSession(tokens.RefreshToken ?? session.RefreshToken, tokens.User ?? session.User), tokens);
        return true;
    }

    private void SetSession(StoredSession session, TokenResponse tokens)
    {
        var previous = _session;
        _accessToken = tokens.AccessToken;
        // Renewed 30 seconds early so a request never leaves with a token about to expire.
        _accessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(tokens.ExpiresIn - 30);
        _session = session;
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
        File.WriteAllText(_sessionPath + ".tmp", JsonSerializer.Serialize(session, Json));
        File.Move(_sessionPath + ".tmp", _sessionPath, true);
        if (previous?.User.Id == session.User.Id) return;
        // Another account's plan must not show for this one.
        CurrentSubscription = null;
        AuthenticationStateChanged?.Invoke(this, true);
        SubscriptionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SignOutLocally()
    {
        var wasSignedIn = _session is not null;
        _session = null;
        _accessToken = null;
        CurrentSubscription = null;
        File.Delete(_sessionPath);
        if (!wasSignedIn) return;
        AuthenticationStateChanged?.Invoke(this, false);
        SubscriptionChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed record StoredSession(string RefreshToken, RalvaRelUser User);
    private sealed record TokenResponse(string? Status, string? AccessToken, string? RefreshToken, int ExpiresIn, RalvaRelUser? User);
    private sealed record ErrorResponse(string? Message);
}
