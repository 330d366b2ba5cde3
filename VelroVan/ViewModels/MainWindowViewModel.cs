/*
 * Holds the main window state: the page the history router currently shows, whether back and
 * forward are possible, and which popup the popup service has asked to show. Navigation goes
 * through the router, after which the back and forward flags are re-read from it.
 */
using Avalonia.Controls;
using Avalonia.SimpleRouter;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelroVan.Interfaces;
using VelroVan.Models;
using VelroVan.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace VelroVan.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [ObservableProperty] private bool _canGoBack;
    [ObservableProperty] private bool _canGoForward;
    [ObservableProperty] private ViewModelBase _currentPage;
    /// <summary>
    /// Starts true only when running on Windows.
    /// </summary>
    [ObservableProperty] private bool _customWindowControls = OperatingSystem.IsWindows();
    [ObservableProperty] private bool _showPopup;
    [ObservableProperty] private Popup? _currentPopup;
    private readonly HistoryRouter<ViewModelBase> _router;
    private readonly IGameImporterService _gameImporterService;
    private readonly IPopupService _popupService;

    
    public MainWindowViewModel(HistoryRouter<ViewModelBase> router, IGameImporterService gameImporter, IPopupService popupService)
    {
        _router = router;
        _gameImporterService = gameImporter;
        _popupService = popupService;
        // Attached before the first ChangePage, so the change the initial navigation raises
        // reaches CurrentPage.
        _router.CurrentViewModelChanged += viewModel => CurrentPage = viewModel;
        ChangePage("library");
        // CurrentPopup and ShowPopup are always set as a pair, whether opening or closing.
        popupService.PopupRequested += p => { CurrentPopup = p; ShowPopup = true; };
        popupService.PopupClosed += () => { CurrentPopup = null; ShowPopup = false; };

    }

    

    public void ChangePage(string page)
    {
        // Names are trimmed and lowercased, so " Settings " opens settings; any unknown name, such
        // as "store", falls back to the library.
        switch (page.Trim().ToLower())
        {
            case "library":
                _router.GoTo<LibraryPageViewModel>();
                break;
            case "discover":
                _router.GoTo<DiscoverPageViewModel>();
                break;
            case "settings":
                _router.GoTo<SettingsPageViewModel>();
                break;
            default:
                _router.GoTo<LibraryPageViewModel>();
                break;
        }

        // CanGoBack and CanGoForward change only when this runs, so each navigation step calls it
        // afterwards.
        UpdateNavigationState();
    }

    public async Task ImportGames(Window window)
    {
        await _gameImporterService.ImportGamesAsync(window);
    }

    [RelayCommand]
    private void GoBack()
    {
        _router.Back();
        UpdateNavigationState();
    }

    [RelayCommand]
    private void GoForward()
    {
        _router.Forward();
        UpdateNavigationState();
    }

    public void UpdateNavigationState()
    {
        CanGoBack = _router.HasPrev;
        CanGoForward = _router.HasNext;
    }
}
