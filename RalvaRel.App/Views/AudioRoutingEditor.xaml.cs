/*
 * Edits how microphone and application audio routes are assigned to numbered recording tracks,
 * from 1 to 6. Initialize takes the caller's microphone and application collections and wraps each
 * route in an AudioRoutingSource. It then builds the track list from the given definitions and the
 * bits already set in the sources' masks. Each edit (apply, rename or delete a track, change
 * membership, add or remove a source) writes to those shared collections and to the routes' masks,
 * calls RefreshCards to rebuild the cards and raises Changed. Preview playback is left to the host
 * through PreviewRequested, StopPreviewAsync and PreviewLevel.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using RalvaRel.Core.Models;

using System.Windows.Input;
namespace RalvaRel.App.Views;

public partial class AudioRoutingEditor
{
    /// <summary>
    /// Raised through the callback that Wrap gives each source, only when that source's
    /// VolumePercent really changes.
    /// </summary>
    internal event Action<AudioRoutingSource>? SourceVolumeChanged;
    public event RoutedEventHandler? PreviewRequested;
    public event EventHandler? Changed;
    /// <summary>
    /// Awaited before a source is removed, and passed on to source dialogs, so preview playback can
    /// be stopped first.
    /// </summary>
    internal Func<Task>? StopPreviewAsync { get; set; }
    internal Func<double>? PreviewLevel { get; set; }
    public IReadOnlyList<AudioTrackDefinition> TrackDefinitions => _tracks;
    internal IReadOnlyList<AudioRoutingSource> Sources => _sources;
    /// <summary>
    /// Replaced by Initialize with the caller's collections, so adding or removing routes here also
    /// changes the caller's lists.
    /// </summary>
    private ObservableCollection<MicrophoneAudioRoute> _microphones = [];
    private ObservableCollection<ApplicationAudioRoute> _applications = [];
    /// <summary>
    /// Readonly because the constructor binds the list to this instance; Initialize clears it
    /// instead of replacing it.
    /// </summary>
    private readonly ObservableCollection<AudioRoutingSource> _sources = [];
    private readonly List<AudioTrackDefinition> _tracks = [];

    public AudioRoutingEditor()
    {
        InitializeComponent();
        AudioSourcesList.ItemsSource = _sources;
    }

    internal void Initialize(ObservableCollection<MicrophoneAudioRoute> microphones, ObservableCollection<ApplicationAudioRoute> applications, IEnumerable<AudioTrackDefinition> tracks)
    {
        _microphones = microphones;
        _applications = applications;
        _sources.Clear();
        foreach (var microphone in microphones)
            _sources.Add(Wrap(microphone));
        foreach (var application in applications)
            _sources.Add(Wrap(application));
        _tracks.Clear();
        // The fold ORs all source masks together, e.g. masks 0b001 and 0b100 give 0b101 (tracks 1
        // and 3), and Normalize receives this together with the given definitions.
        _tracks.AddRange(AudioTrackDefinition.Normalize(tracks, _sources.Aggregate(0, (mask, source) => mask | source.TrackMask)));
        RefreshCards();
    }

    /// <summary>
    /// Every wrapper forwards its volume changes to SourceVolumeChanged; a route that is neither a
    /// microphone nor an application makes the constructor throw.
    /// </summary>
    private AudioRoutingSource Wrap(object route) => new(route, source => SourceVolumeChanged?.Invoke(source));

    /// <summary>
    /// First choice number that has no definition, or 0 from FirstOrDefault when every choice is
    /// used; callers treat 0 as "no free track".
    /// </summary>
    internal int NextFreeTrack => AppSettings.SeparateAudioTrackChoices
        .FirstOrDefault(number => _tracks.All(item => item.Number != number));

    internal void ApplyTrack(int number, string? name, IReadOnlyCollection<AudioRoutingSource> selected)
    {
        // Track n is bit n-1 of a source's mask, so numbers stay within six bits.
        if (number is < 1 or > 6)
            throw new ArgumentOutOfRangeException(nameof(number));
        var track = _tracks.FirstOrDefault(item => item.Number == number);
        if (track is null)
        {
            track = new AudioTrackDefinition { Number = number };
            _tracks.Add(track);
        }
        track.Name = AudioTrackDefinition.NormalizeName(name, number);
        // Sources picked in a dialog may be new wrappers; reference equality tells which ones
        // still need to join the mixer.
        foreach (var item in selected.Where(item => !_sources.Contains(item)))
            AddSourceToMixer(item);
        // Sources not in the selection lose this track, so the selection replaces the old
        // membership rather than adding to it.
        foreach (var source in _sources)
            source.SetTrack(number, selected.Contains(source));
        RefreshCards();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Adds the route to its matching shared collection and the wrapper to _sources, keeping the
    /// two in step.
    /// </summary>
    private void AddSourceToMixer(AudioRoutingSource source)
    {
        if (source.Microphone is { } microphone)
            _microphones.Add(microphone);
        else if (source.Application is { } application)
            _applications.Add(application);
        _sources.Add(source);
    }

    /// <summary>
    /// Sources left with no bits stay in the mixer and show as unassigned.
    /// </summary>
    internal void RemoveTrack(int number)
    {
        _tracks.RemoveAll(track => track.Number == number);
        foreach (var source in _sources)
            source.SetTrack(number, false);
        RefreshCards();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void SetMembership(int number, AudioRoutingSource source, bool included)
    {
        source.SetTrack(number, included);
        RefreshCards();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The cards are array snapshots, not live views, so this runs after every edit; it also keeps
    /// _tracks sorted by number.
    /// </summary>
    private void RefreshCards()
    {
        _tracks.Sort((left, right) => left.Number.CompareTo(right.Number));
        SourcesEmptyHint.Visibility = _sources.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TrackCountText.Text = $"{_tracks.Count} из 6";
        NewTrackButton.IsEnabled = NextFreeTrack > 0;
        NewTrackButton.ToolTip = NextFreeTrack == 0 ? "Максимум 6 дорожек. Удалите ненужную, чтобы создать новую." : "Создать дорожку";
        // Always six cards. A number with no definition gets a null Definition, which the template
        // shows as a "create track" button.
        AudioTracksList.ItemsSource = AppSettings.SeparateAudioTrackChoices.Select(number =>
        {
            var track = _tracks.FirstOrDefault(item => item.Number == number);
            // A card's members are the sources whose mask has that track's bit.
            return new AudioRoutingCard(number, track, _sources.Where(source => source.HasTrack(number))
                .Select(source => new AudioRoutingMember(source, number)).ToArray());
        }).ToArray();
    }

    private void TrackGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Column count for the card template, e.g. 900 wide gives 3, 600 gives 2, 400 gives 1.
        AudioTracksList.Tag = e.NewSize.Width >= 870 ? 3 : e.NewSize.Width >= 550 ? 2 : 1;
    }

    private void CreateTrack(object sender, RoutedEventArgs e)
    {
        // A card's button gives its own number; other senders fall back to NextFreeTrack, where 0
        // means no slot is free.
        var number = sender is Button { Tag: AudioRoutingCard card } ? card.Number : NextFreeTrack;
        if (number == 0)
            return;
        ShowTrackDialog(number, true);
    }

    private void EditTrackSources(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AudioRoutingCard card })
            ShowTrackDialog(card.Number, false);
    }

    private void ShowTrackDialog(int number, bool create)
    {
        var track = _tracks.FirstOrDefault(item => item.Number == number);
        // Sources created during this dialog are not in _sources yet; they reach the mixer only if
        // the dialog is accepted with them selected.
        var pending = new List<AudioRoutingSource>();
        var dialog = new AudioTrackDialog(number, track?.Name ?? $"Дорожка {number}", _sources, create, owner =>
        {
            // Both current and pending sources go to the picker, so it sees the sources already
            // chosen in this dialog.
            var source = SelectNewSource(owner, number, track?.Name ?? $"Дорожка {number}", [.. _sources, .. pending]);
            if (source is not null)
                pending.Add(source);
            return source;
        }) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        if (dialog.Accepted)
            ApplyTrack(number, dialog.TrackName, dialog.SelectedSources);
    }

    private void RenameTrack(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AudioRoutingCard card })
            return;
        var dialog = new AudioTrackNameDialog(card.Name) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        if (dialog.Accepted)
            ApplyTrack(card.Number, dialog.TrackName, _sources.Where(source => source.HasTrack(card.Number)).ToArray());
    }

    private void DeleteTrack(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AudioRoutingCard card })
            RemoveTrack(card.Number);
    }

    private void RemoveTrackSource(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AudioRoutingMember member })
            SetMembership(member.Number, member.Source, false);
    }

    private void NormalizeVolumeText(object sender, KeyboardFocusChangedEventArgs e)
    {
        ((TextBox)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
    }

    private void PreviewMicrophone(object sender, RoutedEventArgs e) => PreviewRequested?.Invoke(sender, e);

    private async void RemoveSource(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AudioRoutingSource source })
            return;
        // Any running preview is stopped before the source and its route are removed.
        if (StopPreviewAsync is not null)
            await StopPreviewAsync();
        if (source.Microphone is { } microphone)
            _microphones.Remove(microphone);
        if (source.Application is { } application)
            _applications.Remove(application);
        _sources.Remove(source);
        RefreshCards();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void AddSource(object sender, RoutedEventArgs e)
    {
        var dialog = MakeSourceDialog(Window.GetWindow(this), null, null, _sources);
        dialog.ShowDialog();
        if (!dialog.Accepted || dialog.Source is null)
            return;
        var number = dialog.TargetTrackNumber;
        // A missing definition for the chosen number is created and named after the source.
        if (_tracks.All(track => track.Number != number))
            _tracks.Add(new AudioTrackDefinition { Number = number, Name = dialog.Source.Name });
        AddSourceToMixer(dialog.Source);
        dialog.Source.SetTrack(number, true);
        RefreshCards();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private AudioRoutingSource? SelectNewSource(Window? owner, int number, string name, IReadOnlyList<AudioRoutingSource> existing)
    {
        var dialog = MakeSourceDialog(owner, number, name, existing);
        dialog.ShowDialog();
        // Null when the dialog is cancelled.
        return dialog.Accepted ? dialog.Source : null;
    }

    /// <summary>
    /// The number and name are null when called from the general add button; Wrap lets the dialog
    /// build sources tied to this editor's volume callback.
    /// </summary>
    private AudioSourceDialog MakeSourceDialog(Window? owner, int? number, string? name, IReadOnlyList<AudioRoutingSource> existing) => new(
        existing, _tracks, number, name, NextFreeTrack, Wrap,
        (button, args) => PreviewRequested?.Invoke(button, args), StopPreviewAsync, PreviewLevel)
    { Owner = owner };
}
