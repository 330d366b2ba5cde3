/*
 * Lays out the images from ImagesSource in a wrapping panel with 8-pixel gaps. Each image is 320
 * pixels wide, and its height follows its aspect ratio.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;

namespace VelroVan.Controls;

/// <summary>
/// Wrapping grid of a game's gallery images.
/// </summary>
public class GalleryGrid : ItemsControl
{
    public static readonly StyledProperty<IEnumerable?> ImagesSourceProperty =
        AvaloniaProperty.Register<GalleryGrid, IEnumerable?>(nameof(ImagesSource));

    public IEnumerable? ImagesSource
    {
        get => GetValue(ImagesSourceProperty);
        set => SetValue(ImagesSourceProperty, value);
    }

    /// <summary>
    /// Uses ItemsControl's theme, since a subclass has no style key of its own.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ItemsControl);

    public GalleryGrid()
    {
        ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 8, LineSpacing = 8 });
        ItemTemplate = new FuncDataTemplate<IImage>((image, _) => new Image { Source = image, Width = 320, Stretch = Stretch.Uniform });
        this[!ItemsSourceProperty] = this[!ImagesSourceProperty];
    }
}
