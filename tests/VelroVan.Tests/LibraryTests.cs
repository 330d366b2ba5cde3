/*
 * Drives the launcher's library journeys end to end. Each test calls StartAsync, which starts the
 * App container, empties the shared database, points game data at a fresh folder, installs games
 * built by Games.Make and opens the Library page. Tests then act on the page view models and read
 * the results back through the popup queue, the database and the files on disk. TestSetup.Until
 * waits for work the view models start without awaiting. CloseAllPopups drains open popups so
 * their texts can be checked in the order they were raised.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Pivo.Client;
using VelroVan.Enums;
using VelroVan.Interfaces;
using VelroVan.Models;
using VelroVan.ViewModels;

namespace VelroVan.Tests;

/// <summary>
/// Installed games as the launcher keeps them, and the shared library cleared between tests.
/// </summary>
internal static class Games
{
    /// <summary>
    /// Relative to the game folder; Make writes the script here, and tests delete it to make a game
    /// invalid or unable to launch.
    /// </summary>
    public const string Exe = "bin/game.exe";

    /// <summary>
    /// A game folder named after its id, with data.json, a cover and an executable script that
    /// records each run in played.log.
    /// </summary>
    public static string Make(string parent, string id, string name, params string[] tags)
    {
        // The folder is named after the id, which is why the import test's zips come out as
        // taken.zip, escape.zip and so on.
        var dir = Path.Join(parent, id);
        Directory.CreateDirectory(Path.Join(dir, "bin"));
        // A real PNG is copied from the repository so the cover can be decoded; if that repository
        // file is absent, every Make call throws here.
        File.Copy(Path.Join(TestSetup.RepoRoot, "stubs/KafeStub/data/files/cover-violet.png"), Path.Join(dir, "cover.png"));
        // There is one gallery entry, which OpenGame_CountsTheViewAndShowsItsDetails relies on
        // when it asserts a single gallery image.
        File.WriteAllText(Path.Join(dir, "data.json"), JsonSerializer.Serialize(new GameDto
            { GameId = id, Name = name, ExePath = Exe, ThumbnailPath = "cover.png", GalleryImagePaths = ["cover.png"], Tags = tags }));
        // The script appends a line to played.log one level above bin, which is the game folder,
        // so a launch can be proved by that file existing.
        File.WriteAllText(Path.Join(dir, Exe), "#!/bin/sh\necho run >> \"$(dirname \"$0\")/../played.log\"\n");
        // Without the user execute bit the script could not be started; this call works only on
        // Unix-like systems.
        File.SetUnixFileMode(Path.Join(dir, Exe), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return dir;
    }

    /// <summary>
    /// Removes every game the database lists, because the database is shared by the suite and a
    /// page must count only the current test's games.
    /// </summary>
    public static async Task ResetLibraryAsync(IDatabaseService db)
    {
        foreach (var game in await db.GetAllGamesAsync())
            await db.RemoveGameAsync(game.GameId);
    }
}

/// <summary>
/// J3 to J7: import, browse, open, play and uninstall, through the App's container and pages.
/// </summary>
public class LibraryTests
{
    /// <summary>
    /// These are fed to the catalogue in StartAsync; the sort test expects Puzzle and Horror as
    /// genres but not Racing, which none of its games carry.
    /// </summary>
    private static readonly GameTagItem Puzzle = new() { Id = "tagPuzzle", Name = new() { Iv = "Puzzle" } };
    private static readonly GameTagItem Horror = new() { Id = "tagHorror", Name = new() { Iv = "Horror" } };
    private static readonly GameTagItem Racing = new() { Id = "tagRacing", Name = new() { Iv = "Racing" } };

    /// <summary>
    /// Set by each StartAsync call; a second call in the same test replaces all four.
    /// </summary>
    private ServiceProvider _services = null!;
    private IDatabaseService _db = null!;
    private IPopupService _popups = null!;
    /// <summary>
    /// Game data directory for the current test, where installed games live and imports unpack.
    /// </summary>
    private string _gameDir = "";

    /// <summary>
    /// Starts the launcher on an empty library and a fresh game data directory, installs the given
    /// games, then opens the Library page.
    /// </summary>
    private async Task<LibraryPageViewModel> StartAsync(params (string Id, string Name, string[] Tags)[] games)
    {
        _services = await App.StartAsync();
        _db = _services.GetRequiredService<IDatabaseService>();
        _popups = _services.GetRequiredService<IPopupService>();
        _gameDir = TestSetup.NewDir();
        // This is set before any game is added, so imports later in the test land in this folder.
        _services.GetRequiredService<ISettingsService>().Settings.GameDataDirectory = _gameDir;
        _services.GetRequiredService<IKafeService>().UpdateGenreTagData([Puzzle, Horror, Racing]);
        await Games.ResetLibraryAsync(_db);
        foreach (var (id, name, tags) in games)
            await _db.AddGameAsync(id, Games.Make(_gameDir, id, name, tags));
        ViewLocator.MainVm.ChangePage("library");
        var library = (LibraryPageViewModel)ViewLocator.MainVm.CurrentPage;
        // The page loads without being awaited, so the test waits on the count label: two games
        // give "All Games (2)", and none gives "All Games (0)".
        await TestSetup.Until(() => library.AllGamesString == $"All Games ({games.Length})");
        return library;
    }

    /// <summary>
    /// Closes popups one by one until none is current, and returns their descriptions oldest first.
    /// </summary>
    private List<string> CloseAllPopups()
    {
        var texts = new List<string>();
        while (_popups.GetCurrentPopup() is { } popup)
        {
            texts.Add(popup.Description);
            _popups.ClosePopup();
        }
        return texts;
    }

    /// <summary>
    /// Single throws if no displayed game, or more than one, has that name.
    /// </summary>
    private async Task<LibraryGamePageViewModel> OpenAsync(LibraryPageViewModel library, string name)
    {
        await library.DisplayedAllGames.Single(x => x.Name == name).GoToPage();
        var page = (LibraryGamePageViewModel)ViewLocator.MainVm.CurrentPage;
        // A view count above zero shows the page has recorded the visit and loaded its stats.
        await TestSetup.Until(() => page.ViewCountStat > 0);
        return page;
    }

    [AvaloniaFact]
    public async Task Import_AddsGoodZipsAndAlertsForEachFailedOne()
    {
        // The library already holds id taken, so the zip with that id must be refused.
        var library = await StartAsync(("taken", "Taken", []));
        var source = TestSetup.NewDir();
        var noExe = Games.Make(source, "noexe", "No Exe");
        File.Delete(Path.Join(noExe, Games.Exe));
        // twin and twin2 share a display name, escape's name points outside the game folder, and
        // noexe lacks its executable; that makes five zips, each named after its folder.
        var zips = new[] { ("twin", "Twin"), ("twin2", "Twin"), ("taken", "Copy"), ("escape", "../Escape") }
            .Select(x => Games.Make(source, x.Item1, x.Item2)).Append(noExe)
            .Select(dir => { ZipFile.CreateFromDirectory(dir, dir + ".zip"); return dir + ".zip"; }).ToArray();
        var shown = new List<PopupType>();
        _popups.PopupRequested += popup => shown.Add(popup.Type);

        // The next file picker call returns these five paths.
        StorageFake.Picked.Enqueue(zips);
        await ViewLocator.MainVm.ImportGames(new Window());

        // A spinner is requested before any result alert.
        Assert.Equal(PopupType.Spinner, shown[0]);
        var alerts = CloseAllPopups();
        // Three failures come in zip order and the summary comes last; the spinner is not among
        // them.
        Assert.Equal(4, alerts.Count);
        Assert.Equal("Could not import file taken.zip: A game with that ID is already in the library.", alerts[0]);
        Assert.StartsWith("Could not import file escape.zip: Invalid path name", alerts[1]);
        Assert.Equal("Could not import file noexe.zip: Invalid ZIP structure.", alerts[2]);
        Assert.Equal("Successfully imported 2 out of 5 game(s).", alerts[3]);
        // One of the two games named Twin is installed under Twin_1, so the folder follows the
        // name rather than the id.
        Assert.True(File.Exists(Path.Join(_gameDir, "Twin_1", Games.Exe)));
        // The preinstalled game plus the two Twin imports make three.
        await TestSetup.Until(() => library.AllGamesString == "All Games (3)");
    }

    [AvaloniaFact]
    public async Task Library_SortsSearchesAndFiltersByTags()
    {
        // The games are added out of order, so the next assert shows the list sorted by name.
        var library = await StartAsync(("g", "Gamma Quest", ["tagPuzzle"]), ("a", "Alpha Tale", ["tagHorror"]), ("b", "Beta Run", ["tagPuzzle", "tagHorror"]));
        Assert.Equal(["Alpha Tale", "Beta Run", "Gamma Quest"], library.DisplayedAllGames.Select(x => x.Name));
        Assert.Equal(["Puzzle", "Horror"], LibraryPageViewModel.Genres.Select(x => x.Tag.Name.Iv));
        Assert.False(library.DisplayLastPlayedGames);

        await _db.UpdateGamePlayedAsync("g");
        // FetchData reloads and picks up the play written straight to the database.
        await library.FetchData();
        Assert.Equal(["Gamma Quest"], library.LastPlayedGames.Select(x => x.Name));
        Assert.True(library.DisplayLastPlayedGames);

        library.Query = "alpha";
        Assert.Equal(["Alpha Tale"], library.DisplayedAllGames.Select(x => x.Name));
        // An active search hides the last-played row.
        Assert.False(library.DisplayLastPlayedGames);
        library.ClearSearchBoxCommand.Execute(null);
        Assert.Equal(3, library.DisplayedAllGames.Count);

        // Checking Horror keeps Alpha Tale and Beta Run and drops Gamma Quest, and the count label
        // follows the filter.
        LibraryPageViewModel.Genres.Single(x => x.Tag.Id == "tagHorror").IsChecked = true;
        await library.FilterGamesByTagsCommand.ExecuteAsync(null);
        Assert.Equal(["Alpha Tale", "Beta Run"], library.DisplayedAllGames.Select(x => x.Name));
        Assert.Equal("All Games (2)", library.AllGamesString);
        Assert.False(library.DisplayLastPlayedGames);

        // A second start with no games shows the empty-library state.
        library = await StartAsync();
        Assert.False(library.HasAnyGames);
    }

    [AvaloniaFact]
    public async Task OpenGame_CountsTheViewAndShowsItsDetails()
    {
        // unknownTag matches no catalogue tag and is left out of TagNames.
        var page = await OpenAsync(await StartAsync(("o", "Open Me", ["tagRacing", "unknownTag"])), "Open Me");
        Assert.Equal((1, 0), (page.ViewCountStat, page.PlayCountStat));
        Assert.Equal("Open Me", page.GameDetails.Name);
        // data.json has no description, so the page shows its fallback text.
        Assert.Equal("We don't know much about this game, but we're sure it's great!", page.DescriptionString);
        Assert.Equal(["Racing"], page.TagNames);
        Assert.Single(page.GameDetails.GalleryImages);
    }

    [AvaloniaFact]
    public async Task Play_StartsTheGameAndCountsOnlyRealLaunches()
    {
        var library = await StartAsync(("p", "Player", []));
        var page = await OpenAsync(library, "Player");
        await page.LaunchGame();
        // played.log appears only if the script actually ran.
        await TestSetup.Until(() => File.Exists(Path.Join(_gameDir, "p", "played.log")));
        Assert.Equal(1, page.PlayCountStat);
        await TestSetup.Until(() => library.LastPlayedGames.Count == 1);

        // With the executable gone the next launch fails, and the play count must stay at 1.
        File.Delete(page.GameDetails.FullExePath);
        await page.LaunchGame();
        Assert.StartsWith("Could not launch game", Assert.Single(CloseAllPopups()));
        Assert.Equal(1, page.PlayCountStat);
    }

    [AvaloniaFact]
    public async Task Uninstall_AsksThenRefusesARunningGameElseRemovesIt()
    {
        var page = await OpenAsync(await StartAsync(("u", "Gone Soon", [])), "Gone Soon");
        var folder = page.GameDetails.DirectoryPath;

        // UninstallGame waits on the confirm popup, so the task is held and the popup answered
        // before it is awaited.
        var asked = page.UninstallGame();
        _popups.GetCurrentPopup()!.Cancel!.Execute(null);
        await asked;
        Assert.True(Directory.Exists(folder));

        // An open read handle on the executable makes the game count as running for the uninstall
        // check.
        using (File.Open(page.GameDetails.FullExePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            asked = page.UninstallGame();
            _popups.GetCurrentPopup()!.Confirm!.Execute(null);
            await asked;
        }
        Assert.Contains("could not be uninstalled because it is currently running", Assert.Single(CloseAllPopups()));
        Assert.True(Directory.Exists(folder));

        asked = page.UninstallGame();
        _popups.GetCurrentPopup()!.Confirm!.Execute(null);
        await asked;
        Assert.Equal("Gone Soon was successfully uninstalled.", Assert.Single(CloseAllPopups()));
        Assert.False(Directory.Exists(folder));
        Assert.False(await _db.IsGameInLibraryAsync("u"));
        // A successful uninstall returns to the library page.
        Assert.IsType<LibraryPageViewModel>(ViewLocator.MainVm.CurrentPage);
    }
}
