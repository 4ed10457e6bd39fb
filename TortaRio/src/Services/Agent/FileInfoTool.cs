/*
 * Reports a file's or folder's metadata: size, times and attributes; for a text file also its
 * encoding and line count, for a folder its file and subfolder counts.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>파일 정보 도구.</summary>
public class FileInfoTool : IAgentTool
{
    private static readonly HashSet<string> BinaryExt = new(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".dll", ".zip", ".png", ".jpg", ".jpeg", ".gif", ".pdf", ".docx", ".xlsx", ".pptx", ".bin", ".db" };

    public string Name => "file_info";
    public string Description => "Get metadata of a file or folder: size, created/modified time, attributes, line count and encoding for text files.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "File or folder path (absolute or relative to work folder)" },
        },
        Required = ["path"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var path = args.SafeTryGetProperty("path", out var p) ? p.SafeGetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(path)) return Task.FromResult(ToolResult.Fail("path가 필요합니다."));
        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
        if (!context.IsPathAllowed(fullPath)) return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {fullPath}"));

        var sb = new StringBuilder();
        if (File.Exists(fullPath))
        {
            var fi = new FileInfo(fullPath);
            sb.AppendLine($"파일: {fi.FullName}");
            sb.AppendLine($"크기: {fi.Length:N0} bytes");
            sb.AppendLine($"생성: {fi.CreationTime:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"수정: {fi.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"속성: {fi.Attributes}");
            if (!BinaryExt.Contains(fi.Extension) && fi.Length <= 10 * 1024 * 1024)
            {
                var read = TextFileCodec.ReadAllText(fullPath);
                sb.AppendLine($"인코딩: {read.Encoding.WebName}{(read.HasBom ? " (BOM)" : "")}");
                sb.AppendLine($"줄 수: {(read.Text.Length == 0 ? 0 : read.Text.TrimEnd('\n').Split('\n').Length):N0}");
            }
        }
        else if (Directory.Exists(fullPath))
        {
            var di = new DirectoryInfo(fullPath);
            sb.AppendLine($"폴더: {di.FullName}");
            sb.AppendLine($"파일: {di.EnumerateFiles().Count():N0}개, 하위 폴더: {di.EnumerateDirectories().Count():N0}개");
            sb.AppendLine($"생성: {di.CreationTime:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"수정: {di.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
        }
        else return Task.FromResult(ToolResult.Fail($"경로가 존재하지 않습니다: {fullPath}"));
        return Task.FromResult(ToolResult.Ok(sb.ToString(), fullPath));
    }
}
