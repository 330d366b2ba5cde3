using Avalonia.Controls;
using Avalonia.Controls.Templates;
using VelroVan.ViewModels;

namespace VelroVan;

/// <summary>
/// Pairs each XxxViewModel with its XxxView by name.
/// </summary>
public class ViewLocator : IDataTemplate
{
    /// <summary>
    /// The main window's view model, set once at start-up; game cards update its navigation state.
    /// </summary>
    public static MainWindowViewModel MainVm { get; set; } = null!;

    public Control? Build(object? param)
    {
        var name = param!.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type != null ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
