/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace VelroVan.Views;

public partial class LibraryPageView : UserControl
{
    public LibraryPageView()
    {
        InitializeComponent();
    }
}
