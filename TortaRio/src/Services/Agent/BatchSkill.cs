/*
 * Writes a script file (.bat, .cmd or .ps1) from caller-supplied text and never runs it.
 * ExecuteAsync resolves the path and applies the Cowork path rule. It then checks the extension,
 * the path policy and a blocklist over the content, and only after that asks the context for write
 * permission. The text is written as UTF-8 without a byte-order mark. When a description is given,
 * a three-line comment header comes first.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// 배치(.bat) 스크립트 생성 스킬.
/// 시스템 명령/레지스트리 수정 등 자동화 스크립트를 생성하되,
/// 생성만 하고 실행하지 않아 사용자가 직접 검토 후 실행하도록 합니다.
/// </summary>
public class BatchSkill : IAgentTool
{
    public string Name => "script_create";
    public string Description =>
        "Create a batch (.bat) or PowerShell (.ps1) script file. " +
        "The script is ONLY created, NOT executed. System-level commands are blocked.";

    /// <summary>스크립트에 포함을 차단하는 위험 명령 본문 패턴.</summary>
    private static readonly string[] BlockedCommands =
    [
        "reg ", "reg.exe", "regedit",
        "sc ", "sc.exe",
        "net stop", "net start", "net user",
        "bcdedit", "diskpart", "format ",
        "shutdown", "schtasks", "wmic", "powercfg",
        "Set-Service", "Stop-Service", "Start-Service", "New-Service", "Remove-Service",
        "Set-ItemProperty.*HKLM", "Set-ItemProperty.*HKCU",
        "Remove-Item.*-Recurse.*-Force",
    ];

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Output file path (.bat or .ps1). Relative to work folder." },
            ["content"] = new() { Type = "string", Description = "Script content. Each line should have Korean comments explaining the command." },
            ["description"] = new() { Type = "string", Description = "Brief description of what this script does." },
        },
        Required = ["path", "content"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // GetProperty throws if path or content is absent, and this happens before the try block,
        // so the exception is not turned into a ToolResult.
        var path = args.GetProperty("path").GetString() ?? "";
        var content = args.GetProperty("content").GetString() ?? "";
        var desc = args.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "";

        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);

        // ── Cowork 모드: 경로 강제 ────────────
        if (context.ActiveTab == "Cowork")
            fullPath = AgentContext.EnsureTimestampedPath(fullPath);

        // The extension is read from the final path after the Cowork rewrite and lower-cased, so
        // "run.BAT" passes as ".bat".
        var ext = Path.GetExtension(fullPath).ToLowerInvariant();
        if (ext != ".bat" && ext != ".ps1" && ext != ".cmd")
            return ToolResult.Fail("지원하는 스크립트 형식: .bat, .cmd, .ps1");

        if (!context.IsPathAllowed(fullPath))
            return ToolResult.Fail($"경로 접근 차단: {fullPath}");

        // 본문 위험 명령 검사
        foreach (var blocked in BlockedCommands)
        {
            // Entries containing ".*" are used as raw regex, and "." does not cross a newline, so
            // "Set-ItemProperty.*HKLM" hits only when HKLM follows on the same line. Other entries
            // are escaped literals behind a lookbehind that rejects a preceding letter, digit,
            // underscore or hyphen, so "sc query" hits while "disc query" does not.
            var hit = blocked.Contains(".*")
                ? Regex.IsMatch(content, blocked, RegexOptions.IgnoreCase)
                : Regex.IsMatch(content, @"(?<![\w-])" + Regex.Escape(blocked), RegexOptions.IgnoreCase);
            if (hit)
                return ToolResult.Fail($"시스템 수준 명령이 포함되어 차단됨: {blocked.Trim()}");
        }

        // Permission is requested only after every static check has passed, so rejected content
        // never reaches this call.
        if (!await context.CheckWritePermissionAsync(Name, fullPath))
            return ToolResult.Fail($"쓰기 권한 거부: {fullPath}");

        try
        {
            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var sb = new StringBuilder();

            // 스크립트 설명 헤더 추가
            if (!string.IsNullOrEmpty(desc))
            {
                // .ps1은 # 주석, .bat/.cmd는 REM 주석
                var commentPrefix = ext == ".ps1" ? "#" : "REM";
                // With description "Clean temp", a .ps1 starts with "# === Clean temp ===" and a
                // .bat or .cmd starts with "REM === Clean temp ===". Two fixed notice lines and a
                // blank line follow.
                sb.AppendLine($"{commentPrefix} === {desc} ===");
                sb.AppendLine($"{commentPrefix} 이 스크립트는 AX Copilot에 의해 생성되었습니다.");
                sb.AppendLine($"{commentPrefix} 실행 전 내용을 반드시 확인하세요.");
                sb.AppendLine();
            }

            sb.Append(content);
            // If the token is cancelled during the write, the resulting exception is caught below
            // and reported as a failure.
            await File.WriteAllTextAsync(fullPath, sb.ToString(), new UTF8Encoding(false), ct);

            return ToolResult.Ok(
                $"스크립트 파일 생성 완료: {fullPath}\n" +
                $"형식: {ext}, 설명: {(string.IsNullOrEmpty(desc) ? "(없음)" : desc)}\n" +
                $"⚠ 자동 실행되지 않습니다. 내용을 확인한 후 직접 실행하세요.",
                fullPath);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"스크립트 생성 실패: {ex.Message}");
        }
    }
}
