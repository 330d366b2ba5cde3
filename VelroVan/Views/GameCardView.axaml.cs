/*
 * Code-behind for a game card; InitializeComponent loads its markup.
 */
using Avalonia.Controls;

namespace VelroVan.Views;

public partial class GameCardView : UserControl
{
    public GameCardView()
    {
        InitializeComponent();
    }
}
