/*
 * Stores the game library in a single SQLite table, games, keyed by game_id, with each row holding
 * the install folder, a last-played time and play and page-view counters. Every method opens its
 * own connection, runs one Dapper statement and disposes the connection, so no connection state is
 * shared between calls. InitializeDatabaseAsync must run before the other methods, because it
 * creates the folder, the database file and the table they all use. A last_played value of 0 means
 * the game was never launched.
 */
using System.Data.SQLite;
using Dapper;
using VelroVan.Interfaces;
using VelroVan.Models;
using VelroVan.Utils;

namespace VelroVan.Services;

public class DatabaseService : IDatabaseService
{
    /// <summary>
    /// Built once from AppPaths; Version=3 selects the SQLite 3 file format.
    /// </summary>
    private static readonly string ConnString = $"Data Source={AppPaths.DbFilePath};Version=3;";
    
    /// <summary>
    /// Returned closed; Dapper opens it for the command and closes it afterwards, and each caller's
    /// await using disposes it.
    /// </summary>
    private static SQLiteConnection GetConnection()
    {
        return new SQLiteConnection(ConnString);
    }

    public async Task InitializeDatabaseAsync()
    {
        if (!Directory.Exists(AppPaths.AppDataPath))
            Directory.CreateDirectory(AppPaths.AppDataPath);

        // Only creates an empty file when none exists, so an existing library keeps its data.
        if (!File.Exists(AppPaths.DbFilePath))
            SQLiteConnection.CreateFile(AppPaths.DbFilePath);

        await using var conn = GetConnection();
        // IF NOT EXISTS makes repeated startup calls harmless; new rows get 0 for the time and
        // counters through the column defaults.
        await conn.ExecuteAsync(
            """
                CREATE TABLE IF NOT EXISTS games (
                    game_id TEXT PRIMARY KEY,
                    directory TEXT NOT NULL,
                    last_played INTEGER NOT NULL DEFAULT 0,
                    page_view_count INTEGER NOT NULL DEFAULT 0,
                    play_count INTEGER NOT NULL DEFAULT 0
                );
            """);
    }

    public async Task AddGameAsync(string gameId, string dirPath)
    {
        await using var conn = GetConnection();
        // A game_id that is already present violates the primary key and makes this call throw,
        // which is why the zip importer checks IsGameInLibraryAsync first.
        await conn.ExecuteAsync(
            """
                INSERT INTO games (game_id, directory)
                VALUES (@Id, @DirPath);
            """, new { Id = gameId, DirPath = dirPath });
    }
    
    public async Task RemoveGameAsync(string gameId)
    {
        await using var conn = GetConnection();
        // An unknown ID deletes nothing and raises no error.
        await conn.ExecuteAsync(
            """
                DELETE FROM games
                WHERE game_id = @Id
            """, new { Id = gameId });
    }

    public async Task UpdatePageViewCountAsync(string gameId)
    {
        await using var conn = GetConnection();
        // Incrementing inside SQL avoids reading the count first; an unknown ID updates no rows.
        await conn.ExecuteAsync(
            """
                UPDATE games 
                SET page_view_count = page_view_count + 1
                WHERE game_id = @Id
            """, new { Id = gameId });
    }

    public async Task UpdateGamePlayedAsync(string gameId)
    {
        await using var conn = GetConnection();
        // Stores the time as Unix seconds, so it sorts numerically in GetLastPlayedGamesAsync, and
        // bumps play_count in the same statement.
        await conn.ExecuteAsync(
            """
               UPDATE games
               SET last_played = @Time, play_count = play_count + 1
               WHERE game_id = @Id
            """, new { Id = gameId, Time = DateTimeOffset.Now.ToUnixTimeSeconds() });
    }

    public async Task<IEnumerable<GameStubDto>> GetLastPlayedGamesAsync(int limit)
    {
        await using var conn = GetConnection();
        // Never-played rows (0) are excluded and the rest come newest first; in SQLite a negative
        // LIMIT means no limit.
        return await conn.QueryAsync<GameStubDto>(
            """
                SELECT game_id AS GameId, directory AS DirPath
                FROM games
                WHERE last_played != 0
                ORDER BY last_played DESC
                LIMIT @Limit;
            """, new { Limit = limit });
    }

    public async Task<IEnumerable<GameStubDto>> GetAllGamesAsync()
    {
        await using var conn = GetConnection();
        // The aliases map the columns onto the GameStubDto property names.
        return await conn.QueryAsync<GameStubDto>(
            """
                SELECT game_id AS GameId, directory AS DirPath
                FROM games;
            """);
    }

    public async Task<bool> IsGameInLibraryAsync(string gameId)
    {
        await using var conn = GetConnection();
        // EXISTS yields 0 or 1, which Dapper converts to false or true.
        return await conn.ExecuteScalarAsync<bool>(
            """
                SELECT EXISTS (
                    SELECT 1 FROM games
                    WHERE game_id = @Id
                );
            """, new { Id = gameId });
    }
    
    public async Task<GameStatsDto> GetGameStatsAsync(string gameId)
    {
        await using var conn = GetConnection();
        // QuerySingleAsync throws when the ID has no row; the primary key rules out more than one.
        return await conn.QuerySingleAsync<GameStatsDto>(
            """
                SELECT play_count AS PlayCount, page_view_count AS ViewCount
                FROM games
                WHERE game_id = @Id
            """, new { Id = gameId });
    }
}
