using System.Runtime.InteropServices;

namespace RalvaRel.App.Infrastructure;

/// <summary>
/// Tells whether the user's own desktop has the input. On the lock screen, UAC's secure desktop or
/// a screen saver it does not, and screen capture legitimately sees no new frames.
/// </summary>
public static class InputDesktopService
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(nint desktop);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformationW(nint handle, int index, char[] buffer, int length, out int needed);

    private const uint DesktopReadObjects = 0x0001;
    private const int UoiName = 2;

    public static bool IsReceivingInput()
    {
        // A desktop this session may not open (Winlogon's) is, by that fact, not the user's.
        var desktop = OpenInputDesktop(0, false, DesktopReadObjects);
        if (desktop == 0) return false;
        try
        {
            var name = new char[256];
            if (!GetUserObjectInformationW(desktop, UoiName, name, name.Length * sizeof(char), out _)) return false;
            return string.Equals(new string(name).TrimEnd('\0'), "Default", StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            CloseDesktop(desktop);
        }
    }
}
