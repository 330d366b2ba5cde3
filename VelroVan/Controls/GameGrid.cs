/*
 * Wraps the items from GamesSource in rows with 16-pixel gaps. The control has no ItemTemplate of
 * its own, so each item's look comes from the app's data templates.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace VelroVan.Controls;

/// <summary>
/// Wrapping grid of game cards; each card view comes from the view locator.
/// </summary>
public class GameGrid : ItemsControl
{
    public static readonly StyledProperty<IEnumerable?> GamesSourceProperty =
        AvaloniaProperty.Register<GameGrid, IEnumerable?>(nameof(GamesSource));

    public IEnumerable? GamesSource
    {
        get => GetValue(GamesSourceProperty);
        set => SetValue(GamesSourceProperty, value);
    }

    /// <summary>
    /// Borrows ItemsControl's theme, because a subclass has none of its own.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ItemsControl);

    public GameGrid()
    {
        ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 16, LineSpacing = 16 });
        this[!ItemsSourceProperty] = this[!GamesSourceProperty];
    }
}
