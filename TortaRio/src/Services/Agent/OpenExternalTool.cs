/*
 * Opens a target named by the agent with the system's default handler. An http/https URL goes
 * straight to shell execution. Any other target is resolved against the context's work folder and
 * checked with IsPathAllowed, then opened through shell execution if it is a file or in
 * explorer.exe if it is a folder. Every outcome, including exceptions from Process.Start, comes
 * back as a ToolResult instead of being thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 파일이나 URL을 기본 애플리케이션으로 열기 도구.
/// 생성한 문서, 차트, HTML 등을 사용자에게 즉시 보여줄 수 있습니다.
/// </summary>
public class OpenExternalTool : IAgentTool
{
    public string Name => "open_external";
    public string Description =>
        "Open a file with its default application or open a URL in the default browser. " +
        "Also supports opening a folder in File Explorer. " +
        "Use after creating documents, reports, or charts for the user to view.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "File path, directory path, or URL to open" },
        },
        Required = ["path"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var target = args.GetProperty("path").GetString() ?? "";

        if (string.IsNullOrWhiteSpace(target))
            return Task.FromResult(ToolResult.Fail("경로가 비어 있습니다."));

        try
        {
            if (OperationModePolicy.IsInternal(context.OperationMode) && OperationModePolicy.IsExternalUrl(target))
                return Task.FromResult(ToolResult.Fail($"사내모드에서는 외부 URL을 열 수 없습니다: {target}"));

            // URL인 경우
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                return Task.FromResult(ToolResult.Ok($"URL 열기: {target}"));
            }

            // 파일/폴더인 경우
            var fullPath = Path.IsPathRooted(target) ? target : Path.Combine(context.WorkFolder, target);
            // A relative target is joined to context.WorkFolder, so "out/report.html" becomes
            // WorkFolder plus out/report.html, and that full path is what gets checked. A rooted
            // path is checked as given.
            if (!context.IsPathAllowed(fullPath))
                return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {fullPath}"));

            // Files are tested before folders. For both, the resolved path is also passed to the
            // result as a second value.
            if (File.Exists(fullPath))
            {
                Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
                return Task.FromResult(ToolResult.Ok($"파일 열기: {fullPath}", fullPath));
            }

            if (Directory.Exists(fullPath))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", fullPath));
                return Task.FromResult(ToolResult.Ok($"폴더 열기: {fullPath}", fullPath));
            }

            // A path that passed the check but is neither a file nor a folder fails here.
            return Task.FromResult(ToolResult.Fail($"경로를 찾을 수 없습니다: {fullPath}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"열기 오류: {ex.Message}"));
        }
    }
}
