using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RalvaRel.App.Services;

/// <summary>
/// A system-wide shortcut that raises Pressed while it is set; Suspend releases it until the next
/// TrySet.
/// </summary>
public interface IGlobalHotkey
{
    event EventHandler? Pressed;
    bool TrySet(string? text);
    void Suspend();
}

/// <summary>
/// Modifiers and one key in the form RegisterHotKey takes them. ToString gives the text that the
/// settings store, for example "Ctrl+Alt+F10", and that HotkeyService.TryParse reads back.
/// </summary>
public sealed record Hotkey(uint Modifiers, int KeyCode)
{
    internal const uint Alt = 0x1, Control = 0x2, Shift = 0x4, Win = 0x8;

    public override string ToString()
    {
        var parts = new List<string>(5);
        if ((Modifiers & Control) != 0) parts.Add("Ctrl");
        if ((Modifiers & Alt) != 0) parts.Add("Alt");
        if ((Modifiers & Shift) != 0) parts.Add("Shift");
        if ((Modifiers & Win) != 0) parts.Add("Win");
        parts.Add(KeyNames.NameOf(KeyCode));
        return string.Join("+", parts);
    }
}

/// <summary>
/// One global hotkey registered on a window's handle; WM_HOTKEY with this id raises Pressed on the
/// window's thread.
/// </summary>
public sealed class HotkeyService : IGlobalHotkey, IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint window, int id);

    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Holding the chord down must not repeat the action.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;
    private readonly Window _window;
    private readonly int _id;
    private HwndSource? _source;
    private nint _handle;
    private bool _registered;

    public HotkeyService(Window window, int hotkeyId)
    {
        _window = window;
        _id = hotkeyId;
    }

    public event EventHandler? Pressed;

    /// <summary>
    /// Replaces the current registration. False for text that does not parse (the current chord
    /// stays) or for a chord that another program already holds (none is registered then).
    /// </summary>
    public bool TrySet(string? text)
    {
        if (!TryParse(text, out var hotkey)) return false;
        Suspend();
        if (_source is null)
        {
            // The handle is created here if the window has not been shown yet.
            _handle = new WindowInteropHelper(_window).EnsureHandle();
            _source = HwndSource.FromHwnd(_handle);
            _source.AddHook(OnMessage);
        }
        _registered = RegisterHotKey(_handle, _id, hotkey.Modifiers | ModNoRepeat, (uint)hotkey.KeyCode);
        return _registered;
    }

    public void Suspend()
    {
        if (!_registered) return;
        UnregisterHotKey(_handle, _id);
        _registered = false;
    }

    public void Dispose()
    {
        Suspend();
        _source?.RemoveHook(OnMessage);
        _source = null;
    }

    private nint OnMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmHotkey && wParam == _id && _registered)
        {
            handled = true;
            Pressed?.Invoke(this, EventArgs.Empty);
        }
        return 0;
    }

    /// <summary>
    /// Reads "Ctrl+Alt+Shift+Win+Key" with any subset of the modifiers in any order and one
    /// non-modifier key named as in Windows Forms (F10, D1, PrintScreen, OemMinus...).
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out Hotkey? hotkey)
    {
        hotkey = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        uint modifiers = 0;
        int? key = null;
        foreach (var part in text.Split('+', StringSplitOptions.TrimEntries))
        {
            uint modifier = part.ToUpperInvariant() switch
            {
                "CTRL" => Hotkey.Control,
                "ALT" => Hotkey.Alt,
                "SHIFT" => Hotkey.Shift,
                "WIN" => Hotkey.Win,
                _ => 0,
            };
            if (modifier != 0)
            {
                if ((modifiers & modifier) != 0) return false;
                modifiers |= modifier;
                continue;
            }
            // Exactly one key, and never a modifier key on its own.
            if (key is not null || !KeyNames.TryGetCode(part, out var code) || KeyNames.IsModifier(code)) return false;
            key = code;
        }
        if (key is null) return false;
        hotkey = new Hotkey(modifiers, key.Value);
        return true;
    }
}

/// <summary>
/// Names of the keyboard keys by virtual-key code, as System.Windows.Forms.Keys spells them. The
/// table stands apart from Forms so shortcut text can be read without loading it; where Forms has
/// several names for one key, the first here is the one written.
/// </summary>
internal static class KeyNames
{
    private static readonly Dictionary<string, int> Codes = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<int, string> Names = new();

    static KeyNames()
    {
        const string named = "Back=8 Tab=9 Clear=12 Enter=13 Return=13 ShiftKey=16 ControlKey=17 Menu=18 Pause=19 " +
            "CapsLock=20 Capital=20 Escape=27 Space=32 PageUp=33 Prior=33 PageDown=34 Next=34 End=35 Home=36 " +
            "Left=37 Up=38 Right=39 Down=40 PrintScreen=44 Snapshot=44 Insert=45 Delete=46 LWin=91 RWin=92 " +
            "Apps=93 Sleep=95 Multiply=106 Add=107 Subtract=109 Decimal=110 Divide=111 NumLock=144 Scroll=145 " +
            "LShiftKey=160 RShiftKey=161 LControlKey=162 RControlKey=163 LMenu=164 RMenu=165 BrowserBack=166 " +
            "BrowserForward=167 BrowserRefresh=168 BrowserStop=169 BrowserSearch=170 BrowserFavorites=171 " +
            "BrowserHome=172 VolumeMute=173 VolumeDown=174 VolumeUp=175 MediaNextTrack=176 MediaPreviousTrack=177 " +
            "MediaStop=178 MediaPlayPause=179 LaunchMail=180 SelectMedia=181 LaunchApplication1=182 " +
            "LaunchApplication2=183 OemSemicolon=186 Oem1=186 Oemplus=187 Oemcomma=188 OemMinus=189 OemPeriod=190 " +
            "OemQuestion=191 Oem2=191 Oemtilde=192 Oem3=192 OemOpenBrackets=219 Oem4=219 OemPipe=220 Oem5=220 " +
            "OemCloseBrackets=221 Oem6=221 OemQuotes=222 Oem7=222 Oem8=223 OemBackslash=226 Oem102=226";
        foreach (var pair in named.Split(' '))
        {
            var separator = pair.IndexOf('=');
            Add(pair[..separator], int.Parse(pair[(separator + 1)..]));
        }
        for (var letter = 'A'; letter <= 'Z'; letter++) Add(letter.ToString(), letter);
        for (var digit = 0; digit <= 9; digit++) { Add("D" + digit, 0x30 + digit); Add("NumPad" + digit, 0x60 + digit); }
        for (var function = 1; function <= 24; function++) Add("F" + function, 0x6F + function);
    }

    private static void Add(string name, int code)
    {
        Codes[name] = code;
        Names.TryAdd(code, name);
    }

    internal static bool TryGetCode(string name, out int code) => Codes.TryGetValue(name, out code);

    internal static bool IsKnown(int code) => Names.ContainsKey(code);

    internal static string NameOf(int code) => Names.TryGetValue(code, out var name) ? name : code.ToString();

    internal static bool IsModifier(int code) => code is 16 or 17 or 18 or 91 or 92 or >= 160 and <= 165;
}
