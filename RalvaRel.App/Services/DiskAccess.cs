using System;

namespace RalvaRel.App.Services;

/// <summary>Одна запись каталога BB/: файл или подкаталог.</summary>
public sealed record DiskEntry(string Key, string Name, bool IsFolder,
    long Size, DateTimeOffset? LastModified)
{
    public string DisplayName => IsFolder ? $"▸  {Name}" : Name;
    /// <summary>
    /// Thresholds are powers of 1024, with up to two decimals in the current culture. For example,
    /// 1536 gives "1.5 КБ" and 1023 gives "1023 Б".
    /// </summary>
    public string DisplaySize => Size < 1024 ? $"{Size} Б"
        : Size < 1024 * 1024 ? $"{Size / 1024.0:0.##} КБ"
        : Size < 1024L * 1024 * 1024 ? $"{Size / (1024.0 * 1024):0.##} МБ"
        : $"{Size / (1024.0 * 1024 * 1024):0.##} ГБ";
    // Время переводится из UTC в часовой пояс пользователя — C# сам подставляет системную зону.
    public string DisplayDate => LastModified?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—";
}

/// <summary>
/// A check treats Allowed as valid only together with Root "BB/".
/// </summary>
public sealed record DiskAccess(bool Allowed, string? Root, long MaxFileSize);

/// <summary>
/// Finalizing defaults to false, so it is only set when given explicitly.
/// </summary>
public sealed record DiskProgress(string Name, long Sent, long Total, bool Finalizing = false);

/// <summary>Ссылка BB/ на файл со сроком действия.</summary>
public sealed record DiskLink(string Url, DateTimeOffset ExpiresAt);
