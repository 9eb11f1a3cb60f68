using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using RalvaRel.Core.Models;

namespace RalvaRel.App.Services;

/// <summary>
/// A visible top-level window of a program that has an audio session, offered as an application
/// sound source. Executable is the file name that OBS matches ("game.exe").
/// </summary>
public sealed class AudioApplicationWindow
{
    private AudioApplicationWindow(string title, string windowClass, string executable)
    {
        WindowTitle = title;
        WindowClass = windowClass;
        Executable = executable;
    }

    public string WindowTitle { get; }
    public string WindowClass { get; }
    public string Executable { get; }
    public string DisplayName => Executable + " · " + WindowTitle;

    /// <summary>
    /// The track is 1-based. Track 1 gives mask 1, and track 3 gives mask 4 (1 &lt;&lt; 2).
    /// </summary>
    public ApplicationAudioRoute CreateRoute(int track) => new()
    {
        WindowTitle = WindowTitle,
        WindowClass = WindowClass,
        Executable = Executable,
        TrackMask = 1 << (track - 1)
    };

    public override string ToString() => DisplayName;

    /// <summary>
    /// One window per executable, this process left out. A program counts as making sound when
    /// any process of the same executable holds a live session on an output device, because
    /// browsers play from a helper process that has no window.
    /// </summary>
    public static IReadOnlyList<AudioApplicationWindow> List()
    {
        // Sounding executables are gathered once, before the window walk, so every window is
        // tested against the same snapshot.
        var sounding = SoundingExecutables();
        var own = Environment.ProcessId;
        // Caches process id to executable, so a process with many windows is looked up once.
        var names = new Dictionary<int, string>();
        var windows = new List<AudioApplicationWindow>();
        EnumWindows((handle, _) =>
        {
            // Only visible windows without an owner count as program windows. Owned windows are
            // dialogs and tool windows of some other window. Returning true keeps the enumeration
            // going.
            if (!IsWindowVisible(handle) || GetWindow(handle, GwOwner) != 0) return true;
            var length = GetWindowTextLength(handle);
            // Untitled windows are skipped. The length also sizes the title buffer below.
            if (length == 0) return true;
            GetWindowThreadProcessId(handle, out var processId);
            if (processId == own) return true;
            if (!names.TryGetValue(processId, out var executable))
                names[processId] = executable = ExecutableOf(processId);
            // An empty name means the process has exited. Only the first window met for each
            // executable is kept.
            if (executable.Length == 0 || !sounding.Contains(executable)
                || windows.Any(window => string.Equals(window.Executable, executable, StringComparison.OrdinalIgnoreCase)))
                return true;
            // One extra character leaves room for the terminating null that GetWindowText writes.
            var title = new StringBuilder(length + 1);
            GetWindowText(handle, title, title.Capacity);
            // Window class names are at most 256 characters.
            var windowClass = new StringBuilder(256);
            GetClassName(handle, windowClass, windowClass.Capacity);
            windows.Add(new AudioApplicationWindow(title.ToString(), windowClass.ToString(), executable));
            return true;
        }, 0);
        // Sorted by display name, case-insensitively under the current culture.
        return windows.OrderBy(window => window.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    private static HashSet<string> SoundingExecutables()
    {
        var executables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                using var sessions = device.AudioSessionManager.Sessions;
                for (var index = 0; index < sessions.Count; index++)
                {
                    using var session = sessions[index];
                    // Expired sessions stay listed after their stream has ended, and the
                    // system-sounds session belongs to no program. Neither counts as sounding.
                    if (session.IsSystemSoundsSession || session.State == AudioSessionState.AudioSessionStateExpired) continue;
                    var executable = ExecutableOf((int)session.GetProcessID);
                    if (executable.Length > 0) executables.Add(executable);
                }
            }
        }
        return executables;
    }

    private static string ExecutableOf(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // ProcessName has no extension, so ".exe" is appended to match the form in which OBS
            // names executables.
            return process.ProcessName + ".exe";
        }
        catch (ArgumentException)
        {
            // The process has already exited.
            return string.Empty;
        }
    }

    /// <summary>
    /// The GW_OWNER command for GetWindow: returns the owner window, or zero for an unowned one.
    /// </summary>
    private const uint GwOwner = 4;
    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int capacity);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out int processId);
}
