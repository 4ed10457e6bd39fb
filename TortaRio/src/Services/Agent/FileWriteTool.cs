/*
 * Writes a whole string to a file as UTF-8, creating parent folders first and replacing any
 * existing content. The path must pass both the allowed-folder check and the write-permission
 * check before anything touches the disk.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 파일 쓰기 도구 — 파일을 생성하거나 덮어씁니다. 부모 디렉토리 자동 생성.
/// </summary>
public class FileWriteTool : IAgentTool
{
    public string Name => "file_write";
    public string Description => "Write content to a file. Creates new file or overwrites existing. Parent directories are created automatically.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "File path to write (absolute or relative to work folder)" },
            ["content"] = new() { Type = "string", Description = "Content to write to the file" },
        },
        Required = ["path", "content"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        var path = args.GetProperty("path").GetString() ?? "";
        var content = args.GetProperty("content").GetString() ?? "";

        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);

        if (!context.IsPathAllowed(fullPath))
            return ToolResult.Fail($"경로 접근 차단: {fullPath}");

        // 쓰기 권한 확인
        if (!await context.CheckWritePermissionAsync(Name, fullPath))
            return ToolResult.Fail($"쓰기 권한 거부: {fullPath}");

        try
        {
            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The cancellation token is passed through, so a cancelled write throws and the catch
            // reports it as a failed result.
            await File.WriteAllTextAsync(fullPath, content, System.Text.Encoding.UTF8, ct);

            // Lines are counted by splitting on '\n', so "a\nb" reports 2 lines and 3 chars, and
            // empty content reports 1 line.
            var lines = content.Split('\n').Length;
            return ToolResult.Ok($"파일 저장 완료: {fullPath} ({lines} lines, {content.Length} chars)", fullPath);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"파일 쓰기 실패: {ex.Message}");
        }
    }
}
