/*
 * Draws the folder tree under a path (the work folder by default) down to a depth, folders first,
 * skipping build and VCS folders, with file sizes.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>폴더 구조 도구 — 디렉토리 트리를 조회합니다.</summary>
public class FolderMapTool : IAgentTool
{
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
        { ".git", "node_modules", "bin", "obj", ".vs", "__pycache__" };
    private const int MaxEntries = 500;

    public string Name => "folder_map";
    public string Description => "Show the directory tree of a folder (default: work folder) up to a depth.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Folder path. Optional, defaults to work folder." },
            ["depth"] = new() { Type = "integer", Description = "Maximum depth (1-10). Default 3." },
            ["include_files"] = new() { Type = "boolean", Description = "List files as well as folders. Default true." },
        },
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var path = args.SafeTryGetProperty("path", out var p) ? p.SafeGetString() ?? "" : "";
        var depth = args.SafeTryGetProperty("depth", out var d) ? Math.Clamp(d.SafeGetInt32(3), 1, 10) : 3;
        var includeFiles = !args.SafeTryGetProperty("include_files", out var f) || f.ValueKind != JsonValueKind.False;
        var root = string.IsNullOrEmpty(path) ? context.WorkFolder : FileReadTool.ResolvePath(path, context.WorkFolder);
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return Task.FromResult(ToolResult.Fail($"폴더가 존재하지 않습니다: {root}"));
        if (!context.IsPathAllowed(root))
            return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {root}"));

        var sb = new StringBuilder(root.TrimEnd('/', '\\') + "/\n");
        var count = 0;
        Walk(new DirectoryInfo(root), "", 1);
        if (count >= MaxEntries) sb.AppendLine($"... ({MaxEntries}개 항목에서 잘림)");
        return Task.FromResult(ToolResult.Ok(sb.ToString()));

        void Walk(DirectoryInfo dir, string indent, int level)
        {
            IEnumerable<FileSystemInfo> entries;
            try
            {
                entries = dir.EnumerateDirectories().Where(x => !SkipDirs.Contains(x.Name)).OrderBy(x => x.Name).Cast<FileSystemInfo>()
                    .Concat(includeFiles ? dir.EnumerateFiles().OrderBy(x => x.Name) : Enumerable.Empty<FileSystemInfo>()).ToList();
            }
            catch (UnauthorizedAccessException) { return; }
            foreach (var e in entries)
            {
                if (count++ >= MaxEntries || ct.IsCancellationRequested) return;
                if (e is DirectoryInfo sub)
                {
                    sb.AppendLine($"{indent}{sub.Name}/");
                    if (level < depth) Walk(sub, indent + "  ", level + 1);
                }
                else sb.AppendLine($"{indent}{e.Name} ({((FileInfo)e).Length:N0} B)");
            }
        }
    }
}
