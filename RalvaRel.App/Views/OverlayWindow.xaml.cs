using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using RalvaRel.Core.Models;

namespace RalvaRel.App.Views;

/// <summary>
/// The buffer indicator over the game. At run time it is click-through and never takes focus, and
/// its owner feeds it through Update. In placement mode it shows sample values and is dragged into
/// place; Enter accepts and Escape cancels.
/// </summary>
public sealed partial class OverlayWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;
    private OverlayDisplayMode _mode;
    private double _scale;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(nint window, int index, int value);

    public OverlayWindow(AppSettings settings, bool placementMode)
    {
        InitializeComponent();
        SelectedScale = settings.OverlayScale;
        UpdatePlacementAppearance(settings.OverlayMode, settings.OverlayScale);
        // Until a place is chosen the overlay sits 24 px from the top right of the primary work
        // area, as the settings preview shows it.
        var (width, _) = BaseSize(_mode);
        Left = settings.OverlayPositionSet ? settings.OverlayLeft : SystemParameters.WorkArea.Right - width * _scale - 24;
        Top = settings.OverlayPositionSet ? settings.OverlayTop : SystemParameters.WorkArea.Top + 24;
        SelectedLeft = Left;
        SelectedTop = Top;
        if (placementMode)
        {
            Card.BorderBrush = (System.Windows.Media.Brush)FindResource("AccentBrush");
            Cursor = Cursors.SizeAll;
            ToolTip = "Перетащите индикатор. Enter — готово, Esc — отмена.";
            MouseLeftButtonDown += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };
            KeyDown += OnPlacementKeyDown;
            Update(65, TimeSpan.FromMinutes(settings.BufferMinutes * 0.35));
        }
        else
        {
            ShowActivated = false;
            IsHitTestVisible = false;
            SourceInitialized += (_, _) =>
            {
                // Clicks go through to the game, and the overlay never steals focus or shows in
                // Alt+Tab.
                var handle = new WindowInteropHelper(this).Handle;
                SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExTransparent | WsExToolWindow | WsExNoActivate);
            };
            Update(0, TimeSpan.FromMinutes(settings.BufferMinutes));
        }
    }

    public event EventHandler? PlacementAccepted;
    public event EventHandler? PlacementCanceled;
    public double SelectedLeft { get; private set; }
    public double SelectedTop { get; private set; }
    public double SelectedScale { get; private set; }

    /// <summary>
    /// Progress mode is 311×86 and time mode 267×60 before scaling.
    /// </summary>
    private static (double Width, double Height) BaseSize(OverlayDisplayMode mode)
        => mode == OverlayDisplayMode.TimeRemaining ? (267, 60) : (311, 86);

    public void UpdatePlacementAppearance(OverlayDisplayMode mode, double scale)
    {
        _mode = mode;
        _scale = Math.Clamp(double.IsFinite(scale) ? scale : 1, 0.6, 2);
        var (width, height) = BaseSize(mode);
        Card.Width = width;
        Card.Height = height;
        CardScale.ScaleX = CardScale.ScaleY = _scale;
        ProgressPanel.Visibility = mode == OverlayDisplayMode.TimeRemaining ? Visibility.Collapsed : Visibility.Visible;
        TimePanel.Visibility = mode == OverlayDisplayMode.TimeRemaining ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Called by the owner on each tick: how full the buffer is, 0–100, and how long until it is
    /// full. Only the value of the settings' mode is on screen.
    /// </summary>
    public void Update(double progressPercent, TimeSpan remaining)
    {
        var percent = Math.Clamp(double.IsFinite(progressPercent) ? progressPercent : 0, 0, 100);
        ProgressBar.Value = percent;
        ProgressText.Text = $"{percent:0}%";
        var seconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
        TimeText.Text = $"{seconds / 60:00}:{seconds % 60:00}";
    }

    public void CapturePlacement()
    {
        SelectedLeft = Left;
        SelectedTop = Top;
        SelectedScale = _scale;
    }

    private void OnPlacementKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) PlacementAccepted?.Invoke(this, EventArgs.Empty);
        else if (e.Key == Key.Escape) PlacementCanceled?.Invoke(this, EventArgs.Empty);
        else return;
        e.Handled = true;
    }
}
