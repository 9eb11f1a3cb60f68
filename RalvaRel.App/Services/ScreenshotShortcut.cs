using System.Diagnostics.CodeAnalysis;
using Forms = System.Windows.Forms;

namespace RalvaRel.App.Services;

/// <summary>
/// The screenshot shortcut: one to three keyboard keys held together, modifiers included, such as
/// "PrintScreen", "Ctrl+PrintScreen" or "Ctrl+Shift". Left and right modifier keys count as one.
/// </summary>
public sealed class ScreenshotShortcut
{
    private const int ShiftCode = 16, ControlCode = 17, AltCode = 18, WinCode = 91;
    private readonly int[] _keys;

    private ScreenshotShortcut(IEnumerable<int> keys)
    {
        // Modifiers first in the order the recording hotkeys write them, then the other keys by
        // code, so one chord always gives one text whatever order its keys were pressed in.
        _keys = keys.OrderBy(key => key switch { ControlCode => 0, AltCode => 1, ShiftCode => 2, WinCode => 3, _ => 4 })
            .ThenBy(key => key).ToArray();
        Text = string.Join("+", _keys.Select(key => key switch
        {
            ControlCode => "Ctrl",
            AltCode => "Alt",
            ShiftCode => "Shift",
            WinCode => "Win",
            _ => KeyNames.NameOf(key),
        }));
        var others = _keys.Where(key => !KeyNames.IsModifier(key)).ToArray();
        // Windows registers modifiers with exactly one other key. A bare key or any other chord is
        // watched by the low-level keyboard hook, which also leaves the key to other programs.
        if (others.Length == 1 && others.Length < _keys.Length)
        {
            uint modifiers = 0;
            foreach (var key in _keys)
                modifiers |= key switch { ControlCode => Hotkey.Control, AltCode => Hotkey.Alt, ShiftCode => Hotkey.Shift, WinCode => Hotkey.Win, _ => 0u };
            WindowsRegistration = new Hotkey(modifiers, others[0]);
        }
    }

    public string Text { get; }

    public Hotkey? WindowsRegistration { get; }

    public static bool TryParse(string? text, [NotNullWhen(true)] out ScreenshotShortcut? shortcut)
    {
        shortcut = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var keys = new List<int>();
        foreach (var part in text.Split('+', StringSplitOptions.TrimEntries))
        {
            int code;
            switch (part.ToUpperInvariant())
            {
                case "CTRL": code = ControlCode; break;
                case "ALT": code = AltCode; break;
                case "SHIFT": code = ShiftCode; break;
                case "WIN": code = WinCode; break;
                default:
                    if (!KeyNames.TryGetCode(part, out code)) return false;
                    code = Normalize(code);
                    break;
            }
            if (keys.Contains(code)) return false;
            keys.Add(code);
        }
        return TryCreateFromKeyCodes(keys, out shortcut);
    }

    public static bool IsKeyboardKey(Forms.Keys key) => KeyNames.IsKnown((int)key);

    public static bool TryCreate(IEnumerable<Forms.Keys> keys, [NotNullWhen(true)] out ScreenshotShortcut? shortcut)
    {
        var codes = new List<int>();
        foreach (var key in keys) codes.Add((int)key);
        return TryCreateFromKeyCodes(codes, out shortcut);
    }

    /// <summary>
    /// True when the held keys are exactly this chord, either left or right modifier standing for
    /// its kind.
    /// </summary>
    public bool Matches(HashSet<Forms.Keys> held)
    {
        var codes = new List<int>(held.Count);
        foreach (var key in held) codes.Add((int)key);
        return MatchesKeyCodes(codes);
    }

    // The Forms-free forms below keep the chord rules testable without the Windows Desktop runtime.
    internal static bool TryCreateFromKeyCodes(IEnumerable<int> keyCodes, [NotNullWhen(true)] out ScreenshotShortcut? shortcut)
    {
        var keys = keyCodes.Select(Normalize).Distinct().ToList();
        shortcut = keys.Count is >= 1 and <= 3 && keys.All(KeyNames.IsKnown) ? new ScreenshotShortcut(keys) : null;
        return shortcut is not null;
    }

    internal bool MatchesKeyCodes(IEnumerable<int> heldCodes)
        => heldCodes.Select(Normalize).ToHashSet().SetEquals(_keys);

    private static int Normalize(int code) => code switch
    {
        160 or 161 => ShiftCode,
        162 or 163 => ControlCode,
        164 or 165 => AltCode,
        92 => WinCode,
        _ => code,
    };
}
