/*
 * Declares importing games through a window and downloading a release with a cancellation token
 * and a Result outcome, plus an imported event and a set of ids in progress.
 */
using Avalonia.Controls;
using VelroVan.Models;
using Pivo.Client;

namespace VelroVan.Interfaces;

public interface IGameImporterService
{
    event EventHandler? GameImported;
    HashSet<string> CurrentlyDownloadingGameIds { get; }
    Task ImportGamesAsync(Window window);
    Task<Result> DownloadGameAsync(GameReleaseDetail details, string gameId, string downloadId, string thumbnailId, CancellationToken token);
}
