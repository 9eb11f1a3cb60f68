namespace RalvaRel.App.Infrastructure;

/// <summary>
/// Per-user working folders under %LocalAppData%\RalvaRel. A diagnostic run (any --diagnostic-*
/// argument) works under its own temporary root instead, so a self-test never touches the user's
/// data and never uploads error reports.
/// </summary>
public static class AppPaths
{
    public static string? OfflineDiagnosticsRoot { get; } =
        Environment.GetCommandLineArgs().Any(argument => argument.StartsWith("--diagnostic-", StringComparison.OrdinalIgnoreCase))
            ? Path.Combine(Path.GetTempPath(), "RalvaRel-diagnostics")
            : null;

    public static string Root { get; } = OfflineDiagnosticsRoot
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalvaRel");

    public static string LogRoot => Path.Combine(Root, "Logs");
    public static string BufferRoot => Path.Combine(Root, "Buffer");
    public static string DraftRoot => Path.Combine(Root, "Drafts");
    public static string EditorPreviewCacheRoot => Path.Combine(Root, "Cache", "EditorPreview");
    public static string ThumbnailCacheRoot => Path.Combine(Root, "Cache", "Thumbnails");
    public static string ObsConfigRoot => Path.Combine(Root, "Obs", "Config");
    public static string ObsReplayRoot => Path.Combine(Root, "Obs", "Replay");

    public static void EnsureCreated()
    {
        foreach (var directory in new[] { LogRoot, BufferRoot, DraftRoot, EditorPreviewCacheRoot, ThumbnailCacheRoot, ObsConfigRoot, ObsReplayRoot })
            Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Creates the folder and proves it takes a file; throws IOException or
    /// UnauthorizedAccessException when it cannot be written.
    /// </summary>
    public static void EnsureWritableDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        var probe = Path.Combine(directory, $".ralvarel-write-{Guid.NewGuid():N}.tmp");
        File.WriteAllBytes(probe, []);
        File.Delete(probe);
    }
}
