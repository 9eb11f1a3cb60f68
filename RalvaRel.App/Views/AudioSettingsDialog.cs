/*
 * Base for the borderless modal audio dialogs, with a draggable title, a scrolling Body that
 * subclasses fill, and Cancel/confirm buttons. The ×, Cancel and Escape all call Finish(false),
 * while confirm calls Finish(true) only when TryAccept allows it. Finish stores Accepted and then
 * calls Close. OnClosing cancels that first close, awaits BeforeCloseAsync on the dispatcher, and
 * then closes for real. Subclasses override TryAccept to veto confirmation and BeforeCloseAsync to
 * run async work before the window goes away.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;

namespace RalvaRel.App.Views;

internal abstract class AudioSettingsDialog : Window
{
    /// <summary>
    /// Set once the deferred close has been queued, so further close requests during
    /// BeforeCloseAsync do not queue it again.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Becomes true only after BeforeCloseAsync completes or throws, letting the second Close pass
    /// straight through OnClosing.
    /// </summary>
    private bool _canClose;
    protected readonly StackPanel Body = new() { Margin = new Thickness(22, 4, 22, 8) };
    protected readonly Button ConfirmButton;
    /// <summary>
    /// Stays false unless confirmation passed TryAccept. It is set before Close, so callers reading
    /// it after the dialog returns see the final value.
    /// </summary>
    public bool Accepted { get; private set; }

    protected AudioSettingsDialog(string title, string confirm, double width = 610) {
        Title = title;
        Width = width;
        // Keeps the dialog 32 px narrower than the work area but never below 320 px. For example,
        // a 1920 px work area gives a MaxWidth of 1888.
        MaxWidth = Math.Max(320, SystemParameters.WorkArea.Width - 32);
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Brush("#101411");
        Foreground = Brush("#F0F3EE");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        UseLayoutRounding = true;
        // MakeButton, Input and AddChoice look up styles with FindResource, which throws for
        // missing keys, so this dictionary must be merged before any of them run.
        Resources.MergedDictionaries.Add(new ResourceDictionary {
            Source = new Uri("/RalvaRel;component/Views/SettingsResources.xaml", UriKind.Relative)
        });

        DockPanel root = new();
        DockPanel header = new() { Margin = new Thickness(22, 18, 18, 12) };
        Button close = MakeButton("×", Cancel);
        close.Width = 34;
        close.MinWidth = 0;
        // The close button is docked right and added before the title, so the title fills the
        // remaining header width.
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(Text(title, 23, false, true));
        // With WindowStyle.None there is no system title bar, so pressing on the title text drags
        // the window. Presses on the close button or empty header space do not drag.
        header.MouseLeftButtonDown += (_, e) => {
            if (e.OriginalSource is TextBlock && e.LeftButton == MouseButtonState.Pressed) DragMove();
        };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        StackPanel footer = new() {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(22, 12, 22, 20)
        };
        footer.Children.Add(MakeButton("Отмена", Cancel));
        ConfirmButton = MakeButton(confirm, Confirm, true);
        ConfirmButton.Margin = new Thickness(10, 0, 0, 0);
        footer.Children.Add(ConfirmButton);
        // The footer is docked before the scroll viewer is added, so the scroll viewer, as the
        // last child, fills the space between header and footer.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        ScrollViewer scroll = new() {
            Content = Body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = Math.Max(180, SystemParameters.WorkArea.Height - 190)
        };
        root.Children.Add(scroll);

        Border shell = new() {
            BorderBrush = Brush("#343D38"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = root
        };
        Content = shell;
        // Using the preview (tunneling) event catches Escape before a focused child such as a text
        // box can consume it.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Cancel(); } };
    }

    /// <summary>
    /// Return false to keep the dialog open after the user confirms.
    /// </summary>
    protected virtual bool TryAccept() => true;
    protected void Finish(bool accepted) { Accepted = accepted; Close(); }

    /// <summary>
    /// Awaited before the window actually closes, on every close path, including Finish and system
    /// close requests.
    /// </summary>
    protected virtual Task BeforeCloseAsync() => Task.CompletedTask;

    /// <summary>
    /// The first close is always cancelled. The real close is posted to the dispatcher instead of
    /// re-entering Close inside this handler, and the finally block ensures the window still closes
    /// if BeforeCloseAsync throws.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
        base.OnClosing(e);
        if (_canClose) return;
        e.Cancel = true;
        if (_closing) return;
        _closing = true;
        Dispatcher.BeginInvoke(new Action(async () => {
            try {
                await BeforeCloseAsync();
            } finally {
                _canClose = true;
                Close();
            }
        }));
    }

    void Cancel() => Finish(false);

    void Confirm() { if (TryAccept()) Finish(true); }

    /// <summary>
    /// The primary button becomes IsDefault, so Enter triggers confirm through the Click handler.
    /// </summary>
    protected System.Windows.Controls.Button MakeButton(string label, Action clicked, bool primary = false) {
        Button button = new() { Content = label, Style = (Style)FindResource(primary ? "SettingsButton" : "SettingsSecondaryButton"), Height = 38, MinWidth = 0, Padding = new Thickness(14, 0, 14, 0), Focusable = true };
        button.IsDefault = primary;
        button.Click += (_, _) => clicked();
        return button;
    }

    protected System.Windows.Controls.TextBox Input(string value) {
        return new TextBox { Text = value, Style = (Style)FindResource("SettingsTextBox"), Margin = new Thickness(0, 6, 0, 15) };
    }

    protected System.Windows.Controls.TextBlock Text(string value, double size = 14, bool muted = false, bool bold = false) => new() {
        Text = value,
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = Brush(muted ? "#9BA69F" : "#F0F3EE"),
        TextWrapping = TextWrapping.Wrap
    };

    protected static SolidColorBrush Brush(string color) => (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;

    /// <summary>
    /// The percentage is docked right first so the name column fills the middle. The description
    /// stays on one trimmed line, and its tooltip shows the full text.
    /// </summary>
    protected FrameworkElement SourceLabel(AudioRoutingSource source) {
        DockPanel content = new() { LastChildFill = true };
        TextBlock percent = Text($"{source.VolumePercent}% ", 14, true);
        percent.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(percent, Dock.Right);
        content.Children.Add(percent);

        Path icon = new() { Data = source.IconGeometry, Stroke = Brush("#ADFF2F"), StrokeThickness = 1.8, Width = 22, Height = 24, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(icon);

        StackPanel labels = new();
        labels.Children.Add(Text(source.Name, 14, false, true));
        TextBlock description = Text(source.Description, 12, true);
        description.TextTrimming = TextTrimming.CharacterEllipsis;
        description.TextWrapping = TextWrapping.NoWrap;
        description.ToolTip = source.Description;
        labels.Children.Add(description);
        content.Children.Add(labels);
        return content;
    }
}
