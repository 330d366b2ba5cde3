/*
 * Holds one game release for a detail page and drives its download. Setting ReleaseDetails fills
 * in the download id, the author line, the tag names and the gallery images. Setting ThumbnailId
 * loads the cover image. Before downloading, DownloadGame checks the importer's shared set of game
 * ids that are currently downloading, then the library database, then whether a download id
 * exists. It then registers the id and hands the release, ids and a fresh cancellation token to
 * the importer. CancelDownload cancels that token, which surfaces in DownloadGame as
 * OperationCanceledException. GameId and ReleaseDetails must be set before DownloadGame is called.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using VelroVan.Enums;
using VelroVan.Interfaces;
using VelroVan.Models;
using Pivo.Client;
namespace VelroVan.ViewModels;

public partial class DiscoverGamePageViewModel : ViewModelBase
{
    /// <summary>
    /// Matches the whole media type, ignoring case, so "image/png" and "IMAGE/WEBP" pass but
    /// "image/gif" does not.
    /// </summary>
    private static readonly Regex ImageRegex =
        new("^image\\/(jpeg|png|webp)$", RegexOptions.IgnoreCase);

    private readonly IGameManagerService _gameManagerService;
    private readonly IKafeService _kafeService;
    private readonly IGameImporterService _gameImporterService;
    private readonly IDatabaseService _dbService;
    private readonly IPopupService _popupService;
    /// <summary>
    /// Backing field for ReleaseDetails; SetReleaseDataProperties reads this field and the property
    /// interchangeably, and both refer to the same object.
    /// </summary>
    private GameReleaseDetail _releaseDetails;

    private string _thumbnailId;
    /// <summary>
    /// Null until a release with at least one download has been set; DownloadGame treats null as
    /// having no downloadable file.
    /// </summary>
    private string _downloadId;

    [ObservableProperty]
    private IImage _thumbnail;

    [ObservableProperty]
    private string _authorsString;

    [ObservableProperty]
    private DownloadState _downloadState;

    /// <summary>
    /// Starts as a live source so CancelDownload works before any download; DownloadGame replaces
    /// it at the start of each download.
    /// </summary>
    private CancellationTokenSource _cancelTokenSrc = new();

    public string GameId { get; set; }
    public GameReleaseDetail ReleaseDetails
    {
        get => _releaseDetails;
        set
        {
            _releaseDetails = value;
            OnPropertyChanged();
            // Derived properties are filled only after the change notification for ReleaseDetails
            // itself is raised; setting a new release clears and rebuilds the tags and gallery.
            SetReleaseDataProperties();
            // The returned task is not awaited, so the setter returns at once and images appear in
            // GalleryImages as each fetch completes.
            AddGalleryImages(Resolution.Medium);
        }
    }
    public string ThumbnailId
    {
        get => _thumbnailId;
        set
        {
            _thumbnailId = value;
            // Not awaited either; Thumbnail is set whenever the fetch finishes.
            AddThumbnail(_thumbnailId, Resolution.Low);
        }
    }
    public ObservableCollection<IImage> GalleryImages { get; set; } = new();
    /// <summary>
    /// Starts with one empty entry, which SetReleaseDataProperties clears when a release is set.
    /// </summary>
    public ObservableCollection<string> TagNames { get; set; } = new() { "" };

    public DiscoverGamePageViewModel(IGameManagerService gameManager, IKafeService kafeService, IGameImporterService gameImporter, IDatabaseService dbService, IPopupService popupService)
    {
        _gameManagerService = gameManager;
        _kafeService = kafeService;
        _gameImporterService = gameImporter;
        _dbService = dbService;
        _popupService = popupService;
    }

    public async Task DownloadGame()
    {
        // The checks run in order, each alerting and returning: an in-progress download wins over
        // library membership, which wins over a missing download id.
        if (_gameImporterService.CurrentlyDownloadingGameIds.Contains(GameId))
        {
            _popupService.AddAlertAsync($"{ReleaseDetails.Name.Iv} is already being downloaded. Please wait until the current download finishes.");
            return;
        }
        else if (await _dbService.IsGameInLibraryAsync(GameId))
        {
            _popupService.AddAlertAsync($"{ReleaseDetails.Name.Iv} is already in your library.");
            DownloadState = DownloadState.InLibrary;
            return;
        }
        else if (_downloadId == null)
        {
            _popupService.AddAlertAsync("Could not find a downloadable file for this game.");
            DownloadState = DownloadState.CannotDownload;
            return;
        }

        // The id is registered before the first await, so a second call for the same game hits the
        // first check instead of starting another download.
        _gameImporterService.CurrentlyDownloadingGameIds.Add(GameId);
        DownloadState = DownloadState.Downloading;
        // A new source is created for each download because CancelDownload disposes the previous
        // one.
        _cancelTokenSrc = new();
        
        Result result;
        try
        {
            result = await _gameImporterService.DownloadGameAsync(ReleaseDetails, GameId, _downloadId, _thumbnailId, _cancelTokenSrc.Token);
        }
        catch(OperationCanceledException)
        {
            // On cancellation the state goes back to NotDownloaded and the id is unregistered, so
            // the game can be downloaded again.
            _popupService.AddAlertAsync("Download was successfully cancelled.");
            DownloadState = DownloadState.NotDownloaded;
            _gameImporterService.CurrentlyDownloadingGameIds.Remove(GameId);
            return;
        }

        // On failure the alert appends the importer's error text to the game name.
        var alert = result.IsSuccess ? $"{ReleaseDetails.Name.Iv} has been downloaded and added to your library." : $"Could not download {ReleaseDetails.Name.Iv}: {result.Error}";
        
        _popupService.AddAlertAsync(alert);
        DownloadState = result.IsSuccess ? DownloadState.InLibrary : DownloadState.NotDownloaded;
        // The id is unregistered on both success and failure, as it is in the cancel path.
        _gameImporterService.CurrentlyDownloadingGameIds.Remove(GameId);
    }
    /// <summary>
    /// Cancel then dispose leaves the source unusable until DownloadGame creates a new one; a
    /// second cancel before then does nothing.
    /// </summary>
    public void CancelDownload()
    {
        if (_cancelTokenSrc.IsCancellationRequested)
            return;
        _cancelTokenSrc.Cancel();
        _cancelTokenSrc.Dispose();
    }

    private void SetReleaseDataProperties()
    {
        if (_releaseDetails.Downloads.Count > 0)
        {
            // Only the first download's attachment is used.
            _downloadId = ReleaseDetails.Downloads.First().AttachmentId;
        }
        else
        {
            // With no downloads the page shows CannotDownload before the user tries anything.
            DownloadState = DownloadState.CannotDownload;
        }

        if (ReleaseDetails.Authors.Count > 0)
        {
            // Authors named "X" and "Y" give "by X, Y"; with no authors, AuthorsString keeps its
            // previous value.
            AuthorsString = "by " + string.Join(", ", ReleaseDetails.Authors.Select(x => x.Name));
        }
        
        // Removes the initial empty entry as well as the tags of any earlier release.
        TagNames.Clear();
        foreach (var tag in ReleaseDetails.Tags)
        {
            TagNames.Add(tag.Name.Iv);    
        }
    }
    private async Task AddGalleryImages(Resolution r)
    {
        GalleryImages.Clear();
        // Keeps only media whose type is JPEG, PNG or WebP, in media order.
        var imageIds = ReleaseDetails.Media.Where(x => ImageRegex.IsMatch(x.MediaType)).Select(x => x.AttachmentId);

        foreach (var id in imageIds)
        {
            // Fetches run one after another, so gallery order follows media order; images that
            // come back null are skipped.
            var thumb = await _kafeService.GetThumbnailAsync(id, r);
            if (thumb != null)
            {
                GalleryImages.Add(thumb);
            }
        }
    }
    private async Task AddThumbnail(string id, Resolution r)
    {
        var thumb = await _kafeService.GetThumbnailAsync(id, r);
        // A null fetch result falls back to the game manager's default image.
        Thumbnail = thumb ?? _gameManagerService.GetFallbackThumbnail();
    }
}
