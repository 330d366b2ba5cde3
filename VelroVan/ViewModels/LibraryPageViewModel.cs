/*
 * Keeps a game library page in step with the database. A fetch loads the four most recent games
 * and the full list, turns each into a card, drops invalid cards and sorts the rest by name. The
 * full sorted list is kept in _allGames, and every search or genre change rebuilds
 * DisplayedAllGames from it without going back to the database. Genre checkboxes live in a static
 * collection, rebuilt from the service's tag list and limited to tags found in the loaded games.
 * Imports and launches reported by the services trigger a reload until Dispose detaches those
 * handlers.
 */
using Avalonia.SimpleRouter;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelroVan.Interfaces;
using VelroVan.Models;
using Pivo.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace VelroVan.ViewModels;

public partial class LibraryPageViewModel : ViewModelBase, IDisposable
{
    public ObservableCollection<GameCardViewModel> DisplayedAllGames { get; set; } = [];
    public ObservableCollection<GameCardViewModel> LastPlayedGames { get; set; } = [];
    /// <summary>
    /// Static, so every instance of this view model shares and rebuilds the same checkbox list.
    /// </summary>
    public static ObservableCollection<GenreTagCheckboxItem> Genres { get; set; } = [];
    [ObservableProperty] private bool _displayLastPlayedGames;
    [ObservableProperty] private bool _displayGames = true;
    [ObservableProperty] private bool _hasAnyGames = true;
    [ObservableProperty] private bool _hasQuery;
    [ObservableProperty] private string _allGamesString = "";
    [ObservableProperty] private string _query = "";

    private readonly HistoryRouter<ViewModelBase> _router;
    private readonly IDatabaseService _dbService;
    private readonly IGameManagerService _gameManagerService;
    private readonly IGameImporterService _gameImporterService;
    private readonly IKafeService _kafeService;
    /// <summary>
    /// Ids checked in the genre filter; empty means no genre filtering, and the set survives
    /// reloads.
    /// </summary>
    private HashSet<string> _selectedGenreIds = [];
    /// <summary>
    /// Tags found in the games SetProperties last saw; only these get a checkbox.
    /// </summary>
    private HashSet<string> _availableGenreIds = [];
    /// <summary>
    /// Unfiltered, valid, name-sorted cards from the last fetch; every filter pass reads from this
    /// list.
    /// </summary>
    private List<GameCardViewModel> _allGames = [];
    private bool _isFetching;

    public LibraryPageViewModel(HistoryRouter<ViewModelBase> router, IDatabaseService dbService, IGameManagerService gameManagerService, 
        IGameImporterService gameImporterService, IKafeService kafeService)
    {
        _router = router;
        _dbService = dbService;
        _gameManagerService = gameManagerService;
        _gameImporterService = gameImporterService;
        _kafeService = kafeService;
        // A new import or a launch reloads the page; Dispose removes both handlers.
        _gameImporterService.GameImported += FetchDataHandler;
        _gameManagerService.GameLaunched += FetchDataHandler;
        _ = FetchData();
    }

    public void UpdateGenreTags()
    {
        Genres.Clear();

        foreach (var tag in _kafeService.GenreTags)
        {
            // Checkbox state is restored from _selectedGenreIds, so rebuilding the list keeps the
            // user's picks for tags that are still present.
            if (_availableGenreIds.Contains(tag.Id))
            {
                var checkbox = new GenreTagCheckboxItem { Tag = tag, IsChecked = _selectedGenreIds.Contains(tag.Id) };
                Genres.Add(checkbox);
            }
        }

        // Cards refresh their tag names after the tag list is rebuilt.
        foreach (var game in DisplayedAllGames)
        {
            game.UpdateTagNames();
        }

        foreach (var game in LastPlayedGames)
        {
            game.UpdateTagNames();
        }
    }

    private void FetchDataHandler(object? sender, EventArgs e)
    {
        _ = FetchData();
    }

