/*
 * Handles the screenshot shortcut and the capture itself. Shortcuts that map to a Windows hotkey
 * registration go through HotkeyService. Any other shortcut installs a low-level keyboard hook,
 * whose key events feed a matcher that fires on the release ending a matching chord. Presses from
 * either path are raised as Pressed on the window's thread. CaptureAsync copies one monitor on a
 * worker thread, encodes it to a hidden partial file, and renames it into place.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using RalvaRel.Core.Models;

namespace RalvaRel.App.Services;

internal sealed class ScreenshotHotkeyService : IGlobalHotkey, IDisposable
{
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
    private delegate nint KeyboardProc(int code, nint message, nint data);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int type, KeyboardProc callback, nint module, uint threadId);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint GetModuleHandle(string moduleName);

    private const int WhKeyboardLl = 13, WmKeyDown = 0x100, WmKeyUp = 0x101, WmSysKeyDown = 0x104, WmSysKeyUp = 0x105;
    private readonly HotkeyService _windowsHotkey;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Held in a field so the delegate stays alive while native code calls it; a collected delegate
    /// would crash the hook.
    /// </summary>
    private readonly KeyboardProc _hookProc;
    private nint _hook;
    private ScreenshotHotkeyMatcher? _matcher;

    internal ScreenshotHotkeyService(System.Windows.Window window, int hotkeyId)
    {
        _dispatcher = window.Dispatcher;
        _windowsHotkey = new HotkeyService(window, hotkeyId);
        // Registered-hotkey presses are forwarded unchanged as this service's Pressed event.
        _windowsHotkey.Pressed += (_, _) => Pressed?.Invoke(this, EventArgs.Empty);
        _hookProc = OnKeyboardEvent;
    }
    public event EventHandler? Pressed;

    public bool TrySet(string? text)
    {
        if (!ScreenshotShortcut.TryParse(text, out var shortcut)) return false;
        // Clears the previous matcher, hook and registration first, so only one mechanism is
        // active after each call.
        Suspend();
        // If registration fails, false is returned with everything already suspended.
        if (shortcut.WindowsRegistration is { } registration) return _windowsHotkey.TrySet(registration.ToString());
        // A null module name gives this process's module handle; thread id 0 hooks keyboard input
        // for the whole desktop.
        _hook = SetWindowsHookEx(WhKeyboardLl, _hookProc, GetModuleHandle(null!), 0);
        if (_hook == IntPtr.Zero) return false;
        _matcher = new ScreenshotHotkeyMatcher(shortcut);
        return true;
    }

    private nint OnKeyboardEvent(int code, nint message, nint data)
    {
        if (code == 0 && _matcher is { } matcher)
        {
            // The first field of the data the hook receives is the virtual-key code.
            var key = (System.Windows.Forms.Keys)System.Runtime.InteropServices.Marshal.ReadInt32(data);
            var activated = message.ToInt32() switch
            {
                WmKeyDown or WmSysKeyDown => matcher.Update(key, true),
                WmKeyUp or WmSysKeyUp => matcher.Update(key, false),
                _ => false
            };
            // Raised later on the dispatcher; the check drops the press if TrySet or Suspend
            // replaced the matcher in the meantime.
            if (activated) _ = _dispatcher.InvokeAsync(() =>
            {
                if (ReferenceEquals(_matcher, matcher))
                    Pressed?.Invoke(this, EventArgs.Empty);
            });
        }
        // Every event is passed on, so other applications still receive the shortcut keys.
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    public void Suspend()
    {
        _matcher = null;
        if (_hook != IntPtr.Zero) { UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }
        _windowsHotkey.Suspend();
    }
    public void Dispose() { Suspend(); _windowsHotkey.Dispose(); }
}

internal sealed class ScreenshotHotkeyMatcher
{
    private ScreenshotShortcut _shortcut;
    private readonly HashSet<System.Windows.Forms.Keys> _held;
    private bool _armed;

    public ScreenshotHotkeyMatcher(ScreenshotShortcut shortcut)
    {
        _shortcut = shortcut;
        _held = new HashSet<System.Windows.Forms.Keys>();
    }

    /// <summary>
    /// Key-down only records a key and re-evaluates the match, and auto-repeat of a held key leaves
    /// it untouched. Key-up returns and clears the armed state. Example for Ctrl+Shift: Ctrl down,
    /// Shift down arms; Shift up returns true, then Ctrl up returns false.
    /// </summary>
    internal bool Update(System.Windows.Forms.Keys key, bool down)
    {
        if (down)
        {
            if (_held.Add(key)) _armed = _shortcut.Matches(_held);
            return false;
        }
        // A PrintScreen release with no recorded press is treated as pressed just before it, so
        // the key can still complete a match.
        if (key == System.Windows.Forms.Keys.PrintScreen && _held.Add(key)) _armed = _shortcut.Matches(_held);
        // Releasing a key that was never seen down returns false and leaves the armed state set.
        if (!_held.Remove(key)) return false;
        var activated = _armed;
        _armed = false;
        return activated;
    }
}

public static class ScreenshotService
{
    /// <summary>
    /// Captures one complete physical monitor without using Windows.Graphics.Capture/Direct3D.
    /// </summary>
    public static Task<string> CaptureAsync(
        MonitorInfo monitor,
        string folder,
        ScreenshotQuality quality,
        CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(folder);
            // Original quality is saved as PNG; every other quality is saved as JPEG.
            var png = quality == ScreenshotQuality.Original;
            var extension = png ? "png" : "jpg";
            // The millisecond timestamp plus a GUID keeps names unique; the partial name starts
            // with a dot and ends in .partial.
            var name = $"Screenshot-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.{extension}";
            var final = Path.Combine(folder, name);
            var partial = Path.Combine(folder, "." + name + ".partial");
            // The monitor's bounds are physical pixels; under the process's system DPI awareness a
            // monitor scaled unlike the primary one would be copied from scaled coordinates.
            var dpiContext = MonitorService.SetThreadDpiAwarenessContext(MonitorService.PerMonitorAwareV2);
            try
            {
                using var bitmap = new Bitmap(monitor.Width, monitor.Height, PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.CopyFromScreen(monitor.X, monitor.Y, 0, 0,
                        new Size(monitor.Width, monitor.Height), CopyPixelOperation.SourceCopy);
                cancellationToken.ThrowIfCancellationRequested();

                if (png) bitmap.Save(partial, ImageFormat.Png);
                else
                {
                    using var encoderParameters = new EncoderParameters(1);
                    // Quality 75 for Compressed, 90 for any other non-Original setting.
                    encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality,
                        quality == ScreenshotQuality.Compressed ? 75L : 90L);
                    var jpeg = ImageCodecInfo.GetImageEncoders()
                        .First(codec => codec.MimeType == "image/jpeg");
                    bitmap.Save(partial, jpeg, encoderParameters);
                }
                cancellationToken.ThrowIfCancellationRequested();
                // The move comes after encoding and a final cancellation check, so a cancelled
                // capture leaves no finished image.
                File.Move(partial, final);
                return final;
            }
            finally
            {
                // The previous awareness is restored only when the set call returned a non-zero
                // context.
                if (dpiContext != 0) MonitorService.SetThreadDpiAwarenessContext(dpiContext);
                // Removes the partial file after a failure or cancellation; after success it has
                // already been moved away.
                if (File.Exists(partial)) File.Delete(partial);
            }
        }, cancellationToken);
}
