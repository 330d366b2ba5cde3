/*
 * Shows the page of one installed game. The caller sets GameDetails after routing here, and the
 * setter fills authors, description and tag names, then starts loading the view and play counts
 * without waiting. LaunchGame reloads those counts after the launch call. UninstallGame asks for
 * confirmation and refuses while the executable is in use. After a successful uninstall it returns
 * to the library page.
 */
using Avalonia.SimpleRouter;
using CommunityToolkit.Mvvm.ComponentModel;
using VelroVan.Interfaces;
using VelroVan.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VelroVan.ViewModels;

public partial class LibraryGamePageViewModel(
	HistoryRouter<ViewModelBase> router,
	IGameManagerService gameManager,
	ISettingsService settings,
	IKafeService kafe,
	IPopupService popup
) : ViewModelBase
{
	private readonly HistoryRouter<ViewModelBase> _router = router;
	private readonly IGameManagerService _gameManagerService = gameManager;
	private readonly IKafeService _kafeService = kafe;
	private readonly IPopupService _popupService = popup;

	private Game _gameDetails = null!;

	public Game GameDetails
	{
		get => _gameDetails;
		set
		{
			_gameDetails = value;
			OnPropertyChanged(nameof(GameDetails));

			// Display fields are derived only here, so changing a Game's contents without
			// reassigning the property won't refresh them.
			UpdateDisplayedGameData(_gameDetails);

			// Discarded task, so the stat properties update whenever the lookup completes.
			_ = LoadGameStats(_gameDetails.GameId);
		}
	}

	[ObservableProperty]
	private string _authorsString = null!;

	[ObservableProperty]
	private string _descriptionString = "We don't know much about this game, but we're sure it's great!";

	[ObservableProperty]
	private ICollection<string> _tagNames = default!;

	[ObservableProperty]
	private bool _presentationMode = settings.Settings.PresentationMode;

	[ObservableProperty]
	private int _viewCountStat;

	[ObservableProperty]
	private int _playCountStat;

	private void UpdateDisplayedGameData(Game game)
	{
		// With no authors, AuthorsString keeps its earlier value; ["A","B"] yields "by A, B".
		if (game.Authors.Count > 0)
			AuthorsString = "by " + string.Join(", ", game.Authors);

		// A null description keeps the default text.
		if (game.Description is not null)
			DescriptionString = game.Description;

		TagNames = [.. game.Tags.Select(_kafeService.GetTagName).OfType<string>()];
	}

	private async Task LoadGameStats(string gameId)
	{
		var stats = await _gameManagerService.GetGameStatsAsync(gameId);
		ViewCountStat = stats.ViewCount;
		PlayCountStat = stats.PlayCount;
	}

	public async Task LaunchGame()
	{
		await _gameManagerService.LaunchGameAsync(GameDetails.FullExePath, GameDetails.GameId);
		// Reloaded so the counts reflect the launch just recorded.
		await LoadGameStats(GameDetails.GameId);
	}

	public async Task UninstallGame()
	{
		var confirmMessage = GameDetails.Name + " and all of its data will be removed. Are you sure?";
		if (!await _popupService.AddConfirmAsync(confirmMessage))
			return;

		// Checked only after confirmation, and the alert is not awaited.
		if (_gameManagerService.IsFileInUse(GameDetails.FullExePath))
		{
            var runningMessage = GameDetails.Name + " could not be uninstalled because it is currently running. Please close the game and try again.";
            _popupService.AddAlertAsync(runningMessage);
			return;
		}

		if (await _gameManagerService.UninstallGameAsync(GameDetails))
		{
			// GameDetails still holds the removed game, so its name is available for the success
			// alert.
			_router.GoTo<LibraryPageViewModel>();
			_popupService.AddAlertAsync(GameDetails.Name + " was successfully uninstalled.");
		}
    }
}
