using RalvaRel.App.Services;

namespace RalvaRel.App.Infrastructure;

/// <summary>
/// Turns screenshots into lossless WebP files for the site, through the shipped FFmpeg. .NET has
/// no WebP encoder of its own.
/// </summary>
public static class ScreenshotUploadPreparer
{
    public sealed record PreparedFile(string SourcePath, string WebpPath);

    /// <summary>
    /// The WebP files live in a temporary folder that Dispose deletes.
    /// </summary>
    public sealed class Batch(string folder, PreparedFile[] files) : IDisposable
    {
        public PreparedFile[] Files { get; } = files;

        public void Dispose()
        {
            try { Directory.Delete(folder, true); }
            catch (IOException) { } // A file still open elsewhere is left to the temp cleanup.
        }
    }

    /// <summary>
    /// Reports (done, total) before the first file and after each one.
    /// </summary>
    public static async Task<Batch> PrepareAsync(IReadOnlyList<string> sources, Action<int, int> progress, CancellationToken cancellationToken)
    {
        var ffmpeg = new FfmpegService();
        var folder = Directory.CreateTempSubdirectory("ralvarel-screens-").FullName;
        var batch = new Batch(folder, new PreparedFile[sources.Count]);
        try
        {
            progress(0, sources.Count);
            for (var index = 0; index < sources.Count; index++)
            {
                // Numbered names keep the order and avoid clashes between equal source names.
                var target = Path.Combine(folder, $"{index + 1:D2}-{Path.GetFileNameWithoutExtension(sources[index])}.webp");
                var result = await ffmpeg.RunAsync(["-y", "-loglevel", "error", "-i", sources[index], "-frames:v", "1",
                    "-c:v", "libwebp", "-lossless", "1", "-compression_level", "6", target], cancellationToken);
                if (!result.Success)
                    throw new InvalidOperationException($"Не удалось сжать снимок {Path.GetFileName(sources[index])}.");
                batch.Files[index] = new PreparedFile(sources[index], target);
                progress(index + 1, sources.Count);
            }
            return batch;
        }
        catch
        {
            batch.Dispose();
            throw;
        }
    }
}
