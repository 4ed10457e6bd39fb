/*
 * Replaces a range of lines (1-based, inclusive) in an existing text file with new text, the edit
 * that file_read's numbered lines make possible. An end_line below start_line inserts before
 * start_line without removing anything. The write goes through the path and write-permission
 * checks of AgentContext like file_write.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>파일 편집 도구 — 줄 번호 범위를 새 내용으로 바꿉니다.</summary>
public class FileEditTool : IAgentTool
{
    public string Name => "file_edit";
    public string Description =>
        "Edit part of an existing file by line numbers: lines start_line..end_line (1-based, inclusive) " +
        "are replaced with new_text. Use end_line = start_line - 1 to insert before start_line.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "File path (absolute or relative to work folder)" },
            ["start_line"] = new() { Type = "integer", Description = "First line to replace (1-based)" },
            ["end_line"] = new() { Type = "integer", Description = "Last line to replace (inclusive). Default: start_line." },
            ["new_text"] = new() { Type = "string", Description = "Replacement text (may span several lines; empty deletes the lines)" },
        },
        Required = ["path", "start_line", "new_text"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var path = args.SafeTryGetProperty("path", out var p) ? p.SafeGetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(path) || !args.SafeTryGetProperty("start_line", out var s) || !args.SafeTryGetProperty("new_text", out var n))
            return ToolResult.Fail("path, start_line, new_text가 필요합니다.");
        var start = s.SafeGetInt32();
        var end = args.SafeTryGetProperty("end_line", out var e) ? e.SafeGetInt32() : start;
        var newText = n.SafeGetString() ?? "";

        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
        if (!context.IsPathAllowed(fullPath))
            return ToolResult.Fail($"경로 접근 차단: {fullPath}");
        if (!File.Exists(fullPath))
            return ToolResult.Fail($"파일이 존재하지 않습니다: {fullPath}");
        if (!await context.CheckWritePermissionAsync(Name, fullPath))
            return ToolResult.Fail($"쓰기 권한 거부: {fullPath}");

        var text = await File.ReadAllTextAsync(fullPath, Encoding.UTF8, ct);
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var trailingNewline = text.EndsWith('\n');
        if (trailingNewline) lines.RemoveAt(lines.Count - 1);

        if (start < 1 || start > lines.Count + 1 || end < start - 1 || end > lines.Count)
            return ToolResult.Fail($"줄 범위가 올바르지 않습니다: {start}-{end} (파일 {lines.Count}줄)");

        var replacement = newText.Length == 0
            ? new List<string>()
            : newText.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
        lines.RemoveRange(start - 1, end - start + 1);
        lines.InsertRange(start - 1, replacement);

        var result = string.Join(newline, lines) + (trailingNewline ? newline : "");
        await File.WriteAllTextAsync(fullPath, result, new UTF8Encoding(false), ct);
        return ToolResult.Ok(
            $"{fullPath}: {end - start + 1}줄을 {replacement.Count}줄로 교체했습니다 (현재 {lines.Count}줄).", fullPath);
    }
}
