using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VelroVan.Controls;

/// <summary>
/// The wide cover image at the top of a game page.
/// </summary>
public class HeroImage : UserControl
{
    public static readonly StyledProperty<IImage?> ImageProperty =
        AvaloniaProperty.Register<HeroImage, IImage?>(nameof(Image));

    public IImage? Image
    {
        get => GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }

    public HeroImage()
    {
        Content = new Image { Height = 320, Stretch = Stretch.UniformToFill, [!Avalonia.Controls.Image.SourceProperty] = this[!ImageProperty] };
    }
}
