/*
 * Declares an asynchronous contract for the game library store, keyed by string game id:
 * initialising it, adding and removing games, counting page views and plays, and querying game
 * stubs and statistics.
 */
using VelroVan.Models;

namespace VelroVan.Interfaces;

public interface IDatabaseService
{
    Task InitializeDatabaseAsync();
    Task AddGameAsync(string gameId, string dirPath);
    Task RemoveGameAsync(string gameId);
    Task UpdatePageViewCountAsync(string gameId);
    Task UpdateGamePlayedAsync(string gameId);
    Task<IEnumerable<GameStubDto>> GetLastPlayedGamesAsync(int limit);
    Task<IEnumerable<GameStubDto>> GetAllGamesAsync();
    Task<bool> IsGameInLibraryAsync(string gameId);
    Task<GameStatsDto> GetGameStatsAsync(string gameId);
}
