using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DuplicateFinder.App.Services;

/// <summary>Loads and saves %AppData%\DuplicateFinder\settings.json.</summary>
public sealed class UserSettingsStore(ILogger<UserSettingsStore> logger)
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DuplicateFinder", "settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults: the Windows folder excluded, the Windows
    /// app theme, and Warn.
    /// </summary>
    public UserSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath) && JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath)) is { } settings)
                return settings;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning("Could not read the settings {Path}; using the defaults: {Message}", SettingsPath, ex.Message);
        }

        return new UserSettings
        {
            ExcludePaths = Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            DarkMode = ThemeService.WindowsUsesDarkTheme(),
        };
    }

    public void Save(UserSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("Could not save the settings {Path}: {Message}", SettingsPath, ex.Message);
        }
    }
}
