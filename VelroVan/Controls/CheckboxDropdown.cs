/*
 * Renders ItemsSource as a column of checkboxes inside the flyout of a drop-down button labelled
 * with DropdownName. Each checkbox writes its checked state straight back to its item, and the
 * shared command only signals that something changed.
 */
using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using VelroVan.Models;

namespace VelroVan.Controls;

/// <summary>
/// A drop-down button whose flyout lists genre tags as checkboxes; each click runs
/// ItemCheckedChangedCommand.
/// </summary>
public class CheckboxDropdown : UserControl
{
    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<CheckboxDropdown, IEnumerable?>(nameof(ItemsSource));
    public static readonly StyledProperty<string?> DropdownNameProperty =
        AvaloniaProperty.Register<CheckboxDropdown, string?>(nameof(DropdownName));
    public static readonly StyledProperty<ICommand?> ItemCheckedChangedCommandProperty =
        AvaloniaProperty.Register<CheckboxDropdown, ICommand?>(nameof(ItemCheckedChangedCommand));

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public string? DropdownName
    {
        get => GetValue(DropdownNameProperty);
        set => SetValue(DropdownNameProperty, value);
    }

    public ICommand? ItemCheckedChangedCommand
    {
        get => GetValue(ItemCheckedChangedCommandProperty);
        set => SetValue(ItemCheckedChangedCommandProperty, value);
    }

    public CheckboxDropdown()
    {
        // The template matches only GenreTagCheckboxItem items. Each box shows the tag's invariant
        // name and binds IsChecked two-way to the item. No command parameter is set, so the
        // command must read the items' IsChecked to learn the selection.
        var list = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = this[!ItemsSourceProperty],
            ItemTemplate = new FuncDataTemplate<GenreTagCheckboxItem>((item, _) => new CheckBox
            {
                Content = item?.Tag.Name.Iv,
                [!CheckBox.IsCheckedProperty] = new Binding(nameof(GenreTagCheckboxItem.IsChecked)) { Mode = BindingMode.TwoWay },
                [!CheckBox.CommandProperty] = this[!ItemCheckedChangedCommandProperty],
            }),
        };
        // The flyout content scrolls once the list grows past 400 pixels.
        Content = new DropDownButton
        {
            [!ContentProperty] = this[!DropdownNameProperty],
            Flyout = new Flyout { Content = new ScrollViewer { MaxHeight = 400, Content = list } },
        };
    }
}
