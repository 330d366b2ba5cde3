/*
 * Drives a searchable game list with genre filters and paging. The constructor builds one
 * unchecked checkbox per genre from the service and starts an initial search. SearchKafe gathers
 * the checked genre ids plus the Windows genre tag, clears the list and fetches page 0. LoadMore
 * repeats the last successful query with the next page index. AddSearchResults fetches a page and
 * waits for the set of installed game ids to load. It then appends one card per result, marked by
 * whether that game is installed, and updates the load-more, no-results and no-internet flags.
 */
using System.Collections.ObjectModel;
using Avalonia.SimpleRouter;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelroVan.Interfaces;
using VelroVan.Models;

namespace VelroVan.ViewModels;

public partial class DiscoverPageViewModel : ViewModelBase
{
    private readonly HistoryRouter<ViewModelBase> _router;
    private readonly IDatabaseService _dbService;
    private readonly IGameManagerService _gameManagerService;
    private readonly IKafeService _kafeService;

    [ObservableProperty]
    private bool _hasQuery;

    [ObservableProperty]
    private bool _showLoadMoreButton;

    [ObservableProperty]
    private bool _showNoResultsText;

    [ObservableProperty]
    private bool _showNoInternetText;

    /// <summary>
    /// Filled once by UpdateInstalledGames; the code here never refreshes it after that.
    /// </summary>
    private HashSet<string> _installedGames;

    /// <summary>
    /// Kept so that every AddSearchResults call awaits the same single load.
    /// </summary>
    private Task _installedGamesUpdate;
    
    /// <summary>
    /// Page index: SearchKafe resets it to 0, and LoadMore increments it before each fetch.
    /// </summary>
    private int _searchIndex = 0;

    /// <summary>
    /// Null until the first successful fetch, so LoadMore does nothing before then.
    /// </summary>
    private Query _lastUsedQuery;

    [ObservableProperty]
    private string _query = "";

    public ObservableCollection<GenreTagCheckboxItem> Genres { get; set; } = new();
    public ObservableCollection<GameCardViewModel> SearchResults { get; set; } = new();

    public DiscoverPageViewModel(HistoryRouter<ViewModelBase> router, IDatabaseService dbService, IGameManagerService gameManagerService, IKafeService kafeService)
    {
        _router = router;
        _dbService = dbService;
        _gameManagerService = gameManagerService;
        _kafeService = kafeService;
        
        Genres.Clear();
        foreach (var genre in kafeService.GenreTags)
        {
            Genres.Add(new GenreTagCheckboxItem { Tag = genre, IsChecked = false });
        }
        
        // Neither call is awaited; AddSearchResults awaits the installed-games update before it
        // reads _installedGames.
        _installedGamesUpdate = UpdateInstalledGames();
        SearchKafe();
    }

    partial void OnQueryChanged(string value)
    {
        // A whitespace-only query counts as no query.
        HasQuery = !string.IsNullOrWhiteSpace(value);
    }
    
    [RelayCommand]
    private void ClearSearchBox()
    {
        Query = "";
    }
    
    public async Task SearchKafe()
    {
        List<string> genreTags =
            Genres.Where(x => x.IsChecked).Select(x => x.Tag.Id).ToList();

        // The Windows tag is added every time, so even a search with no boxes checked filters by
        // it.
        genreTags.Add(_kafeService.WindowsGenreTag);
        
        SearchResults.Clear();
        _searchIndex = 0;
        bool success = await AddSearchResults(Query, genreTags, _searchIndex);
        if (!success)
        {
            ShowNoInternetText = true;
        }
    } 

    public async Task LoadMore()
    {
        if (_lastUsedQuery == null)
        {
            return;
        }

        string query = _lastUsedQuery.TextQuery;
        var genres = _lastUsedQuery.Genres;
        // Pre-increment: after a fresh search at index 0, the first LoadMore asks for index 1.
        bool success = await AddSearchResults(query, genres, ++_searchIndex);
        if (!success)
        {
            ShowNoInternetText = true;
        }
    }
    
    private async Task<bool> AddSearchResults(string query, ICollection<string> selectedGenres, int idx)
    {

        // All three flags are cleared before the fetch so that messages from earlier searches do
        // not linger.
        ShowLoadMoreButton = ShowNoResultsText = ShowNoInternetText = false;
        var (searchResults, total) = await _kafeService.GetGamesAsync(query, selectedGenres, idx);
        // A null list marks a failed fetch; the caller then shows the no-internet text.
        if (searchResults == null)
        {
            return false;
        }

        // Recorded only after a successful fetch, so LoadMore repeats the last query that returned
        // data.
        _lastUsedQuery = new Query
        {
            TextQuery = query,
            Genres = selectedGenres
        };
        
        await _installedGamesUpdate;
        foreach (var result in searchResults)
        {
            SearchResults.Add(new GameCardViewModel(result, _router, _dbService, _gameManagerService, _kafeService, _installedGames.Contains(result.Id)));
        }

        // With a total of 45 and 20 cards loaded, the button shows; once all 45 are loaded it
        // stays hidden.
        if (total > SearchResults.Count)
        {
            ShowLoadMoreButton = true;
        }

        if (SearchResults.Count == 0)
        {
            ShowNoResultsText = true;
        }

        return true;
    }
    
    private async Task UpdateInstalledGames()
    {
        var dbGames = await _dbService.GetAllGamesAsync();
        // A set makes each result's installed check a hash lookup; duplicate ids collapse into one
        // entry.
        _installedGames = dbGames.Select(x => x.GameId).ToHashSet();
    }
}
