/*
 * Carries out one file-system action per call, chosen by the "action" argument: create a folder,
 * delete a file or folder after an optional user prompt, or move, copy or rename into a
 * destination. The source path is resolved against the work folder and checked with IsPathAllowed
 * before anything runs. The destination is resolved and checked the same way before any change is
 * made. Any exception from the file system is turned into a failed result instead of escaping.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 파일/폴더 이동·복사·이름변경·삭제·폴더 생성 도구.
/// action: move | copy | rename | delete | mkdir
/// </summary>
public class FileManageTool : IAgentTool
{
    public string Name => "file_manage";
    public string Description =>
        "Manage files and directories. " +
        "Actions: 'move' — move file/folder to destination; " +
        "'copy' — copy file/folder to destination; " +
        "'rename' — rename file/folder; " +
        "'delete' — delete file (requires Ask permission); " +
        "'mkdir' — create directory recursively.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["action"] = new()
            {
                Type = "string", Description = "Action to perform",
                Enum = ["move", "copy", "rename", "delete", "mkdir"],
            },
            ["path"] = new()
            {
                Type = "string",
                Description = "Source file/folder path",
            },
            ["destination"] = new()
            {
                Type = "string",
                Description = "Destination path (for move/copy/rename)",
            },
        },
        Required = ["action", "path"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.GetProperty("action").GetString() ?? "";
        var rawPath = args.GetProperty("path").GetString() ?? "";
        var dest = args.TryGetProperty("destination", out var d) ? d.GetString() ?? "" : "";

        // Relative paths are joined to the work folder, and GetFullPath collapses ".." segments,
        // so the allowed-path check sees the final location.
        string path = Path.GetFullPath(Path.IsPathRooted(rawPath) ? rawPath : Path.Combine(context.WorkFolder, rawPath));
        if (!context.IsPathAllowed(path))
            return ToolResult.Fail($"경로 접근 차단: {path}");

        try
        {
            switch (action)
            {
                case "mkdir":
                    Directory.CreateDirectory(path);
                    return ToolResult.Ok($"디렉토리 생성: {path}");

                case "delete":
                    // When no AskPermission callback is set, the delete goes ahead without a
                    // prompt.
                    if (context.AskPermission != null)
                    {
                        bool allowed = await context.AskPermission($"file_manage(delete)", path);
                        if (!allowed) return ToolResult.Fail("사용자가 삭제를 거부했습니다.");
                    }
                    if (File.Exists(path)) { File.Delete(path); return ToolResult.Ok($"파일 삭제: {path}", path); }
                    // The true flag removes the folder together with all of its contents.
                    if (Directory.Exists(path)) { Directory.Delete(path, true); return ToolResult.Ok($"폴더 삭제: {path}", path); }
                    return ToolResult.Fail($"경로를 찾을 수 없습니다: {path}");

                case "move":
                case "copy":
                case "rename":
                    if (string.IsNullOrEmpty(dest))
                        return ToolResult.Fail($"'{action}' 작업에는 'destination'이 필요합니다.");

                    // For move and copy, a relative destination is taken from the work folder, so
                    // "out/a.txt" becomes WorkFolder\out\a.txt.
                    string destPath = Path.IsPathRooted(dest) ? dest : Path.Combine(context.WorkFolder, dest);

                    if (action == "rename")
                    {
                        // rename: 같은 폴더에서 새 이름으로
                        var dir = Path.GetDirectoryName(path) ?? context.WorkFolder;
                        // Example: path "docs/a.txt" and destination "b.txt" give
                        // WorkFolder\docs\b.txt; a rooted destination makes Path.Combine return it
                        // unchanged.
                        destPath = Path.Combine(dir, dest);
                    }

                    destPath = Path.GetFullPath(destPath);
                    if (!context.IsPathAllowed(destPath))
                        return ToolResult.Fail($"대상 경로 접근 차단: {destPath}");

                    // 대상 폴더 자동 생성
                    var destDir = Path.GetDirectoryName(destPath);
                    // Creating the missing parent first keeps File.Move, File.Copy and
                    // Directory.Move from failing on a folder that doesn't exist yet.
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);

                    if (File.Exists(path))
                    {
                        // The true flag overwrites an existing destination file for copy, move and
                        // rename alike.
                        if (action == "copy") File.Copy(path, destPath, true);
                        else File.Move(path, destPath, true);
                        return ToolResult.Ok($"{action}: {path} → {destPath}", destPath);
                    }
                    if (Directory.Exists(path))
                    {
                        // A folder copy goes through CopyDirectory. Move and rename use
                        // Directory.Move, which throws if the target already exists, and the catch
                        // below turns that into a failed result.
                        if (action == "copy") CopyDirectory(path, destPath);
                        else Directory.Move(path, destPath);
                        return ToolResult.Ok($"{action}: {path} → {destPath}", destPath);
                    }
                    return ToolResult.Fail($"소스 경로를 찾을 수 없습니다: {path}");

                default:
                    return ToolResult.Fail($"Unknown action: {action}");
            }
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"파일 관리 오류: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies a folder tree. The tree is listed before anything is created, so a dst inside src is
    /// not copied into itself. Files are copied with overwrite into same-named folders under dst,
    /// so an existing dst is merged into rather than replaced.
    /// </summary>
    private static void CopyDirectory(string src, string dst)
    {
        var subDirs = Directory.GetDirectories(src, "*", SearchOption.AllDirectories);
        var files = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
        Directory.CreateDirectory(dst);
        foreach (var d in subDirs)
            Directory.CreateDirectory(Path.Combine(dst, Path.GetRelativePath(src, d)));
        foreach (var f in files)
            File.Copy(f, Path.Combine(dst, Path.GetRelativePath(src, f)), true);
    }
}
