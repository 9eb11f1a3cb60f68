/*
 * Plays timer sounds with WPF MediaPlayer and resolves ids through TimerSoundLibrary. Each started
 * player is tracked in _players until Close removes it, whether the sound ends, fails, is stopped
 * or the service is disposed. Alert players are also kept in _alerts, and at most one player at a
 * time is the preview. PreviewChanged fires when the preview starts or stops, and
 * AlertPlaybackChanged fires only when alerts go from none to some or back.
 */
using System.IO;
using System.Windows.Media;

namespace RalvaRel.App.Services;

public sealed class TimerSoundService : IDisposable
{
    private TimerSoundLibrary _library;
    private readonly List<MediaPlayer> _players = [];
    private readonly HashSet<MediaPlayer> _alerts = [];
    private MediaPlayer? _preview;
    private string? _previewSoundId;
    private bool _disposed;

    public TimerSoundService(TimerSoundLibrary library) => _library = library;
    public string? PreviewSoundId => _previewSoundId;
    public bool IsAlertPlaying => _alerts.Count > 0;
    public event EventHandler? PreviewChanged;
    public event EventHandler? AlertPlaybackChanged;
    public event Action<Exception>? PlaybackFailed;

    public void PlayAlert(string soundId)
    {
        // If the chosen sound is missing, the first bundled sound plays instead; the alert fails
        // only when both are missing.
        var path = _library.ResolvePath(soundId) ?? _library.ResolvePath("builtin:1") ??
                   throw new FileNotFoundException("Не найден звук таймера.");
        Start(path, soundId, preview: false);
    }

    public void TogglePreview(string soundId)
    {
        // Toggling the sound that is already previewing stops it; any other id replaces the
        // current preview.
        if (_previewSoundId == soundId)
        {
            StopPreview();
            return;
        }
        StopPreview();
        var path = _library.ResolvePath(soundId) ?? throw new FileNotFoundException("Выбранный звук не найден.");
        Start(path, soundId, preview: true);
    }

    public void StopPreview()
    {
        if (_preview is not null) Close(_preview);
    }

    public void StopAlertSounds()
    {
        foreach (var player in _alerts.ToArray()) Close(player);
    }

    private void Start(string path, string soundId, bool preview)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var player = new MediaPlayer { Volume = 1.0 };
        // The player is registered before opening, so a throw from Open or Play can be undone
        // through Close like any other stop.
        _players.Add(player);
        if (preview)
        {
            _preview = player;
            _previewSoundId = soundId;
            PreviewChanged?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            var wasPlaying = IsAlertPlaying;
            _alerts.Add(player);
            if (!wasPlaying) AlertPlaybackChanged?.Invoke(this, EventArgs.Empty);
        }
        player.MediaEnded += (_, _) => Close(player);
        player.MediaFailed += (_, args) =>
        {
            Close(player);
            PlaybackFailed?.Invoke(args.ErrorException);
        };
        try
        {
            player.Open(new Uri(path, UriKind.Absolute));
            player.Play();
        }
        catch
        {
            Close(player);
            throw;
        }
    }

    private void Close(MediaPlayer player)
    {
        // Close does nothing for a player that was already closed, so the end, failure and stop
        // paths can each call it without raising events twice.
        if (!_players.Remove(player)) return;
        var wasPlaying = IsAlertPlaying;
        _alerts.Remove(player);
        player.Close();
        if (ReferenceEquals(_preview, player))
        {
            _preview = null;
            _previewSoundId = null;
            if (!_disposed) PreviewChanged?.Invoke(this, EventArgs.Empty);
        }
        // The check compares against the state before removal, so closing the last alert raises
        // the event once and closing one of two alerts raises nothing.
        if (!_disposed && wasPlaying != IsAlertPlaying) AlertPlaybackChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // _disposed is already set, so closing these players raises no events.
        foreach (var player in _players.ToArray()) Close(player);
        _players.Clear();
    }
}
