/*
 * Lets the user pick one new audio source, either an application that is playing sound or a
 * microphone, and set its volume and target track. Sources already in the existing list are
 * hidden, and at most 16 of each kind are allowed. Switching kind, changing the microphone and
 * closing all go through StopMicrophoneAsync, so a running microphone preview and its level meter
 * are shut down before the dialog changes state. On confirm, TryAccept builds a route from the
 * current kind and selection, passes it through the wrap function and stores the result in Source.
 */
using RalvaRel.App.Services;
using RalvaRel.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace RalvaRel.App.Views;

internal sealed class AudioSourceDialog : AudioSettingsDialog
{
    /// <summary>
    /// Sources that are already configured. They are hidden from both lists by key and counted per
    /// kind against the 16 limit.
    /// </summary>
    private readonly IReadOnlyList<AudioRoutingSource> _existing;
    private readonly Func<object, AudioRoutingSource> _wrap;
    private readonly Func<IReadOnlyList<AudioApplicationWindow>> _listApplications;
    private readonly Func<IReadOnlyList<AudioEndpoint>> _listMicrophones;
    private readonly RoutedEventHandler _preview;
    private readonly Func<Task>? _stopPreview;
    private readonly ListBox _applications;
    private readonly ComboBox _microphones;
    private readonly TextBox _search;
    private readonly StackPanel _applicationPanel;
    private readonly StackPanel _microphonePanel;
    private readonly TextBlock _empty, _error;
    private readonly Slider _volume;
    private readonly ComboBox _target;
    /// <summary>
    /// Set when the caller fixed the track. It overrides whatever the track combo box holds.
    /// </summary>
    private readonly int? _fixedNumber;
    private readonly Button _listen;
    private readonly ProgressBar _level;
    private readonly System.Windows.Threading.DispatcherTimer _meter;
    private readonly Func<double>? _previewLevel;
    /// <summary>
    /// The microphone route being previewed, or null when no preview is running.
    /// StopMicrophoneAsync clears it.
    /// </summary>
    private MicrophoneAudioRoute? _previewRoute;
    /// <summary>
    /// The kind currently shown: true for microphone, false for application.
    /// </summary>
    private bool _microphoneSelected;
    internal AudioRoutingSource? Source { get; private set; }
    /// <summary>
    /// A fixed number wins. Otherwise the selected combo entry's Number is used, with 1 as the
    /// fallback. For example, with no fixed number, tracks 1 and 2 and nextFreeTrack 3, the first
    /// entry is selected and the result is 1.
    /// </summary>
    internal int TargetTrackNumber =>
        _fixedNumber ?? ((_target?.SelectedItem as TrackTarget)?.Number ?? 1);

