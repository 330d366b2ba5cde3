/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelroVan.Controls;

namespace VelroVan.Views;

public partial class DiscoverPageView : UserControl
{
    public DiscoverPageView()
    {
        InitializeComponent();
    }
}
