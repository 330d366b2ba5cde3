using Avalonia.Controls;

namespace VelroVan.Views;

public partial class LibraryGamePageView : UserControl
{
	/// <summary>
	/// Code-behind only loads the XAML; bindings resolve against LibraryGamePageViewModel.
	/// </summary>
	public LibraryGamePageView()
	{
		InitializeComponent();
	}
}
