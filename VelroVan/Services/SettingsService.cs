/*
 * Loads, repairs and saves the settings as indented JSON at the app's settings path. A load keeps
 * the file's contents only when the file exists, parses to a non-null object and passes attribute
 * validation. Otherwise defaults replace Settings, are written back over that path, and the
 * default game folder is created. Saving writes the current Settings as they stand.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using VelroVan.Interfaces;
using VelroVan.Models;
using VelroVan.Utils;

namespace VelroVan.Services;

public class SettingsService : ISettingsService
{
    private readonly string _settingsFilePath = AppPaths.SettingsFilePath;

    private readonly JsonSerializerOptions _jsonOpts = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
    /// <summary>
    /// Required, so the creator must set it; each load replaces it, with either the file's contents
    /// or defaults.
    /// </summary>
    public required SettingsDto Settings { get; set; }
    
    /// <summary>
    /// Any OS other than the three checked gets the relative path games, resolved against the
    /// process's current directory.
    /// </summary>
    private string GetDefaultDataDir()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Join(AppPaths.AppDataPath, "Games");
        }
        if (OperatingSystem.IsLinux())
        {
            return "/usr/local/quarorio_games/games";
        }
        if (OperatingSystem.IsMacOS())
        {
            return Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Application Support/Quarorio Games/Games");
        }
        return "games";
    }

    private SettingsDto GetDefaultSettings()
    {
        return new SettingsDto
        {
            GameDataDirectory = GetDefaultDataDir(),
            PresentationMode = true
        };
    }
    

    /// <summary>
    /// File.Create overwrites any existing file; an I/O or serialisation error is logged and
    /// returns false.
    /// </summary>
    private async Task<bool> WriteSettingsFile(string path)
    {
        try
        {
            await using var settingsFile = File.Create(path);
            await JsonSerializer.SerializeAsync(settingsFile, Settings, _jsonOpts);
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            return false;
        }
    }
    
    public async Task LoadSettingsAsync()
    {
        await LoadSettingsAsync(_settingsFilePath);
    }
    
    /// <summary>
    /// Read errors after the existence check are not caught and reach the caller.
    /// </summary>
    public async Task LoadSettingsAsync(string path)
    {
        if (!File.Exists(path))
        {
            await WriteDefaultSettings(path);
            return;
        }
        
        var json = await File.ReadAllTextAsync(path);
        // Malformed JSON, like a literal null, falls back to defaults.
        SettingsDto? settings;
        try
        {
            settings = JsonSerializer.Deserialize<SettingsDto>(json, _jsonOpts);
        }
        catch (JsonException)
        {
            settings = null;
        }
        if (settings == null)
        {
            await WriteDefaultSettings(path);
            return;
        }
        var context = new ValidationContext(settings);
        var validationResults = new List<ValidationResult>();
        // One invalid value discards the whole file: defaults replace every setting, not only the
        // bad one.
        if (!Validator.TryValidateObject(settings, context, validationResults, true))
        {
            await WriteDefaultSettings(path);
            return;
        }
        Settings = settings;
    }

    /// <summary>
    /// Settings is replaced before writing, so defaults stay in memory even when the file write
    /// fails.
    /// </summary>
    private async Task WriteDefaultSettings(string path)
    {
        Settings = GetDefaultSettings(); 
        await WriteSettingsFile(path);
        var gameDir = Settings.GameDataDirectory;
        // The default game folder is created even if writing the settings file failed; a folder
        // that cannot be created is left for the user to change in the settings.
        if (!Directory.Exists(gameDir))
        {
            try
            {
                Directory.CreateDirectory(gameDir);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }

    /// <summary>
    /// Always writes to the fixed path, even after a load from another path.
    /// </summary>
    public async Task SaveSettingsAsync()
    {
        await WriteSettingsFile(_settingsFilePath);
    }
}
