/*
 * Shared base giving view models ObservableObject property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelroVan.ViewModels;

public class ViewModelBase : ObservableObject
{
    
}
