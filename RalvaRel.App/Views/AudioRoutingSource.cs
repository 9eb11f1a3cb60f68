/*
 * Presents either a microphone route or an application route as one bindable item, reading and
 * writing volume and track mask directly on that route. Track membership is a bit mask where track
 * n is bit n-1. Volume edits are clamped, announced to binding listeners and reported to the
 * callback given at construction.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using RalvaRel.Core.Models;

namespace RalvaRel.App.Views;

internal sealed class AudioRoutingSource : INotifyPropertyChanged
{
    /// <summary>
    /// Parsed once and frozen, so one read-only geometry is shared by every instance.
    /// </summary>
    private static readonly Geometry MicrophoneIcon = FreezeIcon("M9,4 C9,0 15,0 15,4 L15,11 C15,15 9,15 9,11 Z M6,10 L6,12 C6,20 18,20 18,12 L18,10 M12,18 L12,23 M8,23 L16,23");
    private static readonly Geometry ApplicationIcon = FreezeIcon("M3,4 L21,4 L21,20 L3,20 Z M3,8 L21,8 M6,6 L7,6 M10,6 L11,6");
    private readonly Action<AudioRoutingSource> _volumeChanged;

    public MicrophoneAudioRoute? Microphone { get; }
    public ApplicationAudioRoute? Application { get; }
    public bool IsMicrophone => Microphone is not null;
    public Geometry IconGeometry => IsMicrophone ? MicrophoneIcon : ApplicationIcon;
    private static Geometry FreezeIcon(string data)
    {
        var value = Geometry.Parse(data);
        value.Freeze();
        return value;
    }
    public string Name => IsMicrophone ? "Микрофон" : Path.GetFileNameWithoutExtension(Application!.Executable);
    public string Description => Microphone?.DisplayName ?? Application!.WindowTitle;
    public string VolumeLabel => "Громкость: " + Name + ", " + Description;
    /// <summary>
    /// The "mic:" and "app:" prefixes keep microphone and application keys apart.
    /// </summary>
    internal string Key => Microphone is null ? "app:" + Application!.Executable : "mic:" + Microphone.DeviceId;
    /// <summary>
    /// The setter is private; masks change only through SetTrack.
    /// </summary>
    internal int TrackMask { get => Microphone?.TrackMask ?? Application!.TrackMask; private set
        { if (Microphone is not null) Microphone.TrackMask = value; else Application!.TrackMask = value; }}
    public bool IsAssigned => TrackMask != 0;
    public int VolumePercent
    {
        get => Microphone?.VolumePercent ?? Application!.VolumePercent;
        set
        {
            // E.g. 250 is stored as 200 and -5 as 0; an unchanged value returns without notifying
            // or calling back.
            value = Math.Clamp(value, 0, 200);
            if (value == VolumePercent)
                return;
            if (Microphone is not null)
                Microphone.VolumePercent = value;
            else
                Application!.VolumePercent = value;
            Notify(nameof(VolumePercent));
            Notify(nameof(VolumeText));
            _volumeChanged(this);
        }
    }
    public string VolumeText
    {
        get => VolumePercent.ToString(CultureInfo.CurrentCulture);
        set
        {
            // Unparsable text leaves the volume as it was but still notifies VolumeText, so the
            // binding shows the stored number again.
            if (string.IsNullOrWhiteSpace(value))
                return;
            if (int.TryParse(value, out var parsed))
                VolumePercent = parsed;
            Notify(nameof(VolumeText));
        }
    }
    internal AudioRoutingSource(object route, Action<AudioRoutingSource> volumeChanged)
    {
        // Exactly one of the two must match, otherwise construction fails.
        Microphone = route as MicrophoneAudioRoute;
        Application = route as ApplicationAudioRoute;
        if (Microphone is null && Application is null)
            throw new ArgumentException("Unsupported audio route.", nameof(route));
        _volumeChanged = volumeChanged;
    }
    /// <summary>
    /// E.g. track 3 tests 1 &lt;&lt; 2 = 4; mask 0b101 has tracks 1 and 3.
    /// </summary>
    internal bool HasTrack(int number) => (TrackMask & (1 << (number - 1))) != 0;
    internal void SetTrack(int number, bool enabled)
    {
        // E.g. enabling track 2 on 0b001 gives 0b011; only IsAssigned is notified, not each
        // track's state.
        TrackMask = enabled ? TrackMask | (1 << (number - 1)) : TrackMask & ~(1 << (number - 1));
        Notify(nameof(IsAssigned));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}

/// <summary>
/// Pairs a source with a card's track number, used as the Tag of a member's remove button.
/// </summary>
internal sealed record AudioRoutingMember(AudioRoutingSource Source, int Number);
