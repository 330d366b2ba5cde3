/*
 * Shows two arrow buttons whose command and enabled state are bound to four styled properties of
 * this control. A parent binds the router's commands and history flags once, and the buttons
 * follow them. The buttons are built in the constructor, with no markup.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Material.Icons;
using Material.Icons.Avalonia;

namespace VelroVan.Controls;

/// <summary>
/// Back and forward buttons, each enabled only while its history direction has a page.
/// </summary>
public class BackForwardArrows : UserControl
{
    /// <summary>
    /// There is no default command, so until one is bound the back button does nothing when
    /// clicked.
    /// </summary>
    public static readonly StyledProperty<ICommand?> GoBackCommandProperty =
        AvaloniaProperty.Register<BackForwardArrows, ICommand?>(nameof(GoBackCommand));
    public static readonly StyledProperty<ICommand?> GoForwardCommandProperty =
        AvaloniaProperty.Register<BackForwardArrows, ICommand?>(nameof(GoForwardCommand));
    /// <summary>
    /// Both flags default to false, so each button starts disabled until it is bound.
    /// </summary>
    public static readonly StyledProperty<bool> CanGoBackProperty =
        AvaloniaProperty.Register<BackForwardArrows, bool>(nameof(CanGoBack));
    public static readonly StyledProperty<bool> CanGoForwardProperty =
        AvaloniaProperty.Register<BackForwardArrows, bool>(nameof(CanGoForward));

    public ICommand? GoBackCommand
    {
        get => GetValue(GoBackCommandProperty);
        set => SetValue(GoBackCommandProperty, value);
    }

    public ICommand? GoForwardCommand
    {
        get => GetValue(GoForwardCommandProperty);
        set => SetValue(GoForwardCommandProperty, value);
    }

    public bool CanGoBack
    {
        get => GetValue(CanGoBackProperty);
        set => SetValue(CanGoBackProperty, value);
    }

    public bool CanGoForward
    {
        get => GetValue(CanGoForwardProperty);
        set => SetValue(CanGoForwardProperty, value);
    }

    public BackForwardArrows()
    {
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new Button
                {
                    // The ! indexer pairs make one-way bindings from this control's properties to
                    // the button's. Later changes to CanGoBack or GoBackCommand therefore reach
                    // the button.
                    Content = new MaterialIcon { Kind = MaterialIconKind.ArrowLeft },
                    [!Button.CommandProperty] = this[!GoBackCommandProperty],
                    [!IsEnabledProperty] = this[!CanGoBackProperty],
                },
                new Button
                {
                    Content = new MaterialIcon { Kind = MaterialIconKind.ArrowRight },
                    [!Button.CommandProperty] = this[!GoForwardCommandProperty],
                    [!IsEnabledProperty] = this[!CanGoForwardProperty],
                },
            }
        };
    }
}
