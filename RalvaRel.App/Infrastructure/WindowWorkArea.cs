using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace RalvaRel.App.Infrastructure;

/// <summary>
/// Keeps a window inside the work area of the monitor it is on, so a tall dialog on a small or
/// scaled screen is neither hidden behind the taskbar nor pushed off screen.
/// </summary>
public static class WindowWorkArea
{
    public static void Attach(Window window)
    {
        window.SourceInitialized += (_, _) => Fit(window);
        window.SizeChanged += (_, _) => Fit(window);
    }

    private static void Fit(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0 || window.WindowState != WindowState.Normal) return;
        // WinForms reports the work area in physical pixels; WPF positions in DIPs.
        var area = Forms.Screen.FromHandle(handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(window);
        var left = area.Left / dpi.DpiScaleX;
        var top = area.Top / dpi.DpiScaleY;
        var width = area.Width / dpi.DpiScaleX;
        var height = area.Height / dpi.DpiScaleY;
        window.MaxWidth = width;
        window.MaxHeight = height;
        if (double.IsNaN(window.Left) || double.IsNaN(window.Top)) return;
        // A window placed off every screen on purpose (the self-tests' windows) stays where it was put.
        var bounds = new System.Drawing.Rectangle((int)(window.Left * dpi.DpiScaleX), (int)(window.Top * dpi.DpiScaleY),
            (int)(window.ActualWidth * dpi.DpiScaleX), (int)(window.ActualHeight * dpi.DpiScaleY));
        if (!Forms.Screen.AllScreens.Any(screen => screen.Bounds.IntersectsWith(bounds))) return;
        window.Left = Math.Clamp(window.Left, left, Math.Max(left, left + width - window.ActualWidth));
        window.Top = Math.Clamp(window.Top, top, Math.Max(top, top + height - window.ActualHeight));
    }
}
