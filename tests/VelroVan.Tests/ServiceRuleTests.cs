/*
 * Checks service rules directly, building DatabaseService, SettingsService, GameManagerService and
 * PopupService by hand rather than through the App container. Database tests add rows with fresh
 * ids and look only at their own rows, since other tests' games may sit in the same store.
 * Settings tests write a config file into a fresh folder, then check both the service's values and
 * what ends up on disk. Popup tests answer queued popups through their Confirm and Cancel commands
 * while watching the PopupRequested and PopupClosed events.
 */
using System.Text.Json;
using VelroVan.Models;
using VelroVan.Services;

namespace VelroVan.Tests;

/// <summary>
/// Rules of the database, settings, game check and popup services that need no window or catalogue.
/// The database is shared with the rest of the suite, so every test uses its own Guid game ids.
/// </summary>
public class ServiceRuleTests
{
    /// <summary>
    /// Lets the written settings file be read back whatever case its keys use.
    /// </summary>
    private static readonly JsonSerializerOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Caps the wait on a popup task, so a popup that never completes fails the test instead of
    /// hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// The N format gives 32 hex digits with no dashes, and each id stays apart from every other
    /// row in the shared database.
    /// </summary>
    private static string NewId() => "test-" + Guid.NewGuid().ToString("N");

    private static async Task<DatabaseService> NewDatabaseAsync()
    {
        // InitializeDatabaseAsync runs before the instance answers any query.
        var db = new DatabaseService();
        await db.InitializeDatabaseAsync();
        return db;
    }

    [Fact]
    public async Task Database_AddCountsAndRemoveAreSeenByLibraryAndStats()
    {
        var db = await NewDatabaseAsync();
        var id = NewId();
        var other = NewId();
        Assert.False(await db.IsGameInLibraryAsync(id));

        await db.AddGameAsync(id, "/games/" + id);
        // A second game shows that counts and removal touch only the target id.
        await db.AddGameAsync(other, "/games/" + other);
        Assert.True(await db.IsGameInLibraryAsync(id));
        Assert.Contains(await db.GetAllGamesAsync(), g => g.GameId == id && g.DirPath == "/games/" + id);

        await db.UpdatePageViewCountAsync(id);
        await db.UpdatePageViewCountAsync(id);
        await db.UpdateGamePlayedAsync(id);
        var stats = await db.GetGameStatsAsync(id);
        // Two views and one play give (2, 1), while the untouched game stays at (0, 0).
        Assert.Equal((2, 1), (stats.ViewCount, stats.PlayCount));
        var otherStats = await db.GetGameStatsAsync(other);
        Assert.Equal((0, 0), (otherStats.ViewCount, otherStats.PlayCount));

        await db.RemoveGameAsync(id);
        Assert.False(await db.IsGameInLibraryAsync(id));
        Assert.DoesNotContain(await db.GetAllGamesAsync(), g => g.GameId == id);
        Assert.True(await db.IsGameInLibraryAsync(other));
    }

    [Fact]
    public async Task Database_LastPlayedIsNewestFirstSkipsUnplayedAndHonoursLimit()
    {
        var db = await NewDatabaseAsync();
        string older = NewId(), alsoOlder = NewId(), newer = NewId(), unplayed = NewId();
        foreach (var id in new[] { older, alsoOlder, newer, unplayed })
            await db.AddGameAsync(id, "/games/" + id);

        await db.UpdateGamePlayedAsync(older);
        await db.UpdateGamePlayedAsync(alsoOlder);
        await Task.Delay(1100, Ct); // last_played is stored in whole seconds
        await db.UpdateGamePlayedAsync(newer);

        // A limit far above the suite's row count returns every played game, including other
        // tests' games.
        var ids = (await db.GetLastPlayedGamesAsync(10_000)).Select(g => g.GameId).ToList();
        Assert.DoesNotContain(unplayed, ids);
        // Only this test's ids are kept, since other played games may sit between them.
        var own = ids.Where(i => i == older || i == alsoOlder || i == newer).ToList();
        Assert.Equal(3, own.Count);
        // older and alsoOlder can fall in the same second, so only the newest is pinned to first
        // place.
        Assert.Equal(newer, own[0]);

        // Three played rows of our own exist, so a limit of 2 must cut the list.
        var limited = (await db.GetLastPlayedGamesAsync(2)).ToList();
        Assert.Equal(2, limited.Count);
        // The cut keeps the newest rows, so newer still leads.
        Assert.Equal(newer, limited[0].GameId);
    }

    /// <summary>
    /// Default game data directory the assertions expect whenever the file cannot be used.
    /// </summary>
    private const string LinuxDefaultDir = "/usr/local/quarorio_games/games";

