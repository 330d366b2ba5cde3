/*
 * Runs whole start-ups through App.StartAsync and checks what they leave behind: the data folder,
 * the database and settings files, the main view model's page history, and settings that survive a
 * restart. Tests reach the result through the returned provider and ViewLocator.MainVm. They call
 * App.StartAsync again to observe a later start-up over the same data.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using VelroVan.Interfaces;
using VelroVan.Utils;
using VelroVan.ViewModels;
using VelroVan.Views;

namespace VelroVan.Tests;

/// <summary>
/// J1, J2 and J11: the start-up through the App's container, page history, and the settings page.
/// </summary>
public class StartTests
{
    [AvaloniaFact]
    public async Task Start_CreatesDataAndKeepsInvalidGamesOut()
    {
        // Deleting the data folder makes this start-up a first run, so the files asserted below
        // must have been created by it.
        if (Directory.Exists(AppPaths.AppDataPath))
            Directory.Delete(AppPaths.AppDataPath, true);

        var services = await App.StartAsync();
        Assert.True(File.Exists(AppPaths.DbFilePath));
        Assert.Contains("\"PresentationMode\": true", File.ReadAllText(AppPaths.SettingsFilePath));
        Assert.IsType<LibraryPageViewModel>(ViewLocator.MainVm.CurrentPage);
        // The window's transparency fallback brush is checked on its named border in the visual
        // tree.
        var window = new MainWindow { DataContext = ViewLocator.MainVm };
        window.Show();
        var fallback = window.GetVisualDescendants().OfType<Border>().Single(x => x.Name == "PART_TransparencyFallback");
        Assert.Equal(window.TransparencyBackgroundFallback, fallback.Background);
        window.Close();

        var dir = TestSetup.NewDir();
        var db = services.GetRequiredService<IDatabaseService>();
        // Three games go straight into the database: one valid, one without its executable, and
        // one with malformed data.json.
        await db.AddGameAsync("valid", Games.Make(dir, "valid", "Valid Game"));
        var broken = Games.Make(dir, "broken", "Broken Game");
        File.Delete(Path.Join(broken, Games.Exe));
        await db.AddGameAsync("broken", broken);
        var garbled = Games.Make(dir, "garbled", "Garbled Game");
        File.WriteAllText(Path.Join(garbled, "data.json"), "{ \"GameId\": ");
        await db.AddGameAsync("garbled", garbled);

        services = await App.StartAsync();
        // The second start-up marks both bad ids invalid; Order() makes the check independent of
        // their order.
        Assert.Equal(["broken", "garbled"], services.GetRequiredService<IGameManagerService>().InvalidGameIds.Order());
        var library = (LibraryPageViewModel)ViewLocator.MainVm.CurrentPage;
        // Only the valid game reaches the library page.
        await TestSetup.Until(() => library.DisplayedAllGames.Count == 1);
        Assert.Equal("Valid Game", library.DisplayedAllGames[0].Name);
        // Cleared so later tests start from an empty library.
        await Games.ResetLibraryAsync(db);
    }

    [AvaloniaFact]
    public async Task History_BackAndForwardFollowTheRouter()
    {
        await App.StartAsync();
        var main = ViewLocator.MainVm;
        Assert.False(main.CanGoBack);

        main.ChangePage("discover");
        // " Settings " still opens the settings page, so page names are matched after trimming and
        // regardless of case.
        main.ChangePage(" Settings ");
        Assert.IsType<SettingsPageViewModel>(main.CurrentPage);
        Assert.True(main.CanGoBack);

        main.GoBackCommand.Execute(null);
        Assert.IsType<DiscoverPageViewModel>(main.CurrentPage);
        Assert.True(main.CanGoForward);
        main.GoForwardCommand.Execute(null);
        Assert.IsType<SettingsPageViewModel>(main.CurrentPage);
        Assert.False(main.CanGoForward);

        main.GoBackCommand.Execute(null);
        // An unknown name lands on the library page and, as a new navigation, drops the forward
        // history.
        main.ChangePage("no such page");
        Assert.IsType<LibraryPageViewModel>(main.CurrentPage);
        Assert.False(main.CanGoForward);
    }

    [AvaloniaFact]
    public async Task Settings_AreSavedAndReadBackByThePages()
    {
        var services = await App.StartAsync();
        var settings = services.GetRequiredService<SettingsPageViewModel>();
        var dir = TestSetup.NewDir();
        // The toggle saves without waiting, so the file is read once that write has let go of it.
        settings.PresentationModeChecked = false;
        await TestSetup.Until(() =>
        {
            try { return File.ReadAllText(AppPaths.SettingsFilePath).Contains("\"PresentationMode\": false"); }
            catch (IOException) { return false; }
        });
        // The folder picker returns dir.
        StorageFake.Picked.Enqueue([dir]);
        await settings.ChangeGameDataDirAsync(new Window());

        // A fresh start-up reads the saved file, so both the folder and the toggle must have been
        // written to disk.
        services = await App.StartAsync();
        var reloaded = services.GetRequiredService<SettingsPageViewModel>();
        Assert.Equal((dir, false), (reloaded.GameDataDirString, reloaded.PresentationModeChecked));
        // The game page takes presentation mode from the same settings.
        Assert.False(services.GetRequiredService<LibraryGamePageViewModel>().PresentationMode);
    }
}
