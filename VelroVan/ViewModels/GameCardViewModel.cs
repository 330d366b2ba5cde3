/*
 * Builds a game card for either a locally installed game or a catalog item from the kafe service.
 * The stub constructor reads the game's data.json synchronously and sets IsValid to false if that
 * fails. The item constructor starts an async load of the thumbnail and release details, which
 * fills in GameDetails and the tags later. GoToPage chooses its target by whether a catalog item
 * was supplied. Without one it opens the library page after bumping the view count, otherwise the
 * discover page, then refreshes the main navigation state.
 */
using Avalonia.Media;
using Avalonia.SimpleRouter;
using CommunityToolkit.Mvvm.ComponentModel;
using VelroVan.Enums;
using VelroVan.Interfaces;
using VelroVan.Models;
using Pivo.Client;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace VelroVan.ViewModels;

public partial class GameCardViewModel : ViewModelBase
{
	/// <summary>
	/// Stays null for cards built from a local stub, and GoToPage relies on that null to choose the
	/// library page.
	/// </summary>
	private readonly GameItem _kafeGameItem = null!;

	private readonly HistoryRouter<ViewModelBase> _router;
	private readonly IDatabaseService _dbService;
	private readonly IGameManagerService _gameManagerService;
	private readonly IKafeService _kafeService;

	private readonly JsonSerializerOptions _jsonOpts = new() { PropertyNameCaseInsensitive = true };

	/// <summary>
	/// Set either by the async initializer or lazily by GoToDiscoverGamePage, so navigating before
	/// loading ends triggers a second fetch.
	/// </summary>
	private GameReleaseDetail _releaseDetail = null!;

	public Game GameDetails { get; private set; } = null!;

	[ObservableProperty]
	private bool _isInLibrary;

	[ObservableProperty]
	private IImage _thumbnail = null!;
	[ObservableProperty]
	private string _name = null!;
	[ObservableProperty]
	private ICollection<string> _tagNames = null!;

	/// <summary>
	/// When false, GameDetails, Name, Thumbnail and TagNames are left unassigned.
	/// </summary>
	public readonly bool IsValid = true;

	public GameCardViewModel(
		GameStubDto stub,
		HistoryRouter<ViewModelBase> router,
		IDatabaseService dbService,
		IGameManagerService gameManagerService,
		IKafeService kafeService
	)
	{
		_router = router;
		_dbService = dbService;
		_gameManagerService = gameManagerService;
		_kafeService = kafeService;

		// Returns null for a missing file, a read or JSON error, or a null deserialization result.
		var game = FetchDataFromStorage(stub);
		if (game is null)
		{
			IsValid = false;
			return;
		}

		GameDetails = game;
		Name = GameDetails.Name;
		Thumbnail = GameDetails.Thumbnail;

		UpdateTagNames();
	}

	public GameCardViewModel(
		GameItem item,
		HistoryRouter<ViewModelBase> router,
		IDatabaseService dbService,
		IGameManagerService gameManagerService,
		IKafeService kafeService,
		bool isInLibrary = false
	)
	{
		_router = router;
		_dbService = dbService;
		_gameManagerService = gameManagerService;
		_kafeService = kafeService;

		_kafeGameItem = item;
		IsInLibrary = isInLibrary;
		Name = item.Name.Iv;

		// The returned task is not awaited, so the constructor returns before the thumbnail,
		// details and tags exist; they arrive later through property change notifications.
		InitializeGameDetails(item);
	}

	private async Task InitializeGameDetails(GameItem item)
	{
		var img = await _kafeService.GetThumbnailAsync(item.CoverImageId, Resolution.Low);
		Thumbnail = img ?? _gameManagerService.GetFallbackThumbnail();

		var release = await _kafeService.GetReleaseDetailsAsync(item.LatestReleaseId);
		// Without release details, GameDetails and TagNames stay unassigned, while the thumbnail
		// is already set.
		if (release is null)
			return;
		_releaseDetail = release;

		GameDetails = new()
		{
			Name = Name,
			Thumbnail = Thumbnail,

			Description = _releaseDetail.Description.Iv,

			GameId = item.Id,
			DirectoryPath = "",
			FullExePath = ""
		};

		TagNames = [.. _releaseDetail.Tags.Select(x => x.Name.Iv)];
	}

	private Game? FetchDataFromStorage(GameStubDto stub)
	{
		var filePath = Path.Join(stub.DirPath, "data.json");
		if (!File.Exists(filePath))
			return null;

		GameDto? dto;
		// Any read or parse exception is swallowed and treated like a missing file.
		try
		{
			var json = File.ReadAllText(filePath);
			dto = JsonSerializer.Deserialize<GameDto>(json, _jsonOpts);
		}
		catch
		{
			return null;
		}

		if (dto is null)
			return null;

		return new()
		{
			GameId = dto.GameId,
			ReleaseId = dto.ReleaseId,
			Name = dto.Name,
			DirectoryPath = stub.DirPath,
			FullExePath = Path.Join(stub.DirPath, dto.ExePath),
			Thumbnail = _gameManagerService.GetGameThumbnail(stub.DirPath, dto.ThumbnailPath),
			Authors = dto.Authors,
			Tags = dto.Tags,
			Description = dto.Description,

			GalleryImages = GetLocalGalleryImages(dto.GalleryImagePaths, stub.DirPath)
		};
	}

	private static List<IImage> GetLocalGalleryImages(ICollection<string> paths, string dirPath)
	{
		var images = new List<IImage>();

		// Missing files and bitmaps that fail to load are skipped, so the result can be shorter
		// than paths.
		foreach (var path in paths)
		{
			var fullPath = Path.Join(dirPath, path);
			if (!File.Exists(fullPath))
				continue;

			try
			{
				images.Add(new Avalonia.Media.Imaging.Bitmap(fullPath));
			}
			catch { }
		}

		return images;
	}

	public async Task GoToPage()
	{
		if (_kafeGameItem is null)
			await GoToLibraryGamePage();
		else
			await GoToDiscoverGamePage(_kafeGameItem);

		// Runs after either navigation, including when the discover branch returned early for lack
		// of release details.
		ViewLocator.MainVm.UpdateNavigationState();
	}

	private async Task GoToLibraryGamePage()
	{
		await _dbService.UpdatePageViewCountAsync(GameDetails.GameId);

		var vm = _router.GoTo<LibraryGamePageViewModel>();
		vm.GameDetails = GameDetails;
	}

	private async Task GoToDiscoverGamePage(GameItem item)
	{
		// Reuses cached details; if the fetch yields null, no navigation happens.
		if (_releaseDetail is null)
		{
			var release = await _kafeService.GetReleaseDetailsAsync(item.LatestReleaseId);
			if (release is null)
				return;
			_releaseDetail = release;
		}

		var vm = _router.GoTo<DiscoverGamePageViewModel>();
		vm.Thumbnail = Thumbnail;
		vm.ReleaseDetails = _releaseDetail;
		vm.GameId = item.Id;
		vm.ThumbnailId = item.CoverImageId;
		// Otherwise the page keeps its own default download state.
		if (IsInLibrary)
			vm.DownloadState = DownloadState.InLibrary;
	}

	public void UpdateTagNames()
	{
		// OfType<string> drops any null names the tag lookup returns, keeping only resolved tags.
		TagNames = [.. GameDetails.Tags.Select(_kafeService.GetTagName).OfType<string>()];
	}
}
