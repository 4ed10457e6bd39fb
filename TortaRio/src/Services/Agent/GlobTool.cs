/*
 * Lists the files under a folder (the work folder by default) whose relative path matches a glob
 * pattern through GlobMatcher, newest first, skipping the usual build and VCS folders.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>파일 패턴 검색 도구 (예: **/*.cs).</summary>
public class GlobTool : IAgentTool
{
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
        { ".git", "node_modules", "bin", "obj", ".vs", "__pycache__" };

    public string Name => "glob";
    public string Description => "Find files by glob pattern (e.g. '**/*.cs', 'src/*.json'). Returns matching paths relative to the search folder.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["pattern"] = new() { Type = "string", Description = "Glob pattern; ** matches any folders, * any name part" },
            ["path"] = new() { Type = "string", Description = "Folder to search. Optional, defaults to work folder." },
        },
        Required = ["pattern"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var pattern = args.SafeTryGetProperty("pattern", out var pe) ? pe.SafeGetString() ?? "" : "";
        var path = args.SafeTryGetProperty("path", out var pa) ? pa.SafeGetString() ?? "" : "";
        var baseDir = string.IsNullOrEmpty(path) ? context.WorkFolder : FileReadTool.ResolvePath(path, context.WorkFolder);
        if (string.IsNullOrEmpty(pattern)) return Task.FromResult(ToolResult.Fail("pattern이 필요합니다."));
        if (string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir))
            return Task.FromResult(ToolResult.Fail($"폴더가 존재하지 않습니다: {baseDir}"));
        if (!context.IsPathAllowed(baseDir))
            return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {baseDir}"));

        var matches = new List<FileInfo>();
        var pending = new Stack<string>();
        pending.Push(baseDir);
        while (pending.Count > 0 && !ct.IsCancellationRequested)
        {
            var dir = pending.Pop();
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir))
                    if (!SkipDirs.Contains(Path.GetFileName(sub))) pending.Push(sub);
                foreach (var file in Directory.EnumerateFiles(dir))
                    if (GlobMatcher.IsMatch(Path.GetRelativePath(baseDir, file), pattern)) matches.Add(new FileInfo(file));
            }
            catch (UnauthorizedAccessException) { }
        }

        if (matches.Count == 0) return Task.FromResult(ToolResult.Ok($"'{pattern}'에 맞는 파일이 없습니다."));
        var sb = new StringBuilder($"{matches.Count}개 파일 ({baseDir}):\n");
        foreach (var f in matches.OrderByDescending(f => f.LastWriteTimeUtc).Take(200))
            sb.AppendLine(Path.GetRelativePath(baseDir, f.FullName).Replace('\\', '/'));
        if (matches.Count > 200) sb.AppendLine($"... 외 {matches.Count - 200}개");
        return Task.FromResult(ToolResult.Ok(sb.ToString()));
    }
}
