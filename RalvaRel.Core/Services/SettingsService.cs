/*
 * Reads and writes AppSettings as indented JSON, by default under the user's application-data
 * folder. Property names match without regard to case, and enums are stored as strings. LoadAsync
 * does not throw for I/O, access or JSON errors: it moves the bad file aside and returns defaults.
 * Both loading and saving call Normalize, and saving writes a temporary file first.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalvaRel.Core.Models;

namespace RalvaRel.Core.Services;

public sealed class SettingsService
{
    private readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public SettingsService(string? settingsPath = null)
    {
        SettingsPath = settingsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalvaRel",
            "settings.json");
    }

    public string SettingsPath { get; }

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing file is the normal first-run case, so defaults are returned without making
            // a backup.
            if (!File.Exists(SettingsPath))
            {
                return new AppSettings();
            }

            await using var stream = File.OpenRead(SettingsPath);
            // A file that holds the JSON literal null also produces defaults.
            var settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, _options, cancellationToken)
                ?? new AppSettings();
            settings.Normalize();
            return settings;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            TryBackupBrokenSettings();
            return new AppSettings();
        }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        // Normalize runs on the instance the caller passed in, before anything is written.
        settings.Normalize();
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);

        var temp = SettingsPath + ".tmp";
        // The using block closes the temporary file before File.Move runs, because the file must
        // not be open while it replaces the settings file.
        await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, settings, _options, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        File.Move(temp, SettingsPath, true);
    }

    private void TryBackupBrokenSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // The suffix uses local time to the second, and an existing backup with the same
                // name is overwritten.
                File.Move(SettingsPath, SettingsPath + $".broken-{DateTime.Now:yyyyMMdd-HHmmss}", true);
            }
        }
        catch
        {
            // Плохая резервная копия не должна мешать запуску приложения с настройками по умолчанию.
        }
    }
}
