/*
 * Nested helper types for the editor window: immutable records for taking snapshots of timeline
 * clips and markers, a mutable marker whose identity is fixed, a bindable media-library row, a
 * drag-preview adorner and an audio preparation status. The row raises property-change
 * notifications for its derived display strings whenever the values behind them change.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RalvaRel.App.ViewModels;
using RalvaRel.Core.Models;

namespace RalvaRel.App.Views;

public partial class EditorWindow : Window
{
    /// <summary>
    /// Positional record, so two states are equal when all four values match.
    /// </summary>
    private sealed record TimelineMarkerState(Guid Id, Guid ClipId, TimeSpan SourceTime, string Label);

    /// <summary>
    /// Record equality here compares the two array references, not the elements inside them.
    /// </summary>
    private sealed record TimelineSnapshot(TimelineClipState[] Clips, TimelineMarkerState[] Markers);

    /// <summary>
    /// Only Id is fixed at construction, so a marker can be moved to another clip, retimed or
    /// relabelled in place while keeping its identity.
    /// </summary>
    private sealed class TimelineMarker
    {
        public TimelineMarker(Guid id, Guid clipId, TimeSpan sourceTime, string label)
        {
            Id = id;
            ClipId = clipId;
            SourceTime = sourceTime;
            Label = label;
        }

        public Guid Id { get; }

        public Guid ClipId { get; set; }

        public TimeSpan SourceTime { get; set; }

        public string Label { get; set; }
    }

    private sealed class MediaFileRow : INotifyPropertyChanged
    {
        private TimeSpan duration;
        private ImageSource? thumbnail;
        private bool thumbnailLoading;

        public MediaFileRow(string filePath, DateTime createdAt, DateTime lastWriteTimeUtc, long length)
        {
            FilePath = filePath;
            CreatedAt = createdAt;
            LastWriteTimeUtc = lastWriteTimeUtc;
            Length = length;
        }

        public string FilePath { get; }

        /// <summary>
        /// Computed on each read; FilePath never changes, so no notification is needed for it.
        /// </summary>
        public string Name => Path.GetFileName(FilePath);

        public DateTime CreatedAt { get; }

        public DateTime LastWriteTimeUtc { get; }

        public long Length { get; }

        public ImageSource? Thumbnail => thumbnail;

        public Visibility ThumbnailLoadingVisibility => thumbnailLoading ? Visibility.Visible : Visibility.Collapsed;

        public string DateText => CreatedAt.ToString("dd.MM.yyyy  HH:mm");

        public string SizeText => FormatBytes(Length);

        /// <summary>
        /// A zero or negative duration shows an ellipsis, so a row can be listed before its
        /// duration is known.
        /// </summary>
        public string DurationText => Duration > TimeSpan.Zero ? Format(Duration) : "…";

        public TimeSpan Duration
        {
            get => duration;
            set
            {
                // Equal values are ignored; otherwise Duration and the two strings built from it,
                // Metadata and DurationText, are all raised so their bindings refresh.
                if (duration == value)
                {
                    return;
                }

                duration = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Duration)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Metadata)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationText)));
            }
        }

        public string Metadata => $"{CreatedAt:dd.MM.yyyy  HH:mm}  ·  {DurationText}  ·  {FormatBytes(Length)}";

        /// <summary>
        /// Always clears the loading flag and raises both notifications, even when the same image
        /// is set again.
        /// </summary>
        public void SetThumbnail(ImageSource? thumbnail)
        {
            this.thumbnail = thumbnail;
            thumbnailLoading = false;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThumbnailLoadingVisibility)));
        }

        /// <summary>
        /// Notifies only on an actual change of the flag.
        /// </summary>
        public void SetThumbnailLoading(bool loading)
        {
            if (thumbnailLoading == loading)
            {
                return;
            }

            thumbnailLoading = loading;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThumbnailLoadingVisibility)));
        }

        /// <summary>
        /// Sizes of 1024³ bytes and up get one decimal in gigabytes, for example 1610612736 gives
        /// 1.5 ГБ with the current culture's separator. Smaller sizes are rounded to whole
        /// megabytes, so 307200 bytes shows 0 МБ.
        /// </summary>
        private static string FormatBytes(long bytes)
            => bytes >= 1024L * 1024L * 1024L
                ? $"{bytes / 1024d / 1024d / 1024d:0.0} ГБ"
                : $"{bytes / 1024d / 1024d:0} МБ";

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private sealed class ClipDragAdorner : Adorner
    {
        private readonly VisualBrush preview;
        private readonly double width;
        private readonly double height;
        private double left;
        private double top;

        public ClipDragAdorner(UIElement adornedElement, Visual source, double width, double height)
            : base(adornedElement)
        {
            // Without this the adorner would take mouse hits, and drop targets under the cursor
            // would not receive them during the drag.
            IsHitTestVisible = false;
            // The brush paints the live source visual, stretched to fill the given width and
            // height.
            preview = new VisualBrush(source)
            {
                Stretch = Stretch.Fill
            };
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Stores the new offset and calls InvalidateVisual so that OnRender draws the preview
        /// again at that spot.
        /// </summary>
        public void MoveTo(double left, double top)
        {
            this.left = left;
            this.top = top;
            InvalidateVisual();
        }

        /// <summary>
        /// The preview is drawn at 0.82 opacity; after Pop, the 2-pixel green outline is drawn at
        /// full opacity over the same rounded rectangle.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var rect = new Rect(left, top, width, height);
            drawingContext.PushOpacity(0.82);
            drawingContext.DrawRoundedRectangle(preview, null, rect, 3, 3);
            drawingContext.Pop();
            drawingContext.DrawRoundedRectangle(
                null,
                new Pen(new SolidColorBrush(Color.FromRgb(183, 245, 42)), 2),
                rect,
                3,
                3);
        }
    }

    private enum AudioPreparationStatus
    {
        Ready,
        Preparing,
        Failed
    }
}
