/*
 * Code-behind for the settings page; InitializeComponent loads its markup.
 */
using Avalonia.Controls;

namespace VelroVan.Views;

public partial class SettingsPageView : UserControl
{
    public SettingsPageView()
    {
        InitializeComponent();
    }
}
