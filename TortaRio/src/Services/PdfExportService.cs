/*
 * Exports a conversation as a printable HTML page (each message under its role, Markdown rendered
 * to HTML) that the browser can print or save as PDF.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using Markdig;
using TortaRio.Models;

namespace TortaRio.Services;

public static class PdfExportService
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    public static string BuildHtml(ChatConversation conv)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>")
          .Append(WebUtility.HtmlEncode(conv.Title))
          .Append("</title><style>body{font-family:'Segoe UI',sans-serif;max-width:820px;margin:32px auto;color:#222}")
          .Append(".msg{margin:18px 0;padding-bottom:12px;border-bottom:1px solid #ddd}.role{font-weight:600;color:#4B5EFC}")
          .Append("pre{background:#f4f4f6;padding:10px;white-space:pre-wrap}@media print{.msg{page-break-inside:avoid}}</style></head><body>")
          .Append("<h1>").Append(WebUtility.HtmlEncode(conv.Title)).Append("</h1><p>")
          .Append(conv.CreatedAt.ToString("yyyy-MM-dd HH:mm")).Append("</p>");
        foreach (var m in conv.Messages)
        {
            var role = m.Role switch { "user" => "사용자", "assistant" => "AI", _ => m.Role };
            sb.Append("<div class=\"msg\"><div class=\"role\">").Append(WebUtility.HtmlEncode(role)).Append("</div>")
              .Append(Markdown.ToHtml(m.Content ?? "", Pipeline)).Append("</div>");
        }
        return sb.Append("</body></html>").ToString();
    }

    public static void OpenInBrowser(string path)
        => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
