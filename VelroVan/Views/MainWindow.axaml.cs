/*
 * Event handlers that move, close, minimize, and maximize or restore the window; on Windows only,
 * the window also gets a uniform padding while maximized.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using VelroVan.ViewModels;

namespace VelroVan.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (!OperatingSystem.IsWindows()) return;

        // The selector matches this window only while WindowState is Maximized, so the 8-unit
        // padding on every side disappears again when the window is restored.
        var maximizedPaddingStyle = new Style(selector =>
            selector.Is<Window>().PropertyEquals(WindowStateProperty, WindowState.Maximized)
        )
        {
            Setters = { new Setter(PaddingProperty, Thickness.Parse("8")) },
        };
        Styles.Add(maximizedPaddingStyle);
    }
    private void DragWindow(object? sender, PointerPressedEventArgs e)
    {
        // Hands the pressed-pointer event to the platform, which then moves the window until
        // release.
        BeginMoveDrag(e);
    }

    private void CloseWindow(object? sender, RoutedEventArgs e)
    {
        Close();
    }
    
    private void MinimizeWindow(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void ResizeWindow(object? sender, RoutedEventArgs e)
    {
        // FullScreen is treated like Maximized, so toggling from full screen goes to Normal, not
        // Maximized.
        if (WindowState is WindowState.Maximized or WindowState.FullScreen)
            WindowState = WindowState.Normal;
        else WindowState = WindowState.Maximized;
    }
}
