/*
 * Signs the user in when the window opens. It first tries to restore a session, otherwise it
 * starts a device authorization, shows the user code and polls until the code is approved or
 * expires. One cancellation source spans the window's life: cancel, skip and closing before
 * success all trigger it, and every await step checks it before touching the UI or the dialog
 * result. On expiry or a connection failure, the authorization is cleared and the open-site button
 * becomes a retry that starts the flow again.
 */
using RalvaRel.App.Infrastructure;
using RalvaRel.App.Services;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace RalvaRel.App.Views;

public partial class AuthWindow
{
    private readonly AuthenticationService _authentication;
    private readonly bool _tryRestoreOnOpen;
    private readonly bool _allowSkipSignIn;
    /// <summary>
    /// Never reset, so once it is cancelled BeginAsync will not start again.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _lifetime = new();
    private DeviceAuthorization? _authorization;
    /// <summary>
    /// Set on success. It stops closing from cancelling and makes skip a no-op.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Guards against overlapping starts, for example a retry click while a start is still running.
    /// </summary>
    private bool _opening;

    public AuthWindow(AuthenticationService authentication, bool tryRestoreOnOpen = true, bool allowSkipSignIn = false)
    {
        InitializeComponent();
        WindowWorkArea.Attach(this);
        _authentication = authentication;
        _tryRestoreOnOpen = tryRestoreOnOpen;
        _allowSkipSignIn = allowSkipSignIn;
        if (allowSkipSignIn)
        {
            SkipSignInButton.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Collapsed;
            AuthDescription.Text = "Запись, скриншоты и редактор работают без входа. Аккаунт нужен для публикации на сайте.";
            SignInHint.Text = "Войти можно позже в разделе «Аккаунт».";
        }
    }

    public bool SignInDeferred { get; private set; }

    private async void OnLoaded(object sender, RoutedEventArgs e) => await BeginAsync();

    private async Task BeginAsync()
    {
        if (_opening || _lifetime.IsCancellationRequested) return;
        _opening = true;
        OpenSiteButton.IsEnabled = false;
        WaitingProgress.Visibility = Visibility.Visible;
        CodeText.Text = "ПОЛУЧАЕМ…";
        StatusText.Text = "Связываемся с сайтом RalvaRel…";
        try
        {
            if (_tryRestoreOnOpen && await _authentication.TryRestoreAsync(_lifetime.Token))
            {
                // A cancellation that arrived during the await ends here, so the dialog result is
                // not set on a window being closed.
                _lifetime.Token.ThrowIfCancellationRequested();
                _completed = true;
                DialogResult = true;
                return;
            }
            _authorization = await _authentication.BeginDeviceAuthorizationAsync(_lifetime.Token);
            _lifetime.Token.ThrowIfCancellationRequested();
            CodeText.Text = _authorization.UserCode;
            StatusText.Text = "Откройте сайт, войдите и подтвердите этот код.";
            OpenSiteButton.IsEnabled = true;
            await PollAsync(_authorization);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        catch (AuthenticationRequiredException ex)
        {
            if (_lifetime.IsCancellationRequested) return;
            CodeText.Text = "КОД ИСТЁК";
            StatusText.Text = ex.Message;
            WaitingProgress.Visibility = Visibility.Collapsed;
            OpenSiteButton.Content = "Повторить";
            OpenSiteButton.IsEnabled = true;
            _authorization = null;
        }
        catch (Exception ex)
        {
            if (_lifetime.IsCancellationRequested) return;
            ErrorReportService.Report("view-auth", ex);
            CodeText.Text = "НЕТ СВЯЗИ";
            // Transport failures and timeouts get a connectivity hint. Any other error shows its
            // own message.
            StatusText.Text = ex is HttpRequestException or TaskCanceledException
                ? "Приложение не смогло связаться с RalvaRel через доступные адреса. Проверьте доступ RalvaRel.exe через VPN или брандмауэр."
                : ex.Message;
            WaitingProgress.Visibility = Visibility.Collapsed;
            OpenSiteButton.Content = "Повторить";
            OpenSiteButton.IsEnabled = true;
            _authorization = null;
        }
        finally { _opening = false; }
    }

    private async Task PollAsync(DeviceAuthorization authorization)
    {
        // The server's poll interval is clamped to 2–10 seconds: 1 becomes 2, 30 becomes 10, 5
        // stays 5. The delay throws at once if the window is cancelled.
        while (!_lifetime.IsCancellationRequested && DateTimeOffset.UtcNow < authorization.ExpiresAt)
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(authorization.PollInterval, 2, 10)), _lifetime.Token);
            if (await _authentication.PollDeviceAuthorizationAsync(authorization, _lifetime.Token))
            {
                _lifetime.Token.ThrowIfCancellationRequested();
                _completed = true;
                WaitingProgress.Visibility = Visibility.Collapsed;
                StatusText.Text = $"Выполнен вход: {_authentication.CurrentUser?.Nickname}";
                DialogResult = true;
                return;
            }
        }
        // A loop ended by cancellation throws here. A loop ended by expiry reports the code as
        // expired.
        _lifetime.Token.ThrowIfCancellationRequested();
        throw new AuthenticationRequiredException("Код подключения истёк. Нажмите «Повторить».");
    }

    private async void OpenSite(object sender, RoutedEventArgs e)
    {
        // With no active authorization this button acts as retry, restoring its label and
        // restarting the flow.
        if (_authorization is null)
        {
            OpenSiteButton.Content = "Открыть сайт";
            await BeginAsync();
            return;
        }
        // Shell execution opens the verification address in the default browser.
        Process.Start(new ProcessStartInfo(_authorization.VerificationUrl) { UseShellExecute = true });
        StatusText.Text = "Ожидаем подтверждение в браузере…";
    }

    private void SkipSignIn(object sender, RoutedEventArgs e)
    {
        // Ignored unless skipping is allowed, and ignored after sign-in has already completed.
        if (!_allowSkipSignIn || _completed) return;
        SignInDeferred = true;
        _lifetime.Cancel();
        DialogResult = false;
    }
    private void Cancel(object sender, RoutedEventArgs e) { _lifetime.Cancel(); DialogResult = false; }
    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e) { if (!_completed) _lifetime.Cancel(); }
}
