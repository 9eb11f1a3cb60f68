using System.Runtime.InteropServices;
using System.Text;

namespace RalvaRel.App.Services;

/// <summary>
/// Keeps the recent libobs log in memory so capture failures can quote it. While started it is
/// libobs's log handler and passes every message on to the handler it replaced.
/// </summary>
internal sealed class ObsLogCapture : IDisposable
{
    private const int LogError = 100, LogWarning = 200, LogInfo = 300;
    private const int ImportantLimit = 20, RecentLimit = 40;
    private readonly object _gate = new();
    private readonly Queue<string> _important = new();
    private readonly Queue<string> _recent = new();
    // Held in a field for as long as libobs may call it.
    private readonly ObsNative.LogCallback _callback;
    private nint _previousHandler;
    private nint _previousData;
    private bool _started;

    public ObsLogCapture() => _callback = OnLog;

    public void Start()
    {
        if (_started) return;
        ObsNative.base_get_log_handler(out _previousHandler, out _previousData);
        ObsNative.base_set_log_handler(_callback, 0);
        _started = true;
    }

    public void Record(int level, string text)
    {
        var name = level <= LogError ? "error" : level <= LogWarning ? "warning" : level <= LogInfo ? "info" : "debug";
        var line = $"[{DateTime.UtcNow:HH:mm:ss.fff}] {name} {(text.Length > 500 ? text[..500] + " …" : text)}";
        lock (_gate)
        {
            Keep(_recent, line, RecentLimit);
            // Errors, warnings and anything the capture plugins say are kept longer, apart from
            // the routine messages that would push them out.
            if (level <= LogWarning
                || text.Contains("capture", StringComparison.OrdinalIgnoreCase)
                || text.Contains("duplicat", StringComparison.OrdinalIgnoreCase))
                Keep(_important, line, ImportantLimit);
        }
    }

    /// <summary>
    /// Newest capture diagnostics and errors first, then the recent messages in order.
    /// </summary>
    public string Snapshot()
    {
        lock (_gate)
        {
            var text = new StringBuilder();
            foreach (var line in _important.Reverse()) text.AppendLine(line);
            if (_recent.Count > 0) text.AppendLine("Recent:");
            foreach (var line in _recent) text.AppendLine(line);
            return text.Length == 0 ? "(empty)" : text.ToString().TrimEnd();
        }
    }

    private static void Keep(Queue<string> lines, string line, int limit)
    {
        lines.Enqueue(line);
        while (lines.Count > limit) lines.Dequeue();
    }

    private unsafe void OnLog(int level, nint format, nint arguments, nint data)
    {
        try
        {
            // Option 2 is the standard snprintf behaviour: always terminated, and the full length
            // returned when the text is cut.
            var buffer = new byte[4096];
            var length = ObsNative.FormatLogMessage(2, buffer, (nuint)buffer.Length, format, 0, arguments);
            Record(level, length < 0 ? "(unformattable message)" : Encoding.UTF8.GetString(buffer, 0, Math.Min(length, buffer.Length - 1)));
        }
        catch
        {
        }
        // On x64 a va_list is a plain pointer, so the previous handler can read the same arguments.
        if (_previousHandler != 0)
            ((delegate* unmanaged[Cdecl]<int, nint, nint, nint, void>)_previousHandler)(level, format, arguments, _previousData);
    }

    public void Dispose()
    {
        if (!_started) return;
        _started = false;
        ObsNative.base_set_log_handler(
            _previousHandler == 0 ? null! : Marshal.GetDelegateForFunctionPointer<ObsNative.LogCallback>(_previousHandler),
            _previousData);
    }
}
