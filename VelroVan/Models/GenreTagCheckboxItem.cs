/*
 * Pairs a catalogue tag with a checked flag that notifies bindings when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pivo.Client;

namespace VelroVan.Models;

public partial class GenreTagCheckboxItem : ObservableObject
{
    public required GameTagItem Tag { get; init; }

    [ObservableProperty]
    private bool _isChecked;
}
