/*
 * The borderless, transparent, topmost window that the tray menu, the dock bar and the reminder
 * card are built on, with the rounded frame in the theme's background and border colours that
 * each of them shows its content in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TortaRio.Views;

public abstract class FloatingWindow : Window
{
    protected FloatingWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
    }

    /// <summary>Makes a rounded frame around child the window's content and returns it.</summary>
    protected Border SetFrame(UIElement child, double cornerRadius, double borderThickness, Thickness padding)
    {
        var frame = new Border
        {
            CornerRadius = new CornerRadius(cornerRadius),
            BorderThickness = new Thickness(borderThickness),
            Padding = padding,
            Child = child,
        };
        frame.SetResourceReference(Border.BackgroundProperty, "LauncherBackground");
        frame.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
        Content = frame;
        return frame;
    }
}
