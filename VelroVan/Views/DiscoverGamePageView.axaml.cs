/*
 * Builds a user control whose content comes entirely from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using VelroVan.Controls;
using VelroVan.ViewModels;

namespace VelroVan.Views;

public partial class DiscoverGamePageView : UserControl
{
    public DiscoverGamePageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Fills this instance from the markup; without this call the control would stay empty.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
