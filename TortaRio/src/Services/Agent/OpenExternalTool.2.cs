using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 파일 또는 URL을 기본 앱으로 열기 도구.
/// 문서 생성 후 사용자에게 보여줄 때 사용.
/// </summary>
public class OpenExternalTool : IAgentTool
{
    public string Name => "open_external";
    public string Description => "Open a file with its default application or open a URL in the default browser. " +
        "Also supports opening a folder in File Explorer. Use after creating documents, reports, or charts for the user to view.";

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
        var path = args.GetProperty("path").GetString() ?? "";
        if (string.IsNullOrWhiteSpace(path))
            return Task.FromResult(ToolResult.Fail("경로가 비어 있습니다."));

        try
        {
            // URL 열기
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return Task.FromResult(ToolResult.Ok($"URL 열기: {path}"));
            }

            // 상대 경로 → 작업 폴더 기준으로 절대 경로 변환
            var fullPath = Path.IsPathRooted(path) ? path : Path.Combine(context.WorkFolder, path);

            if (!context.IsPathAllowed(fullPath))
                return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {fullPath}"));

            if (File.Exists(fullPath))
            {
                Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
                return Task.FromResult(ToolResult.Ok($"파일 열기: {fullPath}", fullPath));
            }
            else if (Directory.Exists(fullPath))
            {
                var explorerInfo = new ProcessStartInfo("explorer.exe");
                explorerInfo.ArgumentList.Add(fullPath);
                Process.Start(explorerInfo);
                return Task.FromResult(ToolResult.Ok($"폴더 열기: {fullPath}", fullPath));
            }
            else
            {
                return Task.FromResult(ToolResult.Fail($"경로를 찾을 수 없습니다: {fullPath}"));
            }
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"열기 오류: {ex.Message}"));
        }
    }
}
