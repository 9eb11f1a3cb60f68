/*
 * Nested helper types for the editor window: a preview slot that pairs a video MediaElement with
 * an optional separate audio MediaElement, a bindable row for one timeline interval, and an
 * immutable clip snapshot record. A preview slot records which clip and source it holds, whether
 * each element is ready, and a position and play state to apply once ready. When a separate audio
 * source is set, that element carries the sound and is kept near the video position. Interval rows
 * raise change notifications that drive their width, thumbnail crop, time texts and audio status
 * indicators.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Rectangle = System.Windows.Shapes.Rectangle;
using RalvaRel.Core.Models;
using Velopack.Locators;

namespace RalvaRel.App.Views;

public partial class EditorWindow : Window
{
    /// <summary>
    /// Candidate seek step lengths in seconds, ascending from a tenth of a second to thirty
    /// seconds.
    /// </summary>
    private static readonly double[] SeekStepSeconds = [.1, .2, .3, .4, .5, 1, 2, 5, 10, 15, 30];
    private sealed class PreviewSlot(MediaElement element, MediaElement audioElement)
    {
        public MediaElement Element { get; } = element;
        public MediaElement AudioElement { get; } = audioElement;
        public string? SourcePath { get; set; }
        public int ClipIndex { get; set; } = -1;
        public bool VideoReady { get; set; }
        public bool AudioReady { get; set; }
        /// <summary>
        /// Audio readiness only counts when a separate audio source is loaded; without one, video
        /// readiness alone makes the slot ready.
        /// </summary>
        public bool Ready => VideoReady && (AudioElement.Source is null || AudioReady);
        public bool ActivateWhenReady { get; set; }
        public TimeSpan PendingPosition { get; set; }
        public bool PendingPlayback { get; set; }

        /// <summary>
        /// Besides clip index and case-insensitive path, the video element must still have a
        /// source, so a slot whose media was cleared never matches.
        /// </summary>
        public bool Matches(int clipIndex, string sourcePath) =>
            ClipIndex == clipIndex &&
            string.Equals(SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase) &&
            Element.Source is not null;

        public void SetPosition(TimeSpan position)
        {
            Element.Position = position;
            if (AudioElement.Source is not null)
                AudioElement.Position = position;
        }

        public void SetVolume(double volume)
        {
            // Only one element is audible: with a separate audio source, volume 0.8 gives video 0
            // and audio 0.8; without one, video gets 0.8 and audio 0.
            Element.Volume = AudioElement.Source is null ? volume : 0;
            AudioElement.Volume = AudioElement.Source is null ? 0 : volume;
        }

        public void Play()
        {
            Element.Play();
            if (AudioElement.Source is not null)
                AudioElement.Play();
        }

        public void Pause()
        {
            // Both elements are paused unconditionally, even when the audio element has no source.
            Element.Pause();
            AudioElement.Pause();
        }

        public void SyncAudioToVideo()
        {
            if (AudioElement.Source is null || !AudioReady)
                return;
            // Within 150 ms of the audio's end no correction is made, so audio that is ending is
            // not snapped back.
            if (AudioElement.NaturalDuration.HasTimeSpan &&
                Element.Position >= AudioElement.NaturalDuration.TimeSpan - TimeSpan.FromMilliseconds(150))
                return;

            // Drift over 150 ms is corrected: video at 10.0 s and audio at 10.2 s sets audio to
            // 10.0 s, while audio at 10.1 s is left alone.
            if (Math.Abs((AudioElement.Position - Element.Position).TotalMilliseconds) > 150)
                AudioElement.Position = Element.Position;
        }

        public void Reset(bool clearSource)
        {
            Element.Stop();
            AudioElement.Stop();
            // With clearSource false the loaded media stays in the elements, but the reset
            // metadata (ClipIndex -1) still stops Matches from succeeding.
            if (clearSource)
            {
                Element.Source = null;
                AudioElement.Source = null;
            }
            SourcePath = null;
            ClipIndex = -1;
            VideoReady = false;
            AudioReady = false;
            ActivateWhenReady = false;
            PendingPosition = TimeSpan.Zero;
            PendingPlayback = false;
        }
    }
    /// <summary>
    /// Bindable state for one interval row; Position, IsSelected and AudioStatus skip notifications
    /// when the value is unchanged.
    /// </summary>
    private sealed class IntervalRow(int position, Guid clipId, string sourcePath, TimeSpan sourceDuration, TimelineRange range) : INotifyPropertyChanged
    {
        private int _position = position;
        private TimelineRange _range = range;
        private double _width;
        private bool _isSelected;
        private ImageSource? _thumbnail;
        private bool _thumbnailLoading = true;
        private Rect _thumbnailViewbox = new(0, 0, 1, 1);
        private AudioPreparationStatus _audioStatus;

        public int Position
        {
            get => _position;
            set
            {
                if (_position == value)
                    return;
                _position = value;
                Changed();
            }
        }

        public Guid ClipId { get; } = clipId;
        public string SourcePath { get; } = sourcePath;
        public TimeSpan SourceDuration { get; } = sourceDuration;
        public string SourceName => Path.GetFileName(SourcePath);
        /// <summary>
        /// Setting Range also raises changes for the formatted Start, End and Duration texts
        /// derived from it. Like Width and Thumbnail, it notifies even when the value is unchanged.
        /// </summary>
        public TimelineRange Range
        {
            get => _range;
            set
            {
                _range = value;
                Changed();
                Changed(nameof(Duration));
                Changed(nameof(Start));
                Changed(nameof(End));
            }
        }
        public double Width
        {
            get => _width;
            private set
            {
                _width = value;
                Changed();
            }
        }
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                    return;
                _isSelected = value;
                Changed();
            }
        }
        public ImageSource? Thumbnail
        {
            get => _thumbnail;
            private set
            {
                _thumbnail = value;
                Changed();
            }
        }
        public Visibility ThumbnailLoadingVisibility => _thumbnailLoading ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AudioPreparingVisibility =>
            _audioStatus == AudioPreparationStatus.Preparing ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AudioFailedVisibility =>
            _audioStatus == AudioPreparationStatus.Failed ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Only the two derived visibility properties are notified, not AudioStatus itself.
        /// </summary>
        public AudioPreparationStatus AudioStatus
        {
            get => _audioStatus;
            set
            {
                if (_audioStatus == value)
                    return;
                _audioStatus = value;
                Changed(nameof(AudioPreparingVisibility));
                Changed(nameof(AudioFailedVisibility));
            }
        }
        public Rect ThumbnailViewbox
        {
            get => _thumbnailViewbox;
            private set
            {
                _thumbnailViewbox = value;
                Changed();
            }
        }
        public string Start => Format(Range.Start);
        public string End => Format(Range.End);
        public string Duration => Format(Range.Duration);
        public void UpdateVisuals(double pixelsPerSecond, ImageSource? thumbnail)
        {
            // Rows never shrink below 32 pixels: a 0.5 s range at 40 px/s computes 20 and is
            // widened to 32.
            Width = Math.Max(32, Range.Duration.TotalSeconds * pixelsPerSecond);
            // A null thumbnail keeps the current image and leaves the loading indicator as it was.
            if (thumbnail is not null)
            {
                Thumbnail = thumbnail;
                FinishThumbnailLoading();
            }
            // The viewbox crops a full-source thumbnail strip to this range in relative units; the
            // .001 floor prevents division by zero for a zero-length source. For a 100 s source
            // and a range starting at 25 s lasting 10 s, the viewbox is x 0.25, width 0.1.
            var sourceSeconds = Math.Max(.001, SourceDuration.TotalSeconds);
            ThumbnailViewbox = new(
                Math.Clamp(Range.Start.TotalSeconds / sourceSeconds, 0, 1),
                0,
                Math.Clamp(Range.Duration.TotalSeconds / sourceSeconds, .0001, 1),
                1);
        }
        /// <summary>
        /// One-way switch: nothing in this class sets the loading flag back to true.
        /// </summary>
        public void FinishThumbnailLoading()
        {
            if (!_thumbnailLoading) return;
            _thumbnailLoading = false;
            Changed(nameof(ThumbnailLoadingVisibility));
        }
        private void Changed([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Value-equal snapshot of a clip's identity, source, source length and timeline range.
    /// </summary>
    private sealed record TimelineClipState(
        Guid ClipId,
        string SourcePath,
        TimeSpan SourceDuration,
        TimelineRange Range);
}
