using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;

namespace VelroVan.Controls;

/// <summary>
/// A row of tag names; ExtraSpacing is the gap between tags.
/// </summary>
public class TagList : ItemsControl
{
    public static readonly StyledProperty<IEnumerable?> TagNamesProperty =
        AvaloniaProperty.Register<TagList, IEnumerable?>(nameof(TagNames));

    /// <summary>
    /// The default is 4 pixels, the same as the fixed line spacing.
    /// </summary>
    public static readonly StyledProperty<double> ExtraSpacingProperty =
        AvaloniaProperty.Register<TagList, double>(nameof(ExtraSpacing), 4);

    public IEnumerable? TagNames
    {
        get => GetValue(TagNamesProperty);
        set => SetValue(TagNamesProperty, value);
    }

    public double ExtraSpacing
    {
        get => GetValue(ExtraSpacingProperty);
        set => SetValue(ExtraSpacingProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(ItemsControl);

    public TagList()
    {
        // ItemSpacing is bound rather than copied, so changing ExtraSpacing later respaces the
        // panel; LineSpacing stays at 4.
        ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { [!WrapPanel.ItemSpacingProperty] = this[!ExtraSpacingProperty], LineSpacing = 4 });
        // The template is typed to string, so TagNames is expected to hold names, not tag objects.
        ItemTemplate = new FuncDataTemplate<string>((name, _) => new Border
        {
            Background = Brushes.DimGray, CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2),
            Child = new TextBlock { Text = name, FontSize = 12 }
        });
        this[!ItemsSourceProperty] = this[!TagNamesProperty];
    }
}