    [Theory]
    [InlineData(null)] // no file
    [InlineData("null")] // deserializes to null
    [InlineData("{ \"GameDataDirectory\": ")] // malformed
    [InlineData("""{ "GameDataDirectory": "", "PresentationMode": false }""")] // fails validation
    public async Task Settings_MissingOrInvalidFileIsReplacedByDefaults(string? content)
    {
        var path = Path.Join(TestSetup.NewDir(), "config.json");
        if (content != null)
            await File.WriteAllTextAsync(path, content, Ct);
        // Settings start blank, so the asserted values can only come from LoadSettingsAsync.
        var service = new SettingsService { Settings = new SettingsDto() };

        await service.LoadSettingsAsync(path);

        // Every bad input ends with the defaults in memory: the default folder with presentation
        // mode on.
        Assert.Equal((LinuxDefaultDir, true), (service.Settings.GameDataDirectory, service.Settings.PresentationMode));
        // The same defaults are written to the file, even when no file existed before.
        var onDisk = JsonSerializer.Deserialize<SettingsDto>(await File.ReadAllTextAsync(path, Ct), CaseInsensitive)!;
        Assert.Equal((LinuxDefaultDir, true), (onDisk.GameDataDirectory, onDisk.PresentationMode));
    }

    [Fact]
    public async Task Settings_ValidFileIsLoadedAndLeftUnchanged()
    {
        var dir = TestSetup.NewDir();
        var path = Path.Join(dir, "config.json");
        // The path is JSON-serialized so it is escaped inside the literal, and the camelCase keys
        // check that loading ignores key case.
        var content = $$"""{ "gameDataDirectory": {{JsonSerializer.Serialize(Path.Join(dir, "games"))}}, "presentationMode": false }""";
        await File.WriteAllTextAsync(path, content, Ct);
        var service = new SettingsService { Settings = new SettingsDto() };

        await service.LoadSettingsAsync(path);

        Assert.Equal((Path.Join(dir, "games"), false), (service.Settings.GameDataDirectory, service.Settings.PresentationMode));
        // The text is unchanged, so a valid file is not rewritten.
        Assert.Equal(content, await File.ReadAllTextAsync(path, Ct));
    }

    [Theory]
    [InlineData(null, true, false)] // no data.json
    [InlineData("""{ "GameId": "g1", "ExePath": "game.sh" }""", true, false)] // Name missing
    [InlineData("""{ "GameId": "g1", "Name": "Game", "ExePath": "game.sh" }""", false, false)] // exe missing
    [InlineData("""{ "gameid": "g1", "NAME": "Game", "exePath": "game.sh" }""", true, true)] // valid, any key case
    public async Task VerifyGame_NeedsDataFileRequiredFieldsAndExecutable(string? dataJson, bool makeExe, bool valid)
    {
        var dir = TestSetup.NewDir();
        if (dataJson != null)
            await File.WriteAllTextAsync(Path.Join(dir, "data.json"), dataJson, Ct);
        if (makeExe)
            await File.WriteAllTextAsync(Path.Join(dir, "game.sh"), "#!/bin/sh\n", Ct);
        // Built with fresh dependencies outside the App container.
        var manager = new GameManagerService(new DatabaseService(), new PopupService());

        var game = await manager.VerifyGameAsync(dir);

        // Invalid folders give null rather than throwing.
        if (!valid)
        {
            Assert.Null(game);
            return;
        }
        Assert.NotNull(game);
        // Lower-case and upper-case keys still map onto the properties.
        Assert.Equal(("g1", "Game", "game.sh"), (game.GameId, game.Name, game.ExePath));
    }

    [Fact]
    public async Task Popups_AreShownOneAtATimeInRequestOrder()
    {
        var popups = new PopupService();
        var requested = new List<string>();
        var closed = 0;
        popups.PopupRequested += p => requested.Add(p.Description);
        popups.PopupClosed += () => closed++;

        // Three popups are queued without awaiting; only the first is shown and raises
        // PopupRequested.
        var first = popups.AddAlertAsync("first");
        var second = popups.AddConfirmAsync("second");
        var third = popups.AddAlertAsync("third");
        Assert.Equal(["first"], requested);
        Assert.Equal("first", popups.GetCurrentPopup()?.Description);

        // A double click closes the first popup only; the second one stays up.
        var firstPopup = popups.GetCurrentPopup()!;
        firstPopup.Confirm!.Execute(null);
        firstPopup.Confirm.Execute(null);
        await first.WaitAsync(Timeout, Ct);
        Assert.Equal(["first", "second"], requested);
        Assert.Equal("second", popups.GetCurrentPopup()?.Description);
        // third stays pending until its own popup is answered.
        Assert.False(third.IsCompleted);

        popups.GetCurrentPopup()!.Confirm!.Execute(null);
        await second.WaitAsync(Timeout, Ct);
        Assert.Equal(["first", "second", "third"], requested);
        Assert.Equal("third", popups.GetCurrentPopup()?.Description);

        popups.GetCurrentPopup()!.Confirm!.Execute(null);
        await third.WaitAsync(Timeout, Ct);
        Assert.Null(popups.GetCurrentPopup());
        // There is one close event per popup, and each popup was requested exactly once, even with
        // the doubled confirm.
        Assert.Equal(3, closed);
        Assert.Equal(3, requested.Count);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Popups_ConfirmAnswersTrueOnConfirmAndFalseOnCancel(bool confirm)
    {
        var popups = new PopupService();
        var answer = popups.AddConfirmAsync("Sure?");
        var popup = popups.GetCurrentPopup()!;

        (confirm ? popup.Confirm : popup.Cancel)!.Execute(null);

        // The answer reflects which command was executed, and the popup is gone afterwards.
        Assert.Equal(confirm, await answer.WaitAsync(Timeout, Ct));
        Assert.Null(popups.GetCurrentPopup());
    }
}
