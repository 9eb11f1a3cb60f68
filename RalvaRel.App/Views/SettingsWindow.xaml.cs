/*
 * Hosts a SettingsView in a dialog window and turns the view's save, discard and back events into
 * the dialog result. Each path that closes the window stops the microphone preview first. Back
 * with unsaved changes asks whether to save. Callers read the edited settings through Settings
 * after the dialog returns.
 */
using System.Windows;
using RalvaRel.App.Infrastructure;
using RalvaRel.App.Services;
using RalvaRel.Core.Models;

namespace RalvaRel.App.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsView _settingsView;

    public SettingsWindow(AppSettings settings, FfmpegService ffmpeg, AuthenticationService? authentication = null)
    {
        InitializeComponent();
        WindowWorkArea.Attach(this);
        _settingsView = new SettingsView(settings, ffmpeg, authentication, null);
        _settingsView.Saved += OnSaved;
        _settingsView.BackRequested += OnBackRequested;
        _settingsView.DiscardRequested += OnDiscardRequested;
        SettingsHost.Content = _settingsView;
    }

    public AppSettings Settings => _settingsView.Settings;

    internal SettingsView ContentView => _settingsView;

    private async void OnSaved(object? sender, EventArgs e)
    {
        await _settingsView.StopMicrophonePreviewAsync();
        // Setting DialogResult closes a window shown with ShowDialog, so the preview is awaited
        // first and not left running after close.
        DialogResult = true;
    }

    private async void OnDiscardRequested(object? sender, EventArgs e)
    {
        await _settingsView.StopMicrophonePreviewAsync();
        DialogResult = false;
    }

    private async void OnBackRequested(object? sender, EventArgs e)
    {
        if (!_settingsView.HasUnsavedChanges)
        {
            await _settingsView.StopMicrophonePreviewAsync();
            DialogResult = false;
            return;
        }

        var result = MessageBox.Show(
            this,
            "Сохранить изменения?",
            "Настройки RalvaRel",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // DialogResult is left unset here, so this branch keeps the window open; closing is
            // left to the Saved handler.
            _settingsView.TryCommit();
            return;
        }

        // Cancel matches neither branch, so the window stays open and the edits are kept.
        if (result == MessageBoxResult.No)
        {
            await _settingsView.StopMicrophonePreviewAsync();
            DialogResult = false;
        }
    }
}
