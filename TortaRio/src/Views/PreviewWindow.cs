/*
 * The agent's file preview window: one window, reused, that shows a Markdown file rendered with the
 * chosen mood's template, an HTML file as a page, or any other file as plain text. Documents that
 * the agent writes refresh it while it is open.
 */
using System.Net;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using TortaRio.Services.Agent;

namespace TortaRio.Views.Helpers;

internal sealed class PreviewWindow : Window
{
    private static PreviewWindow? _current;
    private readonly WebView2 _web = new();
    private string _path = "";
    private string _mood = "modern";

    public static bool IsOpen => _current is { IsVisible: true };

    /// <summary>Shows the file, opening the window if needed.</summary>
    public static void ShowPreview(string filePath, string mood)
    {
        _current ??= new PreviewWindow();
        _current._mood = string.IsNullOrEmpty(mood) ? "modern" : mood;
        _current.Load(filePath);
        _current.Show();
        _current.Activate();
    }

    /// <summary>Reloads the file when the window is open and showing it, or shows it there instead.</summary>
    public static void RefreshIfOpen(string filePath)
    {
        if (IsOpen) _current!.Load(filePath);
    }

    private PreviewWindow()
    {
        Title = "미리보기";
        Width = 900;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = _web;
        Closed += (_, _) => _current = null;
    }

    private async void Load(string filePath)
    {
        _path = filePath;
        Title = $"미리보기 — {Path.GetFileName(filePath)}";
        try
        {
            await _web.EnsureCoreWebView2Async();
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (ext is ".html" or ".htm")
                _web.CoreWebView2.Navigate(new Uri(Path.GetFullPath(filePath)).AbsoluteUri);
            else if (ext is ".md" or ".markdown")
                _web.NavigateToString(TemplateService.RenderMarkdownToHtml(File.ReadAllText(filePath), _mood));
            else
                _web.NavigateToString("<pre style=\"white-space:pre-wrap;font-family:Consolas,monospace\">"
                    + WebUtility.HtmlEncode(File.ReadAllText(filePath)) + "</pre>");
        }
        catch (Exception ex)
        {
            Services.LogService.Warn($"미리보기 실패 ({_path}): {ex.Message}");
        }
    }
}
