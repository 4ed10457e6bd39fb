/*
 * Holds the settings and callbacks for one agent tool run and answers two questions about them:
 * may this path be touched, and may this tool write. IsPathAllowed applies three checks in order:
 * the extension blocklist, the blocked-path substrings, then containment in WorkFolder.
 * CheckWritePermissionAsync resolves a per-tool permission over the global one and only falls back
 * to the AskPermission callback in Ask mode. EnsureTimestampedPath is a standalone helper that
 * appends a local-time stamp to a file name unless one is already there.
 */
using System.Text.Json;
using TortaRio.Services;

namespace TortaRio.Services.Agent;

/// <summary>Agent 도구 실행 컨텍스트.</summary>
public class AgentContext
{
    public TortaRio.Models.AppSettings? Settings { get; init; }
    public TortaRio.Models.LlmSettings? Llm => Settings?.Llm;
    public string WorkFolder { get; init; } = "";
    /// <summary>
    /// Compared case-insensitively; any value other than "Deny" or "Auto" is handled as Ask.
    /// </summary>
    public string Permission { get; init; } = "Ask"; // Ask, Auto, Deny
    /// <summary>
    /// Keyed by tool name; an entry fully replaces Permission for that tool.
    /// </summary>
    public Dictionary<string, string> ToolPermissions { get; init; } = new();
    public List<string> BlockedPaths { get; init; } = new();
    public List<string> BlockedExtensions { get; init; } = new();

    /// <summary>dev 모드 활성화 여부.</summary>
    public bool DevMode { get; init; }

    /// <summary>dev 모드에서 Step 단위 자율 승인 여부.</summary>
    public bool DevModeStepApproval { get; init; }

    /// <summary>현재 활성 탭 (Chat, Code, Cowork, Agent). 도구가 탭별 동작을 조정할 때 사용.</summary>
    public string ActiveTab { get; init; } = "Chat";

    /// <summary>외부에서 제공하는 UI 권한 확인 콜백.</summary>
    public Func<string, string, Task<bool>>? AskPermission { get; init; }

    /// <summary>사용자 의사결정 콜백. (stepLabel, options) → 사용자가 선택한 옵션.</summary>
    public Func<string, List<string>, Task<string>>? UserDecision { get; init; }

    /// <summary>
    /// AI가 사용자에게 자유 질문을 보내는 콜백.
    /// (question, options, multiSelect) → 선택된 옵션의 label (쉼표 구분).
    /// </summary>
    public Func<string, List<string>, string, Task<string>>? UserAskCallback { get; init; }

    /// <summary>경로 접근 권한 확인: 차단 목록 + 작업폴더 제한.</summary>
    public bool IsPathAllowed(string path)
    {
        // Normalizing first collapses ".." segments, so the later prefix test sees the real
        // target; a relative path resolves against the process current directory, not WorkFolder.
        var full = Path.GetFullPath(path);
        var ext = Path.GetExtension(full).ToLowerInvariant();

        if (BlockedExtensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)))
            return false;

        foreach (var bp in BlockedPaths)
        {
            // Asterisks are stripped, so a pattern like "*\secrets*" becomes a plain substring
            // match anywhere in the full path; a pattern made only of asterisks becomes empty and
            // is skipped.
            var blocked = bp.Replace("*", "");
            if (blocked.StartsWith("~"))
                blocked = (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + blocked.Substring(1))
                    .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (!string.IsNullOrEmpty(blocked) && full.Contains(blocked, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // WorkFolder 설정 시: 작업폴더 하위만 허용
        if (!string.IsNullOrEmpty(WorkFolder))
        {
            var wf = Path.GetFullPath(WorkFolder);
            // The trailing separator keeps "C:\work" from matching "C:\work2\a.txt"; the folder
            // itself is still allowed by the equality test.
            var wfPrefix = wf.EndsWith(Path.DirectorySeparatorChar) ? wf : wf + Path.DirectorySeparatorChar;
            if (!string.Equals(full, wf, StringComparison.OrdinalIgnoreCase) &&
                !full.StartsWith(wfPrefix, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// 파일명에 타임스탬프(_yyyyMMdd_HHmm)를 자동으로 추가.
    /// - 새 파일 생성이면 "매뉴얼.md" → "매뉴얼_20260418_2120.md"
    /// - 이미 타임스탬프 포함 이름(예: "보고서_20260410_0900.docx")이면 그대로 사용
    /// - timestamp 정규식: _\d{8}_\d{4}$
    /// </summary>
    public static string EnsureTimestampedPath(string fullPath)
    {
        // For "C:\docs\manual.md", stem is "manual" and ext ".md"; the result is "C:\docs\manual_"
        // plus yyyyMMdd_HHmm plus ".md".
        var dir = Path.GetDirectoryName(fullPath) ?? "";
        var stem = Path.GetFileNameWithoutExtension(fullPath);
        var ext = Path.GetExtension(fullPath);

        // 1) stem 끝이 _YYYYMMdd_HHmm 패턴이면 이건 이미 타임스탬프 포함 — 그대로 반환
        if (System.Text.RegularExpressions.Regex.IsMatch(stem, @"_\d{8}_\d{4}$"))
            return fullPath;

        // 2) 타임스탬프 추가
        var ts = DateTime.Now.ToString("yyyyMMdd_HHmm");
        // The stamp has minute resolution, so two calls in the same minute produce the same path.
        var stamped = Path.Combine(dir, stem + "_" + ts + ext);
        return stamped;
    }

    /// <summary>도구의 쓰기 권한 확인. Ask 모드면 UI 콜백으로 사용자에게 확인.</summary>
    public async Task<bool> CheckWritePermissionAsync(string toolName, string filePath)
    {
        // 도구별 권한 확인
        var effectivePerm = Permission;
        // A tool-specific entry wins even when it is "Ask" and the global setting is "Auto".
        if (ToolPermissions.TryGetValue(toolName, out var perm))
            effectivePerm = perm;

        // Deny is checked before Auto, and neither reaches the UI callback.
        if (string.Equals(effectivePerm, "Deny", StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.Equals(effectivePerm, "Auto", StringComparison.OrdinalIgnoreCase))
            return true;

        // Ask 모드 — UI 콜백
        if (AskPermission != null)
            return await AskPermission(toolName, filePath);

        // 콜백 없으면 차단
        return false;
    }
}
