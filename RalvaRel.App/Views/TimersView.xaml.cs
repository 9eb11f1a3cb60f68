/*
 * Runs the timer screen: a form that creates or edits timers, and two lists filled from a
 * ReplayTimerService, one for running timers and one for stopped ones. Attach subscribes to the
 * timer service and the sound player and fills the lists. Detach unsubscribes, stops any preview,
 * cancels pending sound imports and clears the services, after which most handlers return early.
 * The lists are rebuilt in full on the service's Changed event, while RefreshCountdowns only
 * rewrites the time text of running rows. The hours, minutes and seconds boxes share one set of
 * handlers, which tell the boxes apart by their Tag string.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalvaRel.App.Services;
using RalvaRel.Core.Services;

namespace RalvaRel.App.Views;

public partial class TimersView : UserControl
{
    /// <summary>
    /// Bound to RunningTimers in the constructor, so clearing and refilling this collection in
    /// RefreshRows updates the list on screen.
    /// </summary>
    private readonly ObservableCollection<TimerRow> _runningRows = new();
    private readonly ObservableCollection<TimerRow> _savedRows = new();
    /// <summary>
    /// One source is shared by every import started while attached, so a single Cancel in Detach
    /// stops all of them.
    /// </summary>
    private CancellationTokenSource _importCancellation = new();
    private ReplayTimerService? _timers;
    private TimerSoundLibrary? _soundLibrary;
    private TimerSoundService? _soundPlayer;
    /// <summary>
    /// Null while the form creates a new timer; holds the id of the timer being edited after
    /// EditTimer, until ResetForm clears it.
    /// </summary>
    private Guid? _editingId;

    public TimersView()
    {
        InitializeComponent();
        RunningTimers.ItemsSource = _runningRows;
        SavedTimers.ItemsSource = _savedRows;
        SoundBox.DisplayMemberPath = nameof(TimerSoundChoice.Name);
        // The combo box shows each choice's Name but stores its Id in SelectedValue, so the rest
        // of the view reads and sets sound ids as strings.
        SoundBox.SelectedValuePath = nameof(TimerSoundChoice.Id);
    }

    public void Attach(ReplayTimerService timers, TimerSoundLibrary soundLibrary, TimerSoundService soundPlayer)
    {
        // Unsubscribing from the previous services first means that attaching twice does not leave
        // handlers on old services or run them twice.
        if (_timers != null) _timers.Changed -= OnTimersChanged;
        if (_soundPlayer != null) _soundPlayer.PreviewChanged -= OnPreviewChanged;
        if (_soundPlayer != null) _soundPlayer.AlertPlaybackChanged -= OnAlertPlaybackChanged;
        // A Detach cancelled the imports; a new source lets imports run again once attached.
        if (_importCancellation.IsCancellationRequested) _importCancellation = new();
        _timers = timers;
        _soundLibrary = soundLibrary;
        _soundPlayer = soundPlayer;
        _timers.Changed += OnTimersChanged;
        _soundPlayer.PreviewChanged += OnPreviewChanged;
        _soundPlayer.AlertPlaybackChanged += OnAlertPlaybackChanged;
        // Preselects the "builtin:1" id if the library offers it; otherwise ReloadSounds falls
        // back to the first sound.
        ReloadSounds("builtin:1");
        RefreshRows();
        UpdateStopAlertButton();
    }

    public void Detach()
    {
        if (_timers != null) _timers.Changed -= OnTimersChanged;
        if (_soundPlayer != null) _soundPlayer.PreviewChanged -= OnPreviewChanged;
        if (_soundPlayer != null) _soundPlayer.AlertPlaybackChanged -= OnAlertPlaybackChanged;
        // The preview is stopped here, while the player is still referenced, because the field is
        // cleared below.
        _soundPlayer?.StopPreview();
        // Cancels any pending import so its continuation does not reload sounds after the services
        // are cleared. Imports started after Detach are cancelled as well, until Attach renews the
        // token source.
        _importCancellation.Cancel();
        _timers = null;
        _soundLibrary = null;
        _soundPlayer = null;
    }

    /// <summary>
    /// Updates only the TimeText of existing rows instead of rebuilding the lists, so rows are not
    /// recreated on each refresh. A row whose timer is no longer in the service keeps its last text
    /// until the next RefreshRows.
    /// </summary>
    public void RefreshCountdowns()
    {
        if (_timers == null) return;
        foreach (var row in _runningRows)
        {
            var timer = _timers.Timers.FirstOrDefault(item => item.Id == row.Id);
            if (timer != null) row.TimeText = Format(_timers.Remaining(timer));
        }
    }

    private void OnTimersChanged(object? sender, EventArgs e)
    {
        // The event can arrive on any thread, but the bound collections may only be changed on the
        // dispatcher thread, so calls from other threads are queued there.
        if (Dispatcher.CheckAccess()) RefreshRows();
        else Dispatcher.BeginInvoke(RefreshRows);
    }

    /// <summary>
    /// Rebuilds both lists: running timers, soonest end first, and the stopped ones that wait for
    /// another start. A timer whose sound is gone shows "Звук недоступен".
    /// </summary>
    private void RefreshRows()
    {
        _runningRows.Clear();
        _savedRows.Clear();
        // With no service attached the form is disabled and both lists stay empty, so the
        // empty-list placeholder shows.
        TimerBody.IsEnabled = _timers != null;
        if (_timers != null && _soundLibrary != null)
        {
            // Stopped timers (no end) sort first and keep their order; running ones go by end time.
            foreach (var timer in _timers.Timers.OrderBy(item => item.EndsAtUtc))
            {
                // A timer counts as running only while it has an end time; Stop and Start in
                // ToggleTimer switch between the two lists through this test.
                var running = timer.EndsAtUtc != null;
                (running ? _runningRows : _savedRows).Add(new TimerRow(timer.Id, timer.Name, _soundLibrary.DisplayName(timer.SoundId), Format(_timers.Remaining(timer)), running));
            }
        }
        RunningSection.Visibility = _runningRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoSavedTimers.Visibility = _savedRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ReloadSounds(string? preferredId = null)
    {
        if (_soundLibrary == null) return;
        // With no preferred id, the current selection is kept across a reload, if the new list
        // still contains it.
        var choice = preferredId ?? SoundBox.SelectedValue as string;
        var sounds = _soundLibrary.GetChoices();
        SoundBox.ItemsSource = sounds;
        // For example, if the preferred id was removed from the library, the first sound is
        // selected; an empty library leaves SelectedValue null.
        SoundBox.SelectedValue = sounds.Any(sound => sound.Id == choice)
            ? choice
            : sounds.FirstOrDefault()?.Id;
        // Preview needs a selected sound id, so the button is disabled when the library is empty.
        PreviewSoundButton.IsEnabled = SoundBox.SelectedValue is string;
    }

    private static string Format(TimeSpan time)
    {
        // Rounds up so a timer shows 00:01 until it actually ends: 0.2 s left gives 1 s, and
        // negative remainders show 00:00. For example, 65 s gives "01:05" and 3599.4 s rounds to
        // 3600, giving "01:00:00".
        var totalSeconds = Math.Max(0, (int)Math.Ceiling(time.TotalSeconds));
        return totalSeconds < 3600
            ? $"{totalSeconds / 60:00}:{totalSeconds % 60:00}"
            : $"{totalSeconds / 3600:00}:{totalSeconds / 60 % 60:00}:{totalSeconds % 60:00}";
    }

    /// <summary>
    /// Any Tag other than "hours" or "minutes" maps to the seconds box.
    /// </summary>
    private TextBox Box(string field) => field switch
    {
        "hours" => HoursBox,
        "minutes" => MinutesBox,
        _ => SecondsBox
    };

    private static int Limit(string field) => field == "hours" ? 23 : 59;

    private int Read(string field)
    {
        // Text that does not parse gives 0, and the result is clamped, so "75" in the minutes box
        // reads as 59.
        int.TryParse(Box(field).Text, out var value);
        return Math.Clamp(value, 0, Limit(field));
    }

    private void Set(string field, int value) => Box(field).Text = Math.Clamp(value, 0, Limit(field)).ToString("00");
    private void Adjust(string field, int delta)
    {
        var limit = Limit(field) + 1;
        // Wraps around instead of clamping: adding the limit keeps the sum positive before the
        // modulo. For example, hours 0 with -1 gives (0 - 1 + 24) % 24 = 23, and minutes 59 with
        // +1 gives (59 + 1 + 60) % 60 = 0.
        Set(field, (Read(field) + delta + limit) % limit);
    }

    /// <summary>
    /// Marking non-digit input as handled stops it from reaching the text box.
    /// </summary>
    private void TimeDigitsOnly(object sender, TextCompositionEventArgs e) => e.Handled = !e.Text.All(char.IsDigit);

    private void SelectTime(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox box) box.SelectAll();
    }

    private void FocusTime(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox box || box.IsKeyboardFocusWithin) return;
        // Handling the click and focusing the box in code stops the click from placing the caret,
        // so the SelectAll done on focus stays.
        e.Handled = true;
        box.Focus();
    }

    private void NormalizeTime(object sender, RoutedEventArgs e)
    {
        // Rewrites the box in its clamped two-digit form, for example "7" becomes "07".
        if (sender is TextBox { Tag: string field }) Set(field, Read(field));
    }

    private void TimeKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox { Tag: string field }) return;
        if (e.Key is Key.Up or Key.Down)
        {
            Adjust(field, e.Key == Key.Up ? 1 : -1);
            e.Handled = true;
        }
    }

    private void TimeMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not TextBox { Tag: string field }) return;
        Adjust(field, e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    private void SoundSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Stops any preview before the selection changes, so the preview button never reflects an
        // older sound.
        _soundPlayer?.StopPreview();
        PreviewSoundButton.IsEnabled = SoundBox.SelectedValue is string;
        UpdatePreviewButton();
    }

    private void PreviewSound(object sender, RoutedEventArgs e)
    {
        if (_soundPlayer == null || SoundBox.SelectedValue is not string soundId) return;
        // The same button starts or stops the preview; UpdatePreviewButton switches its glyph when
        // the player raises PreviewChanged.
        try { _soundPlayer.TogglePreview(soundId); }
        catch (Exception error)
        {
            ErrorReportService.Report("view-timers", error);
            MessageBox.Show(Window.GetWindow(this), error.Message, "Не удалось прослушать звук", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnPreviewChanged(object? sender, EventArgs e) => UpdatePreviewButton();
    private void OnAlertPlaybackChanged(object? sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess()) UpdateStopAlertButton();
        else Dispatcher.BeginInvoke(UpdateStopAlertButton);
    }

    private void UpdateStopAlertButton() =>
        StopAlertSoundButton.Visibility = _soundPlayer?.IsAlertPlaying == true ? Visibility.Visible : Visibility.Collapsed;

    private void StopAlertSound(object sender, RoutedEventArgs e)
    {
        _soundPlayer?.StopAlertSounds();
        UpdateStopAlertButton();
    }

    private void UpdatePreviewButton()
    {
        // True when the sound the player is previewing is the one selected in the box.
        var previewing = _soundPlayer?.PreviewSoundId == SoundBox.SelectedValue as string;
        PreviewSoundButton.Content = previewing ? "■" : "▶";
        PreviewSoundButton.ToolTip = previewing ? "Остановить прослушивание" : "Прослушать выбранный звук";
    }

    private async void AddSound(object sender, RoutedEventArgs e)
    {
        if (_soundLibrary == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Добавить свой звук",
            Filter = "Аудиофайлы|*.mp3;*.wav;*.m4a;*.ogg;*.flac;*.wma;*.aac;*.opus|Все файлы|*.*"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // The button stays disabled while the import runs, so only one import can be started from
        // it at a time; finally re-enables it on every outcome.
        AddSoundButton.IsEnabled = false;
        AddSoundLabel.Text = "Добавление…";
        // On success the imported sound's id is passed as the preferred id, so the new sound
        // becomes selected.
        try { ReloadSounds((await _soundLibrary.ImportAsync(dialog.FileName, _importCancellation.Token)).Id); }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            ErrorReportService.Report("view-timers", error);
            MessageBox.Show(Window.GetWindow(this), error.Message, "Не удалось добавить звук", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            AddSoundLabel.Text = "Добавить свой звук";
            AddSoundButton.IsEnabled = true;
        }
    }

    private void SaveOrStartTimer(object sender, RoutedEventArgs e)
    {
        if (_timers == null) return;
        // Writes the clamped values back first, so the boxes show exactly the duration that gets
        // saved.
        Set("hours", Read("hours")); Set("minutes", Read("minutes")); Set("seconds", Read("seconds"));
        // For example, 01:30:05 gives 3600 + 1800 + 5 = 5405 seconds.
        var duration = Read("hours") * 3600 + Read("minutes") * 60 + Read("seconds");
        if (duration == 0)
        {
            StartHint.Text = "Выберите время больше нуля";
            StartHint.Visibility = Visibility.Visible;
            MinutesBox.Focus();
            return;
        }

        try
        {
            // If nothing is selected, the timer gets the same default sound id that ResetForm
            // selects.
            var sound = SoundBox.SelectedValue as string ?? "builtin:1";
            if (_editingId is { } id)
                _timers.Update(id, TimerNameBox.Text, duration, sound);
            else
                _timers.Create(TimerNameBox.Text, duration, sound, true);
            // The form is reset only after a successful save, so a failed save keeps the user's
            // input for another try.
            ResetForm();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            ErrorReportService.Report("view-timers", error);
            MessageBox.Show(Window.GetWindow(this), error.Message, "Не удалось сохранить таймер", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ResetForm()
    {
        _editingId = null;
        FormTitle.Text = "Новый таймер";
        TimerNameBox.Text = string.Empty;
        // The form always returns to a 00:15:00 default.
        Set("hours", 0); Set("minutes", 15); Set("seconds", 0);
        SoundBox.SelectedValue = "builtin:1";
        StartButton.Content = "Запустить таймер";
        StartHint.Text = "Таймер сохранится для повторного запуска";
        StartHint.Visibility = Visibility.Collapsed;
        CancelEditButton.Visibility = Visibility.Collapsed;
    }

    private void CancelEdit(object sender, RoutedEventArgs e) => ResetForm();

    private void ToggleTimer(object sender, RoutedEventArgs e)
    {
        if (_timers == null || sender is not Button { Tag: Guid id }) return;
        try
        {
            var timer = _timers.Timers.FirstOrDefault(item => item.Id == id);
            // A running timer is stopped and a stopped one started; the service's Changed event
            // then moves the row between the lists.
            if (timer?.EndsAtUtc != null) _timers.Stop(id); else _timers.Start(id);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ErrorReportService.Report("view-timers", error);
            MessageBox.Show(Window.GetWindow(this), error.Message, "Не удалось изменить таймер", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenTimerMenu(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is not { } menu) return;
        menu.PlacementTarget = button;
        // Offsets the menu by the width difference, for example -120 for a 40-wide button and a
        // 160-wide menu.
        menu.HorizontalOffset = button.ActualWidth - menu.Width;
        menu.IsOpen = true;
    }

    private void EditTimer(object sender, RoutedEventArgs e)
    {
        if (_timers == null || sender is not MenuItem { Tag: Guid id }) return;
        var timer = _timers.Timers.FirstOrDefault(item => item.Id == id);
        if (timer == null) return;
        _editingId = id;
        FormTitle.Text = "Изменить таймер";
        TimerNameBox.Text = timer.Name;
        // Splits the stored seconds into the three boxes, for example 5405 gives 1, 30 and 5; Set
        // clamps hours above 23 to 23.
        Set("hours", timer.DurationSeconds / 3600);
        Set("minutes", timer.DurationSeconds / 60 % 60);
        Set("seconds", timer.DurationSeconds % 60);
        ReloadSounds(timer.SoundId);
        StartButton.Content = "Сохранить изменения";
        StartHint.Text = timer.EndsAtUtc == null
            ? "Изменения сохранятся в списке"
            : "Изменения перезапустят этот таймер";
        StartHint.Visibility = Visibility.Collapsed;
        CancelEditButton.Visibility = Visibility.Visible;
        TimerNameBox.Focus();
    }

    private void DeleteTimer(object sender, RoutedEventArgs e)
    {
        if (_timers == null || sender is not MenuItem { Tag: Guid id }) return;
        var timer = _timers.Timers.FirstOrDefault(item => item.Id == id);
        if (timer == null) return;
        // The dialog is told whether the timer is running, so it can word the confirmation for
        // that case.
        var window = new DeleteTimerWindow(timer.Name, timer.EndsAtUtc != null) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true) return;
        try { _timers.Delete(id); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ErrorReportService.Report("view-timers", error);
            MessageBox.Show(Window.GetWindow(this), error.Message, "Не удалось удалить таймер", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// A snapshot of one timer for the lists. Only TimeText changes after creation, so only it
    /// raises PropertyChanged; the other values change by rebuilding the row in RefreshRows.
    /// </summary>
    private sealed class TimerRow : System.ComponentModel.INotifyPropertyChanged
    {
        private string _timeText;
        public TimerRow(Guid id, string name, string soundName, string timeText, bool isActive)
        {
            _timeText = timeText;
            Id = id; Name = name; SoundName = soundName; IsActive = isActive;
        }
        public Guid Id { get; }
        public string Name { get; }
        public string SoundName { get; }
        public bool IsActive { get; }
        public string ActionGlyph => IsActive ? "■" : "▶";
        public string ActionLabel => IsActive ? "Остановить" : "Запустить";
        public string TimeText
        {
            get => _timeText;
            // Raising the event only when the text differs means a refresh that produces the same
            // string does not update the binding.
            set { if (_timeText == value) return; _timeText = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(TimeText))); }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
