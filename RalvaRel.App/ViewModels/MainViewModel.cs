/*
 * Holds the main window's display state for WPF binding and exposes its actions as commands built
 * from delegates passed to the constructor. Callers set plain properties, and Set raises
 * PropertyChanged only when a value actually changes. Some setters fan out further: IsRecording
 * and IsPaused re-announce every derived status text, brush and toggle property, IsBusy refreshes
 * command availability, and HasSaveableReplay refreshes only the save command. Derived properties
 * are computed on every read from IsRecording, IsPaused and PauseResumeHotkey and store nothing
 * themselves.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media;
using RalvaRel.App.Infrastructure;

namespace RalvaRel.App.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged
{
    private bool _isRecording;
    private bool _isPaused;
    private bool _isBusy;
    private bool _hasSaveableReplay;
    private double _bufferProgress;
    private string _busyText = string.Empty;
    /// <summary>
    /// Default texts shown until the host sets real values.
    /// </summary>
    private string _bufferDuration = "00:00:00";
    private string _bufferMaximum = "60:00";
    private string _bufferSize = "0 МБ";
    private string _monitor = "—";
    private string _monitorLabel = "Экран";
    private string _audioSummary = "—";
    private string _bufferWindow = "15 минут";
    private string _saveFolder = "—";
    private string _encoder = "—";
    private string _hotkey = "Ctrl+Alt+F10";
    private string _pauseResumeHotkey = string.Empty;
    public event PropertyChangedEventHandler? PropertyChanged;

    public MainViewModel(
        Func<Task> saveReplay,
        Func<Task> toggleRecording,
        Func<Task> clearBuffer,
        Action openEditor,
        Action openSettings,
        Action openFolder,
        Action openWebsiteVideos)
    {
        // Saving needs both an idle state and a saveable replay; the folder and website commands
        // have no condition, so they stay usable while busy.
        SaveReplayCommand = new AsyncRelayCommand(saveReplay, () => !IsBusy && HasSaveableReplay);
        ToggleRecordingCommand = new AsyncRelayCommand(toggleRecording, () => !IsBusy);
        ClearBufferCommand = new AsyncRelayCommand(clearBuffer, () => !IsBusy);
        OpenEditorCommand = new RelayCommand(openEditor, () => !IsBusy);
        OpenSettingsCommand = new RelayCommand(openSettings, () => !IsBusy);
        OpenFolderCommand = new RelayCommand(openFolder);
        OpenWebsiteVideosCommand = new RelayCommand(openWebsiteVideos);
    }

    /// <summary>
    /// IsRecording and IsPaused are separate flags; every derived property checks IsRecording
    /// first, so if both are true the recording texts and colours win.
    /// </summary>
    public bool IsRecording
    {
        get => _isRecording;
        set
        {
            // Setting the same value again raises nothing, including the derived notifications.
            if (Set(ref _isRecording, value))
            {
                RaiseRecordingState();
            }
        }
    }

    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            if (Set(ref _isPaused, value))
            {
                RaiseRecordingState();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (Set(ref _isBusy, value))
            {
                // Re-queries every command whose availability can depend on IsBusy;
                // OpenFolderCommand has no condition and is not listed.
                RaiseCommands();
            }
        }
    }
    public bool HasSaveableReplay
    {
        get => _hasSaveableReplay;
        set
        {
            // The save command is the only one that reads this flag.
            if (Set(ref _hasSaveableReplay, value))
            {
                (SaveReplayCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public string BusyText
    {
        get => _busyText;
        set => Set(ref _busyText, value);
    }

    public string BufferDuration
    {
        get => _bufferDuration;
        set => Set(ref _bufferDuration, value);
    }

    public string BufferMaximum
    {
        get => _bufferMaximum;
        set => Set(ref _bufferMaximum, value);
    }

    public string BufferSize
    {
        get => _bufferSize;
        set => Set(ref _bufferSize, value);
    }

    public string Monitor
    {
        get => _monitor;
        set => Set(ref _monitor, value);
    }

    public string MonitorLabel
    {
        get => _monitorLabel;
        set => Set(ref _monitorLabel, value);
    }

    public string AudioSummary
    {
        get => _audioSummary;
        set => Set(ref _audioSummary, value);
    }

    public string BufferWindow
    {
        get => _bufferWindow;
        set => Set(ref _bufferWindow, value);
    }

    public string SaveFolder
    {
        get => _saveFolder;
        set => Set(ref _saveFolder, value);
    }

    public string Encoder
    {
        get => _encoder;
        set => Set(ref _encoder, value);
    }

    public string Hotkey
    {
        get => _hotkey;
        set => Set(ref _hotkey, value);
    }

    public string PauseResumeHotkey
    {
        get => _pauseResumeHotkey;
        set
        {
            // The visibility flag depends on this text, so its change is announced here;
            // RaiseRecordingState covers the flag's other inputs.
            if (Set(ref _pauseResumeHotkey, value))
            {
                OnPropertyChanged(nameof(ShowPauseResumeHotkey));
            }
        }
    }

    /// <summary>
    /// For example, paused with a non-blank hotkey gives true, while stopped gives false whatever
    /// the hotkey is.
    /// </summary>
    public bool ShowPauseResumeHotkey => (IsRecording || IsPaused) && !string.IsNullOrWhiteSpace(PauseResumeHotkey);

    public double BufferProgress
    {
        get => _bufferProgress;
        set => Set(ref _bufferProgress, value);
    }

    public string StatusText => IsRecording ? "Запись активна" : IsPaused ? "Запись на паузе" : "Запись остановлена";

    public string StatusBadgeText => IsRecording ? "ИДЁТ ЗАПИСЬ" : IsPaused ? "ПАУЗА" : "ОСТАНОВЛЕНО";

    public string StatusDescription => IsRecording
        ? "Запись идёт в фоне. Сохраните повтор, когда понадобится."
        : IsPaused
            ? "Накопленный повтор можно сохранить или продолжить запись."
            : "Начните запись, чтобы сохранять повторы.";

    /// <summary>
    /// A new brush is created on every read. The badge background uses the same colour per state
    /// with low alpha: 48 for recording or paused, 24 for stopped.
    /// </summary>
    public Brush StatusBrush => IsRecording
        ? new SolidColorBrush(Color.FromRgb(183, 245, 42))
        : IsPaused
            ? new SolidColorBrush(Color.FromRgb(255, 200, 87))
            : new SolidColorBrush(Color.FromRgb(165, 175, 162));

    public Brush StatusBadgeBackground => IsRecording
        ? new SolidColorBrush(Color.FromArgb(48, 183, 245, 42))
        : IsPaused
            ? new SolidColorBrush(Color.FromArgb(48, 255, 200, 87))
            : new SolidColorBrush(Color.FromArgb(24, 165, 175, 162));

    public string ToggleText => IsRecording ? "Пауза" : IsPaused ? "Продолжить запись" : "Начать запись";

    /// <summary>
    /// Only recording shows the pause glyph; paused and stopped both show play.
    /// </summary>
    public string ToggleGlyph => IsRecording ? "Ⅱ" : "▶";

    public string ToggleHint => IsRecording
        ? "Поставить запись на паузу. Уже накопленный повтор сохранится."
        : IsPaused
            ? "Продолжить запись в тот же накопленный повтор."
            : "Начать новый кольцевой буфер.";

    public ICommand SaveReplayCommand { get; }

    public ICommand ToggleRecordingCommand { get; }

    public ICommand ClearBufferCommand { get; }

    public ICommand OpenEditorCommand { get; }

    public ICommand OpenSettingsCommand { get; }

    public ICommand OpenFolderCommand { get; }

    public ICommand OpenWebsiteVideosCommand { get; }

    /// <summary>
    /// Compares with the default equality comparer, so strings compare by value. propertyName is
    /// filled with the calling property's name, and true is returned only when the field was
    /// replaced and the event raised.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void RaiseCommands()
    {
        (SaveReplayCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ToggleRecordingCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ClearBufferCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (OpenEditorCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenSettingsCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenWebsiteVideosCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Lists every property derived from the recording flags; a new derived property must be added
    /// here or its bindings won't refresh.
    /// </summary>
    private void RaiseRecordingState()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusBadgeText));
        OnPropertyChanged(nameof(StatusDescription));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(StatusBadgeBackground));
        OnPropertyChanged(nameof(ToggleText));
        OnPropertyChanged(nameof(ShowPauseResumeHotkey));
        OnPropertyChanged(nameof(ToggleGlyph));
        OnPropertyChanged(nameof(ToggleHint));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
