/*
 * Converts a document into another format beside it: Markdown to HTML through Markdig, Word and
 * PowerPoint files to HTML through the app's own converters, and any of these to plain text.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>포맷 변환 도구.</summary>
public class FormatConvertTool : IAgentTool
{
    public string Name => "format_convert";
    public string Description => "Convert a document to another format: .md/.docx/.pptx to html, or to plain text (txt). The output is written next to the source unless output_path is given.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["source_path"] = new() { Type = "string", Description = "Source file (.md, .docx, .pptx)" },
            ["target_format"] = new() { Type = "string", Description = "html or txt", Enum = ["html", "txt"] },
            ["output_path"] = new() { Type = "string", Description = "Output file path. Optional." },
        },
        Required = ["source_path", "target_format"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var source = args.SafeTryGetProperty("source_path", out var s) ? s.SafeGetString() ?? "" : "";
        var target = args.SafeTryGetProperty("target_format", out var t) ? (t.SafeGetString() ?? "").TrimStart('.').ToLowerInvariant() : "";
        var output = args.SafeTryGetProperty("output_path", out var o) ? o.SafeGetString() ?? "" : "";
        var src = FileReadTool.ResolvePath(source, context.WorkFolder);
        if (!context.IsPathAllowed(src)) return ToolResult.Fail($"경로 접근 차단: {src}");
        if (!File.Exists(src)) return ToolResult.Fail($"파일이 존재하지 않습니다: {src}");
        if (target is not ("html" or "txt")) return ToolResult.Fail($"지원하지 않는 대상 형식: {target} (html, txt)");

        string html;
        try
        {
            html = Path.GetExtension(src).ToLowerInvariant() switch
            {
                ".md" or ".markdown" => Markdig.Markdown.ToHtml(TextFileCodec.ReadAllText(src).Text),
                ".docx" => DocxToHtmlConverter.Convert(src),
                ".pptx" => PptxToHtmlConverter.Convert(src),
                var ext => throw new NotSupportedException($"지원하지 않는 원본 형식: {ext}"),
            };
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"변환 실패: {ex.Message}");
        }

        var content = target == "html" ? html : HtmlToText(html);
        var dest = string.IsNullOrWhiteSpace(output)
            ? Path.ChangeExtension(src, "." + target)
            : FileReadTool.ResolvePath(output, context.WorkFolder);
        if (!context.IsPathAllowed(dest)) return ToolResult.Fail($"경로 접근 차단: {dest}");
        if (!await context.CheckWritePermissionAsync(Name, dest)) return ToolResult.Fail($"쓰기 권한 거부: {dest}");
        await File.WriteAllTextAsync(dest, content, TextFileCodec.Utf8NoBom, ct);
        return ToolResult.Ok($"변환 완료: {src} → {dest} ({content.Length:N0}자)", dest);
    }

    private static string HtmlToText(string html)
    {
        var text = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<(br|/p|/h\d|/li|/tr|/div)[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", ""));
        return Regex.Replace(text, @"\n\s*\n+", "\n\n").Trim() + "\n";
    }
}
