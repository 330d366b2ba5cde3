/*
 * Backs the settings page by copying the current settings into observable properties when it is
 * built. It writes each change back to ISettingsService and saves it.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using VelroVan.Interfaces;
using System.Reflection;

namespace VelroVan.ViewModels;

public partial class SettingsPageViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private static readonly FolderPickerOpenOptions FolderPickerOpts = new()
    {
        Title = "Select Directory for Installing Games",
        AllowMultiple = false,
    };

    /// <summary>
    /// The generator turns each of these fields into a public property that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty]
    private string _gameDataDirString;

    [ObservableProperty]
    private bool _presentationModeChecked;

    [ObservableProperty]
    private string _versionText = "Launcher for Accessing Games and Easy Running (LAGER) v" 
        + Assembly.GetExecutingAssembly().GetName().Version?.ToString();

    public SettingsPageViewModel(ISettingsService settingsService)
    {
        _settingsService = settingsService;
        // Setting PresentationModeChecked here fires its change hook, and that hook's equality
        // guard stops the load from triggering a save.
        LoadSettings();
    }

    /// <summary>
    /// A cancelled picker or a folder without a local path leaves the setting unchanged. Otherwise
    /// the new directory is stored and saved.
    /// </summary>
    public async Task ChangeGameDataDirAsync(Window window)
    {
        var result = await window.StorageProvider.OpenFolderPickerAsync(FolderPickerOpts);
        if (result.Count == 0)
            return;

        var path = result[0].TryGetLocalPath();
        if (path == null)
            return;

        GameDataDirString = path;
        _settingsService.Settings.GameDataDirectory = GameDataDirString;
        await WriteSettings();
    }

    private void LoadSettings()
    {
        GameDataDirString = _settingsService.Settings.GameDataDirectory;
        PresentationModeChecked = _settingsService.Settings.PresentationMode;
    }

    private async Task WriteSettings()
    {
        await _settingsService.SaveSettingsAsync();
    }

    /// <summary>
    /// Generated hook called after the checkbox value changes. It saves only when the value differs
    /// from the stored setting.
    /// </summary>
    partial void OnPresentationModeCheckedChanged(bool value)
    {
        if (value == _settingsService.Settings.PresentationMode)
            return;

        _settingsService.Settings.PresentationMode = PresentationModeChecked;
        WriteSettings();
    }
}
