/*
 * Custom title bar that drives its host window's minimize, maximize/restore, close and drag. It
 * finds the window on Loaded and subscribes to StateChanged to keep the maximize glyph and tooltip
 * in step, then unsubscribes on Unloaded. Every handler does nothing while no window is attached.
 * Dragging a maximized window first restores it under the cursor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RalvaRel.App.Views;

public partial class WindowTitleBar : UserControl
{
    private Window? _window;

    public WindowTitleBar()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Null when the control is not hosted in a window; the handlers then stay inert.
        _window = Window.GetWindow(this);
        if (_window is null)
        {
            return;
        }

        _window.StateChanged += WindowStateChanged;
        UpdateMaximizeGlyph();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
        {
            // Unsubscribing stops the window from keeping this control alive and calling it after
            // unload.
            _window.StateChanged -= WindowStateChanged;
        }
        _window = null;
    }

    private void WindowStateChanged(object? sender, EventArgs e) => UpdateMaximizeGlyph();

    private void UpdateMaximizeGlyph()
    {
        if (_window is null)
        {
            return;
        }

        MaximizeButton.Content = _window.WindowState == WindowState.Maximized ? "❐" : "□";
        MaximizeButton.ToolTip = _window.WindowState == WindowState.Maximized ? "Восстановить" : "Развернуть";
    }

    private void DragAreaMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_window is null || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // A double click toggles maximize and does not start a drag.
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        if (_window.WindowState == WindowState.Maximized)
        {
            var cursor = e.GetPosition(_window);
            // Left and Top are screen DIPs, so the cursor is taken to the screen first; on a second
            // monitor the window's own coordinates differ from them.
            var screen = PresentationSource.FromVisual(_window)?.CompositionTarget?.TransformFromDevice.Transform(_window.PointToScreen(cursor)) ?? cursor;
            // Keeps the cursor at the same fraction of the width. Clicking at x=960 on a 1920-wide
            // window gives 0.5, so a restored width of 800 puts Left at 400 left of the cursor;
            // Max avoids dividing by zero.
            var relative = cursor.X / Math.Max(1, _window.ActualWidth);
            var restoredWidth = _window.RestoreBounds.Width;
            _window.WindowState = WindowState.Normal;
            _window.Left = screen.X - restoredWidth * relative;
            // Keeps the cursor at the same vertical offset from the window's top edge.
            _window.Top = screen.Y - cursor.Y;
        }

        try
        {
            _window.DragMove();
        }
        catch (InvalidOperationException)
        {
            // The window can finish moving before the drag handoff is processed.
        }
    }

    private void MinimizeClick(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
        {
            _window.WindowState = WindowState.Minimized;
        }
    }

    private void MaximizeClick(object sender, RoutedEventArgs e) => ToggleMaximize();

    private void ToggleMaximize()
    {
        // Windows that can't be resized are never maximized or restored from here.
        if (_window is null || _window.ResizeMode == ResizeMode.NoResize)
        {
            return;
        }

        _window.WindowState = _window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void CloseClick(object sender, RoutedEventArgs e) => _window?.Close();
}
