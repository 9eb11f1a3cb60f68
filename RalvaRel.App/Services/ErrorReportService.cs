/*
 * Turns exceptions into size-limited, redacted JSON reports, keeps them in an on-disk queue, and
 * uploads them in batches. Report builds a report, writes it to the queue under a lock, and starts
 * a flush only after Configure has run. Before that, reports simply build up on disk. Configure
 * records the base URL, starts a one-minute flush loop once, and flushes right away. FlushAsync
 * sends the oldest twenty files at a time with an installation proof and deletes them only after a
 * successful response. An app context switch turns reporting off, and offline diagnostics runs
 * never upload.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalvaRel.App.Infrastructure;

namespace RalvaRel.App.Services;

internal static class ErrorReportService
{
    private const int MaxQueuedReports = 2_000;
    /// <summary>
    /// The same shape is written to queue files and read back from them, so renaming or removing a
    /// member affects reports already on disk.
    /// </summary>
    private sealed record ClientErrorReport(
        string Id,
        string Area,
        string ExceptionType,
        string Message,
        string StackTrace,
        string AppVersion,
        string OsVersion,
        DateTimeOffset OccurredAt);
    /// <summary>
    /// A timed-out post throws into FlushAsync's catch, so the batch stays queued.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly SemaphoreSlim SendGate = new(1, 1);
    private static readonly object QueueGate = new();
    /// <summary>
    /// Keyed by exception instance, so one exception reported from several catch sites is queued
    /// once; weak keys do not keep exceptions alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Exception, object> Reported = [];
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static string QueueDirectory =>
        Path.Combine(AppPaths.LogRoot, "PendingErrors");
    private static volatile string _websiteBaseUrl = "https://reports.example";
    private static bool _started;
    private static volatile bool _configured;

    public static void Configure(string websiteBaseUrl)
    {
        // Offline diagnostics runs never upload reports.
        if (AppPaths.OfflineDiagnosticsRoot is not null)
            return;
        if (AppContext.TryGetSwitch(
                "RalvaRel.DisableErrorReporting",
                out var disabled)
            && disabled)
            return;
        _websiteBaseUrl = websiteBaseUrl.TrimEnd('/');
        _configured = true;
        if (!_started)
        {
            _started = true;
            _ = Task.Run(RunPeriodicAsync);
        }
        _ = FlushAsync();
    }

    public static void Report(
        string area,
        Exception exception,
        string? details = null,
        DateTimeOffset? occurredAt = null)
    {
        if (AppContext.TryGetSwitch(
                "RalvaRel.DisableErrorReporting",
                out var disabled)
            && disabled)
            return;
        // Cancellation is treated as normal flow, not an error.
        if (exception is OperationCanceledException)
            return;
        try
        {
            var report = new ClientErrorReport(
                Guid.NewGuid().ToString(),
                Limit(area, 80),
                Limit(exception.GetType().FullName ?? exception.GetType().Name, 200),
                Sanitize(MessageWithDetails(exception.Message, details), 4_000),
                Sanitize(exception.ToString(), 12_000),
                Limit(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown", 40),
                Limit(Environment.OSVersion.VersionString, 120),
                occurredAt ?? DateTimeOffset.UtcNow);
            lock (QueueGate)
            {
                // The check and the later Add sit in one lock, so two threads reporting the same
                // exception cannot both queue it.
                if (Reported.TryGetValue(exception, out _))
                    return;
                Directory.CreateDirectory(QueueDirectory);
                // Ticks are zero-padded to 19 digits, so an ordinal sort of file names follows
                // creation time; trimming and sending both rely on this.
                var fileName = $"{DateTimeOffset.UtcNow.UtcTicks:D19}-{report.Id}.json";
                // Writing to a .tmp name and then moving it keeps FlushAsync's "*.json" listing
                // from seeing a half-written file.
                var temporaryPath = Path.Combine(QueueDirectory, fileName + ".tmp");
                File.WriteAllText(
                    temporaryPath,
                    JsonSerializer.Serialize(report, Json));
                File.Move(temporaryPath, Path.Combine(QueueDirectory, fileName));
                // The exception is recorded only after the file exists, so a failed write leaves
                // it reportable again.
                Reported.Add(exception, new object());
                var queued = Directory.GetFiles(QueueDirectory, "*.json");
                // With 2,003 queued files, the 3 oldest by name are deleted.
                if (queued.Length > MaxQueuedReports)
                    foreach (var excess in queued.OrderBy(
                            file => file,
                            StringComparer.Ordinal)
                        .Take(queued.Length - MaxQueuedReports))
                        File.Delete(excess);
            }
            if (_configured) _ = FlushAsync();
        }
        catch
        {
            // Crash triage must never create a secondary catastrophic path.
        }
    }

    private static async Task RunPeriodicAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        // The timer is local and disposed only when this loop ends, so the loop runs for the life
        // of the process.
        while (await timer.WaitForNextTickAsync())
            await FlushAsync();
    }

    private static async Task FlushAsync()
    {
        if (!_configured || AppPaths.OfflineDiagnosticsRoot is not null)
            return;
        // A zero timeout returns false at once if a flush is already running; that flush keeps
        // looping and picks up new files, so this one just leaves.
        if (!await SendGate.WaitAsync(0)) return;

        try
        {
            while (true)
            {
                string[] paths;
                lock (QueueGate)
                {
                    if (!Directory.Exists(QueueDirectory)) return;
                    paths = Directory.GetFiles(QueueDirectory, "*.json")
                        .OrderBy(file => file, StringComparer.Ordinal)
                        .Take(20)
                        .ToArray();
                }
                if (paths.Length == 0) return;
                var reports = new List<ClientErrorReport>();
                foreach (var path in paths)
                {
                    try
                    {
                        var report = JsonSerializer.Deserialize<ClientErrorReport>(
                            await File.ReadAllTextAsync(path),
                            Json);
                        if (report is not null)
                            reports.Add(report);
                        else
                            File.Delete(path);
                    }
                    catch (JsonException)
                    {
                        // Corrupt reports cannot be repaired. Delete rather
                        // than allowing one malformed file to wedge triage.
                        File.Delete(path);
                    }
                }
                // Every file in this batch was corrupt or empty and deleted, so the next batch is read at
                // once.
                if (reports.Count == 0) continue;
                // A fresh proof is created for each batch posted.
                var proof = InstallationIdentityVault.LoadOrCreate()
                    .CreateProof();
                using var response = await Http.PostAsJsonAsync(
                    _websiteBaseUrl + "/api/v1/desktop/errors",
                    new { Proof = proof, Reports = reports },
                    Json);
                // On a non-success status the loop stops and the files stay for the next tick or
                // report.
                if (!response.IsSuccessStatusCode) return;
                // Deletes the files of the whole batch; empty ones were already deleted above.
                foreach (var path in paths)
                    File.Delete(path);
            }
        }
        catch
        {
            // The durable local queue remains intact for the next attempt.
        }
        finally
        {
            SendGate.Release();
        }
    }

    /// <summary>
    /// Details go after the first line of the message: "A\nB" with "D" gives "A\nD\nB", and "A"
    /// gives "A\nD".
    /// </summary>
    private static string MessageWithDetails(string message, string? details)
    {
        if (details is null) return message;
        var lineEnd = message.IndexOf('\n');
        return lineEnd < 0
            ? message + "\n" + details
            : message.Insert(lineEnd + 1, details + "\n");
    }

    private static string Sanitize(string value, int maxLength)
    {
        // The text is cut to twice the limit so the patterns run on bounded input. Replacements
        // usually shorten the text, so up to maxLength characters can still remain. For example, a
        // limit of 4,000 means the patterns scan at most 8,000 characters.
        var text = Limit(value, maxLength * 2);
        text = Regex.Replace(
            text,
            @"(?i)Bearer\s+\S+",
            "Bearer [redacted]");
        // Bearer tokens are handled first so the token text is replaced before the broader
        // patterns run.
        text = Regex.Replace(text, @"(?i)https?://\S+", "[url]");
        text = Regex.Replace(
            text,
            @"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b",
            "[email]");
        // A drive-letter path is redacted up to the end of its line.
        text = Regex.Replace(
            text,
            @"(?i)\b[A-Z]:\\[^\r\n]+",
            "[path]");
        // Runs of 40 or more letters, digits, underscores or hyphens are hidden unless a letter or
        // digit touches either end.
        text = Regex.Replace(
            text,
            @"(?<![A-Za-z0-9])[A-Za-z0-9_-]{40,}(?![A-Za-z0-9])",
            "[secret]");
        // Text that is empty or whitespace after redaction becomes "Unknown error" before the
        // final cut.
        return Limit(string.IsNullOrWhiteSpace(text) ? "Unknown error" : text, maxLength);
    }

    private static string Limit(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength];
}
