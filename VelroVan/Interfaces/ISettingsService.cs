/*
 * Declares loading settings, either with no path or from a given path, and saving them.
 */
using VelroVan.Models;

namespace VelroVan.Interfaces;

public interface ISettingsService
{
    SettingsDto Settings { get; set; }
    Task LoadSettingsAsync();
    Task LoadSettingsAsync(string path);
    Task SaveSettingsAsync();
}