    /// <summary>
    /// Overlapping calls return at once while a fetch is running, so an import or launch during a
    /// fetch is not reloaded. The flag is cleared even if a database call throws.
    /// </summary>
    public async Task FetchData()
    {
        if (_isFetching)
            return;

        _isFetching = true;
        try
        {
            // Both queries finish before either collection is cleared, so a throwing call leaves
            // the previous cards on screen.
            var lastPlayedGames = await _dbService.GetLastPlayedGamesAsync(4);
            var allGames = await _dbService.GetAllGamesAsync();
            LastPlayedGames.Clear();
            lastPlayedGames
                .Select(CreateGameCard)
                .Where(IsCardValid)
                .ToList()
                .ForEach(item => LastPlayedGames.Add(item));

            DisplayedAllGames.Clear();
            allGames
                .Select(CreateGameCard)
                .Where(IsCardValid)
                .OrderBy(x => x.Name)
                .ToList()
                .ForEach(x => DisplayedAllGames.Add(x));

            _allGames = DisplayedAllGames.ToList();
            SetProperties();
            HasAnyGames = _allGames.Count > 0;
            UpdateGenreTags();
            // A reload keeps the visible query and genre selection applied; the tag list above is
            // still taken from the whole library.
            FilterGames();
        }
        finally
        {
            _isFetching = false;
        }
    }

    [RelayCommand]
    private async Task FilterGamesByTags()
    {
        await Task.Delay(50);
        _selectedGenreIds = Genres.Where(x => x.IsChecked).Select(x => x.Tag.Id).ToHashSet();
        FilterGames();
    }

    [RelayCommand]
    private void ClearSearchBox()
    {
       Query = "";
    }

    private void FilterGames()
    {
        DisplayedAllGames.Clear();
        // An empty Query matches every name, since Contains with an empty string returns true.
        // Genres match on any one selected tag, e.g. with {A, B} selected a game tagged only B is
        // kept.
        _allGames
            .Where(item => Query is not null && item.Name.Contains(Query, StringComparison.CurrentCultureIgnoreCase))
            .Where(item => _selectedGenreIds.Count == 0 || item.GameDetails.Tags.Any(x => _selectedGenreIds.Contains(x)))
            .Where(IsCardValid)
            .OrderBy(item => item.Name)
            .ToList()
            .ForEach(item => DisplayedAllGames.Add(item));
        SetProperties();
    }

    private void SetProperties()
    {
        DisplayGames = DisplayedAllGames.Count > 0;
        // The recent row shows only with an exactly empty query and no genre picks; a query of
        // spaces hides it even though HasQuery is false.
        DisplayLastPlayedGames = LastPlayedGames.Count > 0 && Query == "" && _selectedGenreIds.Count == 0;
        AllGamesString = $"All Games ({DisplayedAllGames.Count})";
        // Called from FetchData before filtering, this sees the whole library; after a filter pass
        // it holds only the shown games' tags, which UpdateGenreTags uses on its next call.
        _availableGenreIds = DisplayedAllGames.Select(x => x.GameDetails.Tags).SelectMany(x => x).ToHashSet();
    }

    bool IsCardValid(GameCardViewModel card)
    {
        // A card is dropped if it reports itself invalid, has an empty GameId or its id is in the
        // manager's InvalidGameIds.
        return card.IsValid && card.GameDetails.GameId != "" && !_gameManagerService.InvalidGameIds.Contains(card.GameDetails.GameId);
    }

    GameCardViewModel CreateGameCard(GameStubDto stub)
    {
        return new GameCardViewModel(stub, _router, _dbService, _gameManagerService, _kafeService);
    }

    /// <summary>
    /// Generated hook for Query; it runs on every change, including ClearSearchBox, so the list
    /// refilters as the user types.
    /// </summary>
    partial void OnQueryChanged(string value)
    {
        HasQuery = !string.IsNullOrWhiteSpace(value);
        FilterGames();
    }

    public void Dispose()
    {
        // The service events hold references to this handler, so without detaching them they would
        // keep the page alive and keep reloading it.
        _gameImporterService.GameImported -= FetchDataHandler;
        _gameManagerService.GameLaunched -= FetchDataHandler;
    }
}