    /// <summary>
    /// With a number the source goes to that track; without one the dialog offers the existing
    /// tracks and the next free one.
    /// </summary>
    internal AudioSourceDialog(IReadOnlyList<AudioRoutingSource> existing, IReadOnlyList<AudioTrackDefinition> tracks,
        int? number, string? name, int nextFreeTrack, Func<object, AudioRoutingSource> wrap, RoutedEventHandler preview,
        Func<Task>? stopPreview, Func<double>? previewLevel)
        : base(name is null ? "Добавить источник" : $"Источник для «{name}»", "Добавить")
    {
        _existing = existing;
        _wrap = wrap;
        _listApplications = AudioApplicationWindow.List;
        _listMicrophones = AudioEndpointService.ListCaptureDevices;
        _preview = preview;
        _stopPreview = stopPreview;
        _previewLevel = previewLevel;
        _fixedNumber = number;

        StackPanel kinds = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        RadioButton application = new() { Content = "Приложение", GroupName = "kind", IsChecked = true, Foreground = Brush("#F0F3EE"), Margin = new Thickness(0, 0, 18, 0) };
        RadioButton microphone = new() { Content = "Микрофон", GroupName = "kind", Foreground = Brush("#F0F3EE") };
        kinds.Children.Add(application);
        kinds.Children.Add(microphone);
        Body.Children.Add(kinds);

        _applicationPanel = new StackPanel();
        _applicationPanel.Children.Add(Text("Приложения со звуком", 14, true));
        _search = Input(string.Empty);
        AutomationProperties.SetName(_search, "Поиск приложения");
        _applicationPanel.Children.Add(_search);
        _applications = new ListBox
        {
            Height = 200,
            DisplayMemberPath = nameof(AudioApplicationWindow.DisplayName),
            Background = Brush("#101411"),
            Foreground = Brush("#F0F3EE"),
            BorderBrush = Brush("#343D38")
        };
        _applicationPanel.Children.Add(_applications);
        _empty = Text("Нет приложений со звуком. Включите звук в приложении и откройте это окно снова.", 13, true);
        _applicationPanel.Children.Add(_empty);
        Body.Children.Add(_applicationPanel);

        _microphonePanel = new StackPanel();
        _microphonePanel.Children.Add(Text("Микрофон", 14, true));
        _microphones = new ComboBox { DisplayMemberPath = nameof(AudioEndpoint.Name), Margin = new Thickness(0, 6, 0, 0) };
        _microphonePanel.Children.Add(_microphones);
        Body.Children.Add(_microphonePanel);

        TextBlock volumeText = Text("Громкость: 100%", 14, true);
        volumeText.Margin = new Thickness(0, 14, 0, 4);
        Body.Children.Add(volumeText);
        _volume = new Slider { Minimum = 0, Maximum = 200, Value = 100, TickFrequency = 5, IsSnapToTickEnabled = true };
        _volume.ValueChanged += (_, _) => volumeText.Text = $"Громкость: {_volume.Value:0}%";
        Body.Children.Add(_volume);
        _listen = MakeButton("Прослушать", Preview);
        _listen.HorizontalAlignment = HorizontalAlignment.Left;
        _listen.Margin = new Thickness(0, 10, 0, 0);
        Body.Children.Add(_listen);
        _level = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 8, 0, 0) };
        Body.Children.Add(_level);

        // One entry per existing track, labelled "number. name", plus a "new track" entry only
        // when nextFreeTrack is positive.
        var targets = tracks.Select(track => new TrackTarget(track.Number, $"{track.Number}. {track.Name}")).ToList();
        if (nextFreeTrack > 0) targets.Add(new TrackTarget(nextFreeTrack, $"Новая дорожка {nextFreeTrack}"));
        _target = new ComboBox { ItemsSource = targets, DisplayMemberPath = nameof(TrackTarget.Label), SelectedIndex = 0, Margin = new Thickness(0, 6, 0, 0) };
        // The combo box is always built but is placed in the layout only when no track was fixed.
        if (number is null)
        {
            TextBlock targetLabel = Text("Дорожка", 14, true);
            targetLabel.Margin = new Thickness(0, 14, 0, 0);
            Body.Children.Add(targetLabel);
            Body.Children.Add(_target);
        }
        _error = Text(string.Empty, 13);
        _error.Foreground = Brush("#F0A49D");
        _error.Margin = new Thickness(0, 10, 0, 0);
        Body.Children.Add(_error);

        // Polls the preview level every 80 ms on this dialog's dispatcher. It runs only between
        // Preview and StopMicrophoneAsync.
        _meter = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(80)
        };
        _meter.Tick += OnMeterTick;
        application.Checked += OnApplicationKindChecked;
        microphone.Checked += OnMicrophoneKindChecked;
        _applications.SelectionChanged += OnApplicationSelectionChanged;
        _microphones.SelectionChanged += OnMicrophoneSelectionChanged;
        _search.TextChanged += OnSearchTextChanged;
        _volume.ValueChanged += OnVolumeChanged;
        // Both lists are filled before SwitchKind so the accept state reflects real selections
        // from the start.
        RefreshApplications();
        RefreshMicrophones();
        SwitchKind(false);
    }

    /// <summary>
    /// Awaits stopping any preview before flipping panels. The listen button and level bar appear
    /// only for microphones.
    /// </summary>
    private async void SwitchKind(bool microphone)
    {
        await StopMicrophoneAsync();
        _microphoneSelected = microphone;
        _applicationPanel.Visibility = microphone ? Visibility.Collapsed : Visibility.Visible;
        _microphonePanel.Visibility = microphone ? Visibility.Visible : Visibility.Collapsed;
        _listen.Visibility = microphone ? Visibility.Visible : Visibility.Collapsed;
        _level.Visibility = microphone ? Visibility.Visible : Visibility.Collapsed;
        UpdateAcceptState();
    }

    /// <summary>
    /// Hides applications whose "app:" key plus executable already exists, ignoring case, and keeps
    /// those whose display name contains the search text. The previous selection is kept by
    /// executable if it survives the filter; otherwise the first item is selected. An empty result
    /// shows the hint text.
    /// </summary>
    private void RefreshApplications()
    {
        var selected = (_applications.SelectedItem as AudioApplicationWindow)?.Executable;
        var applications = _listApplications()
            .Where(window => !_existing.Any(source => string.Equals(source.Key, $"app:{window.Executable}", StringComparison.OrdinalIgnoreCase)) &&
                window.DisplayName.Contains(_search.Text, StringComparison.CurrentCultureIgnoreCase))
            .ToArray();
        _applications.ItemsSource = applications;
        _applications.SelectedItem = applications.FirstOrDefault(window => window.Executable == selected) ?? applications.FirstOrDefault();
        _empty.Visibility = applications.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateAcceptState();
    }

    private void RefreshMicrophones()
    {
        IReadOnlyList<AudioEndpoint> devices;
        // If enumerating devices throws, the list falls back to a single default-device entry so
        // the dialog stays usable.
        try { devices = _listMicrophones(); }
        catch { devices = [new("default", "По умолчанию Windows (микрофон)")]; }
        // Excludes devices whose "mic:" key plus id is already routed. The first remaining device
        // is selected, or none when the list is empty.
        var microphones = devices.Where(device => !_existing.Any(source => string.Equals(source.Key, $"mic:{device.Id}", StringComparison.OrdinalIgnoreCase))).ToArray();
        _microphones.ItemsSource = microphones;
        _microphones.SelectedIndex = microphones.Length == 0 ? -1 : 0;
        UpdateAcceptState();
    }

    /// <summary>
    /// Counts existing sources of the currently shown kind. With 16 existing microphones, the error
    /// text appears and confirm stays disabled even if a device is selected.
    /// </summary>
    private void UpdateAcceptState()
    {
        var sameKind = _existing.Count(source => source.IsMicrophone == _microphoneSelected);
        // The null check covers any call made before the error text block exists.
        if (_error is not null) _error.Text = sameKind >= 16 ? "Можно добавить не более 16 источников каждого типа." : string.Empty;
        ConfirmButton.IsEnabled = sameKind < 16 &&
            (_microphoneSelected ? _microphones.SelectedItem is AudioEndpoint : _applications.SelectedItem is AudioApplicationWindow);
    }

    /// <summary>
    /// Does nothing without a selected device. The route is created on the first press and reused
    /// on later presses until StopMicrophoneAsync clears it.
    /// </summary>
    private void Preview()
    {
        if (_microphones.SelectedItem is not AudioEndpoint device) return;
        _previewRoute ??= new MicrophoneAudioRoute { DeviceId = device.Id, Name = device.Name, TrackMask = 0 };
        // The slider snaps to steps of 5 within 0–200, so the rounded value is for example 100 or
        // 135.
        _previewRoute.VolumePercent = (int)Math.Round(_volume.Value);
        // The route is attached to the button's Tag, and the button is passed as the sender to the
        // preview handler.
        _listen.Tag = _previewRoute;
        _meter.Start();
        _preview(_listen, new RoutedEventArgs());
    }

    /// <summary>
    /// The stop callback runs only when a preview was started. The route, meter and level bar are
    /// reset in every case.
    /// </summary>
    private async Task StopMicrophoneAsync()
    {
        if (_previewRoute is not null && _stopPreview is not null) await _stopPreview();
        _previewRoute = null;
        _meter.Stop();
        _level.Value = 0;
    }

    protected override async Task BeforeCloseAsync() => await StopMicrophoneAsync();

    /// <summary>
    /// Returns false and leaves Source unchanged when the current kind has no selection. An
    /// application route targets TargetTrackNumber, while a microphone route gets no track number
    /// here.
    /// </summary>
    protected override bool TryAccept()
    {
        object? selected = null;
        if (_microphoneSelected && _microphones.SelectedItem is AudioEndpoint device)
        {
            selected = new MicrophoneAudioRoute { DeviceId = device.Id, Name = device.Name, TrackMask = 0, VolumePercent = (int)Math.Round(_volume.Value) };
        }
        else if (!_microphoneSelected && _applications.SelectedItem is AudioApplicationWindow window)
        {
            var route = window.CreateRoute(TargetTrackNumber);
            route.TrackMask = 0;
            route.VolumePercent = (int)Math.Round(_volume.Value);
            selected = route;
        }
        if (selected is null) return false;
        Source = _wrap(selected);
        return true;
    }

    /// <summary>
    /// Scales the level reading by 100 and clamps it to the bar's range, so 0.42 shows as 42 and
    /// 1.3 as 100. Without a level callback the bar stays at 0.
    /// </summary>
    private void OnMeterTick(object? sender, EventArgs e) { _level.Value = Math.Clamp((_previewLevel?.Invoke() ?? 0) * 100.0, 0.0, 100.0); }
    private void OnApplicationKindChecked(object sender, RoutedEventArgs e) => SwitchKind(false);
    private void OnMicrophoneKindChecked(object sender, RoutedEventArgs e) => SwitchKind(true);
    private void OnApplicationSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateAcceptState();
    /// <summary>
    /// Changing the device stops any preview, so the new device needs another press of the listen
    /// button.
    /// </summary>
    private async void OnMicrophoneSelectionChanged(object sender, SelectionChangedEventArgs e) { await StopMicrophoneAsync(); UpdateAcceptState(); }
    private void OnSearchTextChanged(object sender, TextChangedEventArgs e) => RefreshApplications();
    /// <summary>
    /// While a preview route exists, the slider value is applied to the VolumePercent of the object
    /// the wrap function returns for that route.
    /// </summary>
    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (_previewRoute is not null) _wrap(_previewRoute).VolumePercent = (int)Math.Round(_volume.Value); }
    private sealed record TrackTarget(int Number, string Label);
}
