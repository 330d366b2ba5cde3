/*
 * Launches, checks and uninstalls locally installed games, and supplies their thumbnails. It uses
 * the database service for stored listings, play records and stats, and the popup service for user
 * alerts. A game folder is valid when its data.json parses, passes attribute validation and names
 * an executable that exists in that folder; GetInvalidGamesAsync applies that check to every
 * stored listing. Thumbnails load from the game folder and fall back to a bundled asset, then to a
 * blank one-pixel image.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using VelroVan.Interfaces;
using VelroVan.Models;

namespace VelroVan.Services;

public class GameManagerService : IGameManagerService
{    
    private IDatabaseService _databaseService;
    private IPopupService _popupService;
    /// <summary>
    /// Raised with empty arguments after the process starts and the play is recorded; a missing
    /// executable raises nothing.
    /// </summary>
    public event EventHandler? GameLaunched;
    public HashSet<string> InvalidGameIds {get; set;}

    public GameManagerService(IDatabaseService databaseService, IPopupService popupService)
    {
        _databaseService = databaseService;
        _popupService = popupService;
        InvalidGameIds = [];
    }

    /// <summary>
    /// Only file existence is checked; the returned Process is disposed at once, which releases the
    /// handle without waiting for or stopping the game.
    /// </summary>
    public async Task LaunchGameAsync(string exePath, string gameId)
    {
        if (!File.Exists(exePath))
        {
            _popupService.AddAlertAsync("Could not launch game: file " + exePath + " does not exist.");
            return;
        }
        Process.Start(exePath)?.Dispose();
        await _databaseService.UpdateGamePlayedAsync(gameId);
        GameLaunched?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// FileShare.None makes the open fail while any other handle holds the file; every exception,
    /// including a missing file or denied access, counts as in use.
    /// </summary>
    public bool IsFileInUse(string filePath)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The folder is deleted first, recursively; if that throws, the database entry is kept and
    /// false is returned, and files already removed stay removed.
    /// </summary>
    public async Task<bool> UninstallGameAsync(Game gameDetails)
    {
         try
        {
            Directory.Delete(gameDetails.DirectoryPath, true);
            await _databaseService.RemoveGameAsync(gameDetails.GameId);
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            return false;
        }
    }

    /// <summary>
    /// Listings are checked one at a time by folder; any null from VerifyGameAsync marks the
    /// listing invalid.
    /// </summary>
    public async Task<ICollection<GameStubDto>> GetInvalidGamesAsync()
    {
        var gameListings = await _databaseService.GetAllGamesAsync();
        var invalidGames = new List<GameStubDto>();
        foreach (var game in gameListings)
        {
            if (await VerifyGameAsync(game.DirPath) == null)
            {
                invalidGames.Add(game);
            }
        }
        return invalidGames;
    }

    public async Task<GameDto?> VerifyGameAsync(string dirPath)
    {
        var dataFilePath = Path.Join(dirPath, "data.json");
        
        // Data file must exist
        if (!File.Exists(dataFilePath))
        {
            Console.WriteLine("Could not find data file at " + dataFilePath); 
            return null;
        }

        // Malformed JSON counts as an invalid data file, like a missing one.
        GameDto? game;
        try
        {
            game = JsonSerializer.Deserialize<GameDto>(
                await File.ReadAllTextAsync(dataFilePath),
                JsonOpts);
        }
        catch (JsonException)
        {
            game = null;
        }
        
        // Data file must exist and contain valid JSON
        if (game == null)
        {
            Console.WriteLine(dataFilePath + " has invalid structure or is empty.");
            return null;
        }
        
        // Data must contain all of the required, non-empty fields

        var context = new ValidationContext(game);
        var validationResults = new List<ValidationResult>();
        // With validateAllProperties true, every attribute is checked and all failures are
        // collected, e.g. two missing fields log both messages joined by a space.
        if (!Validator.TryValidateObject(game, context, validationResults, true))
        {            
            var missingFields = string.Join(" ", validationResults.Select(x => x.ErrorMessage));
            Console.WriteLine(dataFilePath + " is missing the following required field(s): " + missingFields);
            return null;
        }
        // Game executable specified in data.json must exist.
        var exePath = Path.Join(dirPath, game.ExePath);
        if (!File.Exists(exePath))
        {
            Console.WriteLine("Could not find executable file " + exePath + ".");
            return null;
        }
        return game;
    }

    public async Task<GameStatsDto> GetGameStatsAsync(string gameId)
    {
        return await _databaseService.GetGameStatsAsync(gameId);
    }


    /// <summary>
    /// A null path, a missing file or an undecodable image all yield the fallback thumbnail instead
    /// of an exception.
    /// </summary>
    public IImage GetGameThumbnail(string dirPath, string? thumbPath)
    {
        if (thumbPath == null)
        {
            return GetFallbackThumbnail();
        }
        var path = Path.Join(dirPath, thumbPath);
        if (!File.Exists(path))
        {
            return GetFallbackThumbnail();
        }
        try
        {
            return new Bitmap(path);
        }
        catch (Exception)
        {
            return GetFallbackThumbnail();
        }
    }


    public IImage GetFallbackThumbnail()
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://VelroVan/Assets/default-thumbnail.jpg"));
            return new Bitmap(stream);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            // Last resort: a blank 1x1 render target at 1 DPI, so the caller still gets an IImage.
            return new RenderTargetBitmap(new PixelSize(1, 1), new Vector(1, 1));
        }
    }
    // ReSharper disable once InconsistentNaming
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
    };
}
