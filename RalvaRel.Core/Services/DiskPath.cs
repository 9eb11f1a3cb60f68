/*
 * Validates storage keys that must stay under the "BB/" root, and derives parent folders and
 * single names. Reserved upload keys, backslashes, percent signs, control characters, empty, "."
 * or ".." segments, and over-long values are all rejected with ArgumentException.
 */
using System.Text;

namespace RalvaRel.Core.Services;

public static class DiskPath
{
    public const string Root = "BB/";
    /// <summary>
    /// 15 GiB.
    /// </summary>
    public const long MaximumFileSize = 15L * 1024 * 1024 * 1024;

    public static string Validate(string key, bool folder = false)
    {
        if (!key.StartsWith(Root, StringComparison.Ordinal) ||
            key.Contains('\\') || key.Contains('%') ||
            key.Any(char.IsControl) ||
            key.StartsWith("BB/.ralvarel-uploads/", StringComparison.Ordinal) ||
            key == "BB/.ralvarel-uploads" ||
            Encoding.UTF8.GetByteCount(key) > 1024 ||
            folder && !key.EndsWith('/'))
            throw new ArgumentException("Разрешён только путь внутри BB.");
        // TrimEnd removes trailing slashes before splitting, so an inner "//" still yields an
        // empty segment. A doubled trailing slash needs the separate EndsWith check.
        if (key.TrimEnd('/').Split('/').Any(segment => segment.Length == 0 || segment is "." or "..") ||
            key.EndsWith("//"))
            throw new ArgumentException("Некорректный путь.");
        return key;
    }

    public static string Parent(string key)
    {
        Validate(key, true);
        if (key == Root) return Root;
        // "BB/a/b/" trims to "BB/a/b". The last slash is at index 4, so the parent is "BB/a/".
        var index = key.TrimEnd('/').LastIndexOf('/');
        return Validate(key[..(index + 1)], true);
    }

    public static string Name(string name)
    {
        // Checks one path component; its UTF-8 length is limited to 255 bytes.
        if (string.IsNullOrWhiteSpace(name) || name != name.Trim() ||
            name is "." or ".." or ".ralvarel-uploads" ||
            name.Contains('/') || name.Contains('\\') ||
            name.Contains('%') ||
            name.Any(char.IsControl) || Encoding.UTF8.GetByteCount(name) > 255)
            throw new ArgumentException("Имя не должно содержать разделители пути, % или служебные символы.");
        return name;
    }
}
