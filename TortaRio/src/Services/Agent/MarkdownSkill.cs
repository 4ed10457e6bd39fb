/*
 * Writes agent-supplied Markdown to a file. The path is resolved against the work folder,
 * timestamped when the active tab is Cowork, and forced to a .md extension. It is then checked for
 * access and write permission before the directory is created and the text written as UTF-8. An
 * optional title becomes a level-one heading above the content, and the result reports the saved
 * path and its line count.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>Markdown 보고서 생성 (.md) — 텍스트 기반 문서 출력.</summary>
public class MarkdownSkill : IAgentTool
{
    public string Name => "markdown_create";
    public string Description => "Create a Markdown (.md) document file. " +
        "Provide the content in Markdown format.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Output file path (.md). Relative to work folder." },
            ["content"] = new() { Type = "string", Description = "Markdown content to write" },
            ["title"] = new() { Type = "string", Description = "Optional document title. If provided, prepends '# title' at the top." },
        },
        Required = ["path", "content"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // GetProperty throws when path or content is absent, and this happens outside the try
        // block.
        var path = args.GetProperty("path").GetString() ?? "";
        var content = args.GetProperty("content").GetString() ?? "";
        var title = args.TryGetProperty("title", out var tEl) ? tEl.GetString() : null;

        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
        if (context.ActiveTab == "Cowork")
            fullPath = AgentContext.EnsureTimestampedPath(fullPath);
        // Runs on the path returned by EnsureTimestampedPath. Example: "report" becomes
        // "report.md", while "REPORT.MD" is kept because the comparison ignores case.
        if (!fullPath.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            fullPath += ".md";

        if (!context.IsPathAllowed(fullPath))
            return ToolResult.Fail($"경로 접근 차단: {fullPath}");
        // The permission check runs only after the path check passes, so blocked paths never reach
        // it.
        if (!await context.CheckWritePermissionAsync(Name, fullPath))
            return ToolResult.Fail($"쓰기 권한 거부: {fullPath}");

        try
        {
            var dir = Path.GetDirectoryName(fullPath);
            // A bare file name has no directory part, so no directory is created for it.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(title))
            {
                sb.AppendLine($"# {title}");
                sb.AppendLine();
            }
            sb.Append(content);

            await File.WriteAllTextAsync(fullPath, sb.ToString(), Encoding.UTF8, ct);

            // Counts the pieces between newline characters, so "a\nb\n" reports 3 lines and "a\nb"
            // reports 2.
            var lines = sb.ToString().Split('\n').Length;
            return ToolResult.Ok($"Markdown 문서 저장 완료: {fullPath} ({lines} lines)", fullPath);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"Markdown 저장 실패: {ex.Message}");
        }
    }
}
