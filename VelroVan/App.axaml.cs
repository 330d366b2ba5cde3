/*
 * Starts the desktop app. StartAsync builds the service container and prepares shared state in a
 * fixed order. The main window is then created over the resulting main view model. StartAsync can
 * also be called without a window, and it returns the container to its caller.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.SimpleRouter;
using Microsoft.Extensions.DependencyInjection;
using VelroVan.Interfaces;
using VelroVan.Services;
using VelroVan.ViewModels;
using VelroVan.Views;

namespace VelroVan;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// This is async void because the framework override returns nothing. StartAsync is awaited
    /// before the window is built so that MainVm is already set when it becomes the DataContext.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            await StartAsync();
            desktop.MainWindow = new MainWindow { DataContext = ViewLocator.MainVm };
            desktop.MainWindow.Show();
        }
    }

    /// <summary>
    /// Builds the container, loads the settings, the database and the catalogue's genre tags, marks
    /// the installed games that fail verification, then creates the main view model.
    /// </summary>
    public static async Task<ServiceProvider> StartAsync()
    {
        var services = new ServiceCollection()
            .AddSingleton<IDatabaseService, DatabaseService>()
            .AddSingleton<ISettingsService, SettingsService>()
            .AddSingleton<IGameManagerService, GameManagerService>()
            .AddSingleton<IPopupService, PopupService>()
            .AddSingleton<IKafeService, KafeService>()
            .AddSingleton<IGameImporterService, GameImporterService>()
            .AddSingleton(provider => new HistoryRouter<ViewModelBase>(type => (ViewModelBase)provider.GetRequiredService(type)))
            .AddSingleton<MainWindowViewModel>()
            .AddTransient<LibraryPageViewModel>()
            .AddTransient<LibraryGamePageViewModel>()
            .AddTransient<DiscoverPageViewModel>()
            .AddTransient<DiscoverGamePageViewModel>()
            .AddTransient<SettingsPageViewModel>()
            .BuildServiceProvider();

        // The database service creates the data folder that the settings file is written to.
        await services.GetRequiredService<IDatabaseService>().InitializeDatabaseAsync();
        await services.GetRequiredService<ISettingsService>().LoadSettingsAsync();

        var kafeService = services.GetRequiredService<IKafeService>();
        var genreTags = await kafeService.GetGenreTagsAsync();
        // A null result skips the update, so start-up goes on without the catalogue's tags.
        if (genreTags != null)
            kafeService.UpdateGenreTagData(genreTags);

        var gameManager = services.GetRequiredService<IGameManagerService>();
        // The set is replaced as a whole by the GameId of each game that GetInvalidGamesAsync
        // returns.
        gameManager.InvalidGameIds = (await gameManager.GetInvalidGamesAsync()).Select(x => x.GameId).ToHashSet();

        // Each call overwrites this static, so views and tests act on the container that was
        // started most recently.
        ViewLocator.MainVm = services.GetRequiredService<MainWindowViewModel>();
        return services;
    }
}
