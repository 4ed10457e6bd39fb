/*
 * Finds the WebView2 inside a window that holds keyboard focus, so commands such as copy can act
 * on what the user selected in rendered Markdown.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace TortaRio.Views;

internal static class MarkdownWebView
{
    /// <summary>The first WebView2 under root that has keyboard focus, or null.</summary>
    public static WebView2? FindFocusedMarkdownView(DependencyObject root)
    {
        if (root is WebView2 { IsKeyboardFocusWithin: true } view) return view;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindFocusedMarkdownView(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }
}
