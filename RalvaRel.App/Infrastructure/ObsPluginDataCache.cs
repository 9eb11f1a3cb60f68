namespace RalvaRel.App.Infrastructure;

/// <summary>
/// Keeps a per-user copy of the OBS plugin data shipped beside the program, because plugins may
/// write into their data folder and an installed package folder is read-only.
/// </summary>
public static class ObsPluginDataCache
{
    /// <summary>
    /// Copies dataDirectory/obs-plugins into the cache where it is missing or changed and returns
    /// the cache root, which holds obs-plugins/&lt;module&gt; as the source did.
    /// </summary>
    public static string Prepare(string dataDirectory)
    {
        var root = Path.Combine(AppPaths.Root, "Obs", "PluginData");
        var source = Path.Combine(dataDirectory, "obs-plugins");
        var target = Path.Combine(root, "obs-plugins");
        Directory.CreateDirectory(target);
        if (!Directory.Exists(source)) return root;
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            var original = new FileInfo(file);
            var existing = new FileInfo(copy);
            // Size and time tell an updated program's data from the copy made for an older one.
            if (existing.Exists && existing.Length == original.Length && existing.LastWriteTimeUtc == original.LastWriteTimeUtc)
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy, overwrite: true);
            File.SetLastWriteTimeUtc(copy, original.LastWriteTimeUtc);
        }
        return root;
    }
}
