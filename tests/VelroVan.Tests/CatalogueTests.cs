/*
 * Runs the catalogue scenarios through the same container, view models and client the app uses,
 * against a server that the kafe fixture can stop and restart. Each test calls Start first, and
 * the helpers then search and open cards just as the UI does. TakeAlert reads and closes the popup
 * at the head of the queue. Expected values follow from the server's fixed data: 27 games, 24 of
 * them with the Windows tag. Sharing the "Kafe" collection keeps these tests from running in
 * parallel with each other.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Pivo.Client;
using VelroVan.Enums;
using VelroVan.Interfaces;
using VelroVan.Models;
using VelroVan.ViewModels;

namespace VelroVan.Tests;

/// <summary>
/// The catalogue jobs against the KAFE stand-in: the client (J8's source), search (J8), a game's
/// page (J9) and downloading into the library (J10), through the container App.StartAsync builds.
/// The database is shared, so each test downloads or adds a different game.
/// </summary>
[Collection("Kafe")]
public class CatalogueTests(KafeStubFixture kafe)
{
    /// <summary>
    /// The trailing slash does no harm, because PivoClient trims it before adding the path.
    /// </summary>
    private const string Url = "http://127.0.0.1:5181/";
    /// <summary>
    /// The id of the tag named "Windows", as the client test asserts.
    /// </summary>
    private const string WindowsTag = "sKwAJ5znR1Y";
    /// <summary>
    /// The three games without the Windows tag; no search should list any of them.
    /// </summary>
    private static readonly string[] NonWindowsGames = ["Penguin Parade", "Kernel Panic Racer", "Lunar Star Miner"];

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// Starts the app with a fresh game data folder; the database is shared with the other tests, so
    /// the games a test needs out of the library are removed first.
    /// </summary>
    private static async Task<ServiceProvider> Start(params string[] notInLibrary)
    {
        // StartAsync also replaces ViewLocator.MainVm, so the helpers below act on this test's
        // main window.
        var services = await App.StartAsync();
        // The folder is set after the settings are loaded, so this test's downloads land in an
        // empty folder; the cancel test relies on that folder staying empty.
        services.GetRequiredService<ISettingsService>().Settings.GameDataDirectory = TestSetup.NewDir();
        foreach (var id in notInLibrary)
            await services.GetRequiredService<IDatabaseService>().RemoveGameAsync(id);
        return services;
    }

    /// <summary>The Discover page as the menu opens it, once its first search has finished.</summary>
    private static async Task<DiscoverPageViewModel> Discover()
    {
        // Each ChangePage builds a new Discover page that starts its own search. Waiting for any
        // of the three end states lets this return even when that search fails.
        ViewLocator.MainVm.ChangePage("discover");
        var page = Assert.IsType<DiscoverPageViewModel>(ViewLocator.MainVm.CurrentPage);
        await TestSetup.Until(() => page.SearchResults.Count > 0 || page.ShowNoResultsText || page.ShowNoInternetText);
        return page;
    }

    /// <summary>Searches the game by name and opens its card, as a click on the card does.</summary>
    private static async Task<DiscoverGamePageViewModel> Open(string name)
    {
        var discover = await Discover();
        discover.Query = name;
        await discover.SearchKafe();
        // Single fails unless exactly one card has this name; GoToPage moves the main window to
        // the game page.
        await discover.SearchResults.Single(c => c.Name == name).GoToPage();
        return Assert.IsType<DiscoverGamePageViewModel>(ViewLocator.MainVm.CurrentPage);
    }

    /// <summary>The alert the main window shows (the head of the queue), closed with its OK button.</summary>
    private static string TakeAlert()
    {
        var popup = ViewLocator.MainVm.CurrentPopup;
        Assert.NotNull(popup);
        Assert.True(ViewLocator.MainVm.ShowPopup);
        Assert.Equal(PopupType.Alert, popup.Type);
        // Running Confirm closes the popup; the description is then read from the reference kept
        // above.
        popup.Confirm!.Execute(null);
        return popup.Description;
    }

    private static List<string> Names(DiscoverPageViewModel page) => page.SearchResults.Select(c => c.Name).ToList();

    [Fact]
    public async Task Client_PagesWithTotalFiltersByEveryTagReadsReleaseAndThrowsOnErrorStatus()
    {
        var client = new PivoClient(Url, new HttpClient());

        // Pages start at 0, so page 1 of size 10 skips 10 games and holds games 11 to 20, starting
        // with g11. The total header still counts all 27.
        var second = await client.GamesAllAsync(1, 10, null, "iv", null, null, Ct);
        Assert.Equal("27", second.Headers["X-Total-Count"].Single());
        Assert.Equal(10, second.Result.Count);
        var first = second.Result.First();
        Assert.Equal(("g11", "Hollow Oath", "cover-violet", "r11"), (first.Id, first.Name.Iv, first.CoverImageId, first.LatestReleaseId));

        // Every listed tag must match, not just one of them, and only three games carry both
        // Windows and Racing.
        var racing = await client.GamesAllAsync(0, 20, null, "iv", null, [WindowsTag, "tagRacing"], Ct);
        Assert.Equal(["g05", "g10", "g26"], racing.Result.Select(g => g.Id));
        Assert.Equal("3", racing.Headers["X-Total-Count"].Single());

        var release = (await client.ReleasesAsync("r03", Ct)).Result;
        Assert.Equal(("r03", "Star Hopper", "A small platformer and arcade game."), (release.Id, release.Name.Iv, release.Description.Iv));
        Assert.Equal(["Jan Sykora", "Ivo Lang"], release.Authors.Select(a => a.Name));
        Assert.Equal([(WindowsTag, "Windows"), ("tagPlatformer", "Platformer"), ("tagArcade", "Arcade")],
            release.Tags.Select(t => (t.Id, t.Name.Iv)));
        Assert.Equal([("cover-forest", "image/jpeg"), ("shot-night", "image/png")], release.Media.Select(m => (m.AttachmentId, m.MediaType)));
        Assert.Equal(["zip-alpha"], release.Downloads.Select(d => d.AttachmentId));

        // The unknown release answers 404, which EnsureSuccessStatusCode turns into this
        // exception.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.ReleasesAsync("r99", Ct));
    }

    [AvaloniaFact]
    public async Task Search_ListsOnlyWindowsGamesTwentyAtATimeUntilAllAreLoaded()
    {
        await Start();
        var page = await Discover();
        // The first page holds 20 of the 24 Windows games, so more can be loaded.
        Assert.Equal(20, page.SearchResults.Count);
        Assert.True(page.ShowLoadMoreButton);

        // The next page appends the last 4, giving 20 + 4 = 24, and Distinct shows that no card
        // came twice.
        await page.LoadMore();
        Assert.Equal(24, Names(page).Distinct().Count());
        Assert.False(page.ShowLoadMoreButton);
        Assert.Empty(Names(page).Intersect(NonWindowsGames));
        // Tags and thumbnails arrive after the cards do, so the check waits for them.
        await TestSetup.Until(() => page.SearchResults.All(c => c.TagNames != null && c.Thumbnail != null));
        Assert.All(page.SearchResults, c => Assert.Contains("Windows", c.TagNames));
    }

    [AvaloniaFact]
    public async Task Search_ByTextAndCheckedGenreWithNoResultsTextAndClearedBox()
    {
        await Start();
        var page = await Discover();
        // Only genre-kind tags are offered (both pages of them), never the platform tags.
        Assert.Equal(12, page.Genres.Count);
        Assert.DoesNotContain(page.Genres, g => g.Tag.Id == WindowsTag || g.Tag.Id == "tagLinux");

        // Name search ignores case, so "star" finds both names that begin with Star.
        page.Query = "star";
        await page.SearchKafe();
        Assert.Equal(["Star Hopper", "Starfall Tactics"], Names(page));
        Assert.False(page.ShowLoadMoreButton);

        // Clearing empties Query and turns HasQuery off, so the next search uses the genre alone.
        page.ClearSearchBoxCommand.Execute(null);
        Assert.Equal(("", false), (page.Query, page.HasQuery));
        // Checking Racing with an empty box lists three games, the same count as the Windows
        // racing games g05, g10 and g26 in the client test.
        page.Genres.Single(g => g.Tag.Name.Iv == "Racing").IsChecked = true;
        await page.SearchKafe();
        Assert.Equal(["Turbo Tarmac", "Neon Drift", "Ashen Rally"], Names(page));
        await TestSetup.Until(() => page.SearchResults.All(c => c.TagNames != null));
        Assert.All(page.SearchResults, c => Assert.Contains("Racing", c.TagNames));

        // HasQuery turns on as soon as Query is set, before any search runs.
        page.Query = "no such game";
        Assert.True(page.HasQuery);
        await page.SearchKafe();
        Assert.Empty(page.SearchResults);
        // A reachable server with no match shows the no-results text, not the no-internet one.
        Assert.True(page.ShowNoResultsText);
        Assert.False(page.ShowNoInternetText);
    }

    [AvaloniaFact]
    public async Task Search_WithCatalogueDown_ShowsNoInternetText()
    {
        await Start();
        var page = await Discover();
        // The server goes down only after the page's first search has finished. The finally block
        // restarts it for the later tests in the collection.
        kafe.Stop();
        try
        {
            await page.SearchKafe();
            Assert.True(page.ShowNoInternetText);
            Assert.Empty(page.SearchResults);
            Assert.False(page.ShowNoResultsText || page.ShowLoadMoreButton);
        }
        finally
        {
            kafe.Start();
        }
    }

    [AvaloniaFact]
    public async Task GamePage_ShowsReleaseImagesOnlyAndDownloadState()
    {
        // g01 is taken out of the library first, so the page starts as NotDownloaded.
        await Start("g01");
        var page = await Open("Ember Knight");
        Assert.True(ViewLocator.MainVm.CanGoBack);
        Assert.Equal("g01", page.GameId);
        Assert.Equal(("Ember Knight", "A small action and platformer game."), (page.ReleaseDetails.Name.Iv, page.ReleaseDetails.Description.Iv));
        Assert.Equal("by Tomas Kren", page.AuthorsString);
        Assert.Equal(["Windows", "Action", "Platformer"], page.TagNames);
        Assert.Equal(DownloadState.NotDownloaded, page.DownloadState);
        // png, mp4, png: the video is not a gallery image.
        await TestSetup.Until(() => page.GalleryImages.Count == 2 && page.Thumbnail != null);

        // Quiet Harbor has no downloadable file, as the last test's alert shows, so its page
        // starts as CannotDownload.
        var harbor = await Open("Quiet Harbor");
        Assert.Equal(DownloadState.CannotDownload, harbor.DownloadState);
    }

    [AvaloniaFact]
    public async Task GamePage_OfGameInLibrary_IsInLibrary()
    {
        var services = await Start("g09");
        var db = services.GetRequiredService<IDatabaseService>();
        // The game is added straight to the database; the finally block removes it so other tests
        // see g09 outside the library.
        await db.AddGameAsync("g09", TestSetup.NewDir());
        try
        {
            // The Discover page reads the library when it is created, so it is opened again.
            var discover = await Discover();
            discover.Query = "Moss and Mirrors";
            await discover.SearchKafe();
            var card = Assert.Single(discover.SearchResults);
            Assert.True(card.IsInLibrary);
            await card.GoToPage();
            var page = Assert.IsType<DiscoverGamePageViewModel>(ViewLocator.MainVm.CurrentPage);
            Assert.Equal(DownloadState.InLibrary, page.DownloadState);
        }
        finally
        {
            await db.RemoveGameAsync("g09");
        }
    }

    [AvaloniaFact]
    public async Task Download_InstallsGameThatLibraryListsAndLaunches()
    {
        var services = await Start("g02");
        var dataDir = services.GetRequiredService<ISettingsService>().Settings.GameDataDirectory;
        var db = services.GetRequiredService<IDatabaseService>();
        var page = await Open("Puzzle Pipes");

        // Awaiting DownloadGame covers the whole download, so the alert, the state and the library
        // entry are all in place after it.
        await page.DownloadGame();
        Assert.Equal("Puzzle Pipes has been downloaded and added to your library.", TakeAlert());
        Assert.Equal(DownloadState.InLibrary, page.DownloadState);
        Assert.True(await db.IsGameInLibraryAsync("g02"));
        // A finished download removes its id from the shared set of downloads in progress.
        Assert.Empty(services.GetRequiredService<IGameImporterService>().CurrentlyDownloadingGameIds);

        var dir = Path.Join(dataDir, "Puzzle Pipes");
        // The file is read with default options, so data.json must use GameDto's exact property
        // names.
        var data = JsonSerializer.Deserialize<GameDto>(File.ReadAllText(Path.Join(dir, "data.json")))!;
        // The larger UnityCrashHandler64.exe beside it is skipped.
        Assert.Equal(("g02", "r02", "Bravo/Bravo.exe"), (data.GameId, data.ReleaseId, data.ExePath));
        // Paths are relative to the game folder, and image files are named after their attachment
        // ids.
        Assert.Equal(Path.Join("img", "cover-ocean.jpeg"), data.ThumbnailPath);
        // The names are sorted because the order Directory.GetFiles returns is not guaranteed.
        Assert.Equal(["cover-ocean.jpeg", "shot-day.jpeg"], Directory.GetFiles(Path.Join(dir, "img")).Select(f => Path.GetFileName(f)).Order());

        // The library page is transient, so this is a new one that loads the library itself; hence
        // the wait.
        var library = services.GetRequiredService<LibraryPageViewModel>();
        await TestSetup.Until(() => library.DisplayedAllGames.Any(c => c.GameDetails.GameId == "g02"));
        var card = library.DisplayedAllGames.Single(c => c.GameDetails.GameId == "g02");
        Assert.Equal("Puzzle Pipes", card.Name);
        // The packaged test program writes played.log beside its exe when it runs, so the test
        // waits for that line.
        await services.GetRequiredService<IGameManagerService>().LaunchGameAsync(card.GameDetails.FullExePath, "g02");
        var log = Path.Join(dir, "Bravo", "played.log");
        await TestSetup.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("zip-bravo Bravo.exe started"));
        Assert.Equal(1, (await db.GetGameStatsAsync("g02")).PlayCount);
        // Disposed here because the test resolved this page itself.
        library.Dispose();
    }

    [AvaloniaFact]
    public async Task Download_Cancelled_LeavesGameOutOfLibrary()
    {
        var services = await Start("g04");
        var page = await Open("Crypt Lantern");

        // Not awaited, so the cancel below reaches a download that is still running.
        var download = page.DownloadGame();
        page.CancelDownload();
        page.CancelDownload(); // a second press before the download has stopped
        await download;

        Assert.Equal("Download was successfully cancelled.", TakeAlert());
        Assert.Equal(DownloadState.NotDownloaded, page.DownloadState);
        Assert.False(await services.GetRequiredService<IDatabaseService>().IsGameInLibraryAsync("g04"));
        Assert.Empty(services.GetRequiredService<IGameImporterService>().CurrentlyDownloadingGameIds);
        // Nothing is left in the fresh data folder, which is why Start gave the test a new one.
        Assert.Empty(Directory.GetDirectories(services.GetRequiredService<ISettingsService>().Settings.GameDataDirectory));
    }

    [AvaloniaFact]
    public async Task Download_RefusedWhileDownloadingInLibraryOrWithoutFile()
    {
        var services = await Start("g05");
        var db = services.GetRequiredService<IDatabaseService>();
        var downloading = services.GetRequiredService<IGameImporterService>().CurrentlyDownloadingGameIds;
        var page = await Open("Turbo Tarmac");

        // Putting the id into the shared set by hand makes this page see a download that is
        // already running.
        downloading.Add("g05");
        await page.DownloadGame();
        Assert.Equal("Turbo Tarmac is already being downloaded. Please wait until the current download finishes.", TakeAlert());
        Assert.Equal(DownloadState.NotDownloaded, page.DownloadState);
        // The refusal leaves the other download's entry in place.
        Assert.Contains("g05", downloading);
        downloading.Remove("g05");

        // With the game now in the library, a second attempt is refused for that reason and the
        // state turns to InLibrary.
        await db.AddGameAsync("g05", TestSetup.NewDir());
        try
        {
            await page.DownloadGame();
            Assert.Equal("Turbo Tarmac is already in your library.", TakeAlert());
            Assert.Equal(DownloadState.InLibrary, page.DownloadState);
        }
        finally
        {
            await db.RemoveGameAsync("g05");
        }

        var harbor = await Open("Quiet Harbor");
        await harbor.DownloadGame();
        Assert.Equal("Could not find a downloadable file for this game.", TakeAlert());
        Assert.Equal(DownloadState.CannotDownload, harbor.DownloadState);
        Assert.Null(ViewLocator.MainVm.CurrentPopup);
        // None of the refused attempts added an id to the set.
        Assert.Empty(downloading);
    }
}
