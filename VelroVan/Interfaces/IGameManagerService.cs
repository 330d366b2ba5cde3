/*
 * Declares launching, uninstalling and verifying games, a settable set of invalid game ids, stats
 * lookup, and thumbnail loading with a separate fallback image.
 */
using Avalonia.Media;
using VelroVan.Models;

namespace VelroVan.Interfaces;

public interface IGameManagerService
{
    event EventHandler? GameLaunched;
    HashSet<string> InvalidGameIds { get; set; }
    bool IsFileInUse(string filePath);
    Task LaunchGameAsync(string exePath, string gameId);
    Task<bool> UninstallGameAsync(Game gameDetails);
    Task<ICollection<GameStubDto>> GetInvalidGamesAsync();
    Task<GameDto?> VerifyGameAsync(string dirPath);
    Task<GameStatsDto> GetGameStatsAsync(string gameId);
    /// <summary>
    /// The result may be null, unlike GetFallbackThumbnail, whose declared return type is
    /// non-nullable.
    /// </summary>
    IImage? GetGameThumbnail(string dirPath, string thumbPath);
    IImage GetFallbackThumbnail();
}
