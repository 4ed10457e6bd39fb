/*
 * Writes a .bat, .cmd or .ps1 script file without running it. ExecuteAsync resolves the target
 * through FileReadTool.ResolvePath and timestamps it when the Cowork tab is active. It then runs
 * its checks in a fixed order: extension, IsPathAllowed, a scan of the content against
 * BlockedCommands, and the asynchronous write-permission check. The first check that fails ends
 * the call. Only after all four pass does it create the folder, prepend a comment header when a
 * description is given, and write the file as UTF-8 without a byte-order mark.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CoreSys = System;

namespace TortaRio.Services.Agent;

/// <summary>
/// 배치(.bat) 또는 PowerShell(.ps1) 스크립트를 생성하는 도구.
/// 생성된 스크립트는 실행하지 않고 파일만 생성합니다.
/// 시스템 수준 명령은 자동으로 차단됩니다.
/// </summary>
public class BatchSkill : IAgentTool
{
    public string Name => "script_create";
    public string Description =>
        "Create a batch (.bat) or PowerShell (.ps1) script file. " +
        "The script is ONLY created, NOT executed. System-level commands are blocked.";

    /// <summary>
    /// 스크립트 내에서 차단하는 시스템 수준 명령 패턴.
    /// 내용에 이 패턴이 포함되면 스크립트 생성을 거부합니다.
    /// </summary>
    private static readonly string[] BlockedCommands =
    [
        "reg ", "reg.exe", "regedit",        // 레지스트리
        "sc ", "sc.exe",                      // 서비스
        "net stop", "net start", "net user", // 서비스/계정
        "bcdedit", "diskpart", "format ",    // 부팅/디스크
        "shutdown", "schtasks", "wmic",      // 시스템 관리
        "powercfg", "Set-Service", "Stop-Service",
        "Start-Service", "New-Service", "Remove-Service",
        "Set-ItemProperty.*HKLM", "Set-ItemProperty.*HKCU",
        "Remove-Item.*-Recurse.*-Force"       // 위험 파일 삭제
    ];

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Output file path (.bat or .ps1). Relative to work folder." },
            ["content"] = new() { Type = "string", Description = "Script content. Each line should have Korean comments explaining the command." },
            ["description"] = new() { Type = "string", Description = "Brief description of what this script does." }
        },
        Required = ["path", "content"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // 'path' and 'content' are read with GetProperty, matching the two Required entries in the
        // schema. 'description' is optional and defaults to empty.
        var path = args.GetProperty("path").GetString() ?? "";
        var content = args.GetProperty("content").GetString() ?? "";
        var desc = args.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "";

        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
        // The timestamped name is chosen before the extension and permission checks, so those
        // checks see the final file name.
        if (context.ActiveTab == "Cowork")
            fullPath = AgentContext.EnsureTimestampedPath(fullPath);
        // The extension is lowercased, so names such as '.BAT' or '.Ps1' pass the comparison
        // below.
        var ext = Path.GetExtension(fullPath).ToLowerInvariant();

        // 확장자 검증
        if (ext != ".bat" && ext != ".ps1" && ext != ".cmd")
            return ToolResult.Fail("지원하는 스크립트 형식: .bat, .cmd, .ps1");

        // 경로 허용 검사
        if (!context.IsPathAllowed(fullPath))
            return ToolResult.Fail($"경로 접근 차단: {fullPath}");

        // 시스템 수준 명령 패턴 검사
        foreach (var pattern in BlockedCommands)
        {
            // Entries containing '.*' are used as regular expressions as written. Because '.' does
            // not cross newlines, 'Set-ItemProperty' and 'HKLM' must be on the same line to match.
            // All other entries are escaped literals behind a lookbehind that rejects a preceding
            // word character or hyphen, so 'reg ' matches 'reg add' but not 'preg ' or 'my-reg '.
            var matched = pattern.Contains(".*")
                ? Regex.IsMatch(content, pattern, RegexOptions.IgnoreCase)
                : Regex.IsMatch(content, @"(?<![\w-])" + Regex.Escape(pattern), RegexOptions.IgnoreCase);
            // The scan stops at the first matching entry, and the message names it with trailing
            // spaces trimmed.
            if (matched)
                return ToolResult.Fail($"시스템 수준 명령이 포함되어 차단됨: {pattern.Trim()}");
        }

        // 권한 확인
        if (!await context.CheckWritePermissionAsync(Name, fullPath))
            return ToolResult.Fail($"쓰기 권한 거부: {fullPath}");

        try
        {
            var dir = Path.GetDirectoryName(fullPath);
            // GetDirectoryName gives null or empty for a root path, so CreateDirectory is called
            // only with a real folder. It does nothing if the folder already exists.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // 설명 주석 추가
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(desc))
            {
                // PowerShell comments start with '#' while batch files use REM, so the header
                // stays a comment for either interpreter.
                var commentPrefix = ext == ".ps1" ? "#" : "REM";
                sb.AppendLine($"{commentPrefix} === {desc} ===");
                sb.AppendLine($"{commentPrefix} 이 스크립트는 AX Copilot에 의해 생성되었습니다.");
                sb.AppendLine($"{commentPrefix} 실행 전 내용을 반드시 확인하세요.");
                sb.AppendLine();
            }
            sb.Append(content);

            // UTF8Encoding(false) writes no byte-order mark, and WriteAllTextAsync replaces any
            // existing file at the path.
            await File.WriteAllTextAsync(fullPath, sb.ToString(), new UTF8Encoding(false), ct);

            // The resolved path is passed as a second argument alongside the message.
            return ToolResult.Ok(
                $"스크립트 파일 생성 완료: {fullPath}\n" +
                $"형식: {ext}, 설명: {(string.IsNullOrEmpty(desc) ? "(없음)" : desc)}\n" +
                $"⚠ 자동 실행되지 않습니다. 내용을 확인한 후 직접 실행하세요.",
                fullPath);
        }
        catch (CoreSys.Exception ex) { return ToolResult.Fail($"스크립트 생성 실패: {ex.Message}"); }
    }
}
