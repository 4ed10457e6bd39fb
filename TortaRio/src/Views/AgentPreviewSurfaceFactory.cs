/*
 * Builds rounded, bordered WPF cards for agent previews. CreateSurface stacks a bold title, a
 * wrapping summary and a caller-supplied body in a card. CreatePreviewBox wraps text in a
 * height-capped scrolling box that can serve as that body. Each call returns a new element tree
 * and keeps no state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TortaRio.Views;

internal static class AgentPreviewSurfaceFactory
{
    internal static Border CreateSurface(
        string title,
        string summary,
        UIElement body,
        Brush primary,
        Brush secondary,
        Brush itemBackground,
        Brush borderBrush,
        Thickness? margin = null)
    {
        // A null margin defaults to an 8-unit top gap only, so stacked cards sit apart without
        // side indentation.
        var border = new Border
        {
            Background = itemBackground,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = margin ?? new Thickness(0, 8, 0, 0),
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = primary,
        });
        panel.Children.Add(new TextBlock
        {
            Text = summary,
            FontSize = 11,
            Foreground = secondary,
            Margin = new Thickness(0, 2, 0, 8),
            TextWrapping = TextWrapping.Wrap,
        });
        // The body is attached as is, and a WPF element can have only one parent, so one instance
        // can't be passed to two surfaces.
        panel.Children.Add(body);
        border.Child = panel;
        return border;
    }

    internal static Border CreatePreviewBox(
        string content,
        Brush primary,
        Brush secondary,
        Brush borderBrush,
        double maxHeight,
        bool monospace = true)
    {
        // A null borderBrush falls back to a faint grey at alpha 32 of 255 instead of leaving no
        // border.
        var outer = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = borderBrush ?? new SolidColorBrush(Color.FromArgb(32, 128, 128, 128)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 6, 8, 6),
        };

        // Content taller than maxHeight scrolls, and the scrollbar shows only when it is needed.
        var scroll = new ScrollViewer
        {
            MaxHeight = maxHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(content) ? "(empty)" : content,
                Foreground = primary,
                FontFamily = monospace ? new FontFamily("Consolas") : new FontFamily("Pretendard"),
                FontSize = 11.2,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18,
            }
        };

        outer.Child = scroll;
        return outer;
    }
}
