using System.IO;
using System.Text.Json.Serialization;

namespace TortaRio.Services.Agent;

// ─── Tool Schema (OpenAI function calling compatible) ────────────────────

/// <summary>Tool의 JSON Schema 정의 (OpenAI function parameters 호환).</summary>
public class ToolParameterSchema
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "object";

    [JsonPropertyName("properties")]
    public Dictionary<string, ToolProperty> Properties { get; init; } = new();

    [JsonPropertyName("required")]
    public List<string> Required { get; init; } = new();
}

public class ToolProperty
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "string";

    [JsonPropertyName("description")]
    public string Description { get; init; } = "";

    [JsonPropertyName("enum")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Enum { get; init; }

    [JsonPropertyName("items")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ToolProperty? Items { get; init; }
}

// ─── Tool Result ─────────────────────────────────────────────────────────

/// <summary>Tool 실행 결과.</summary>
public class ToolResult
{
    public bool Success { get; init; }

    /// <summary>LLM에게 전달할 출력 텍스트.</summary>
    public string Output { get; init; } = "";

    /// <summary>Tool이 파일을 생성했을 경우 경로 (UI 표시용).</summary>
    public string? FilePath { get; init; }

    /// <summary>에러 시 메시지.</summary>
    public string? Error { get; init; }

    public static ToolResult Ok(string output, string? filePath = null) =>
        new() { Success = true, Output = output, FilePath = filePath };

    public static ToolResult Fail(string error) =>
        new() { Success = false, Output = error, Error = error };
}

// ─── Agent Tool Interface ────────────────────────────────────────────────

/// <summary>
/// 에이전트가 사용할 수 있는 도구 인터페이스.
/// OpenAI/Anthropic function calling의 tool 정의에 대응합니다.
/// </summary>
public interface IAgentTool
{
    /// <summary>도구 이름 (snake_case, LLM이 호출하는 이름).</summary>
    string Name { get; }

    /// <summary>도구 설명 (LLM에게 전달되는 description).</summary>
    string Description { get; }

    /// <summary>파라미터 JSON Schema.</summary>
    ToolParameterSchema Parameters { get; }

    /// <summary>도구 실행.</summary>
    /// <param name="args">LLM이 전달한 arguments (JSON element)</param>
    /// <param name="context">에이전트 컨텍스트 (작업 폴더, 권한 등)</param>
    /// <param name="ct">취소 토큰</param>
    Task<ToolResult> ExecuteAsync(System.Text.Json.JsonElement args, AgentContext context, CancellationToken ct);
}

// ─── Agent Context ───────────────────────────────────────────────────────

/// <summary>에이전트 실행 컨텍스트 — 도구 실행에 필요한 환경 정보.</summary>
public class AgentContext
{
    public TortaRio.Models.AppSettings? Settings { get; init; }
    public TortaRio.Models.LlmSettings? Llm => Settings?.Llm;

    /// <summary>Cowork 작업 폴더.</summary>
    public string WorkFolder { get; set; } = "";

    /// <summary>운영 모드 (internal / external) — 따로 주지 않으면 Settings의 AppSettings.OperationMode, 그것도 없으면 internal.</summary>
    public string OperationMode { get => _operationMode ?? Settings?.OperationMode ?? OperationModePolicy.InternalMode; init => _operationMode = value; }
    private readonly string? _operationMode;

    /// <summary>기본 권한 레벨 (Ask, Auto, Deny).</summary>
    public string Permission { get; init; } = "Ask";

    /// <summary>도구별 권한 오버라이드.</summary>
    public Dictionary<string, string> ToolPermissions { get; init; } = new();

    /// <summary>Dev 모드 활성화 여부 — 도구 실행 후 DevAnalysisSkill 자동 검증 + 빌드 검증 강화.</summary>
    public bool DevMode { get; init; }

    /// <summary>Dev 단계별 승인 모드 — 각 도구 실행 전 사용자 확인 요청.</summary>
    public bool DevModeStepApproval { get; init; }

    /// <summary>차단된 경로.</summary>
    public List<string> BlockedPaths { get; init; } = new();

    /// <summary>차단된 확장자.</summary>
    public List<string> BlockedExtensions { get; init; } = new();

    /// <summary>사용자에게 쓰기 권한 확인을 요청하는 콜백.</summary>
    public Func<string, string, Task<bool>>? AskPermission { get; init; }

    /// <summary>
    /// 사용자에게 선택지를 제시하고 하나를 선택받는 콜백.
    /// ask_user 도구에서 호출됨. 매개변수: (question, choices, allowCustomInput?customPlaceholder).
    /// null이면 ask_user는 사용 불가로 처리.
    /// </summary>
    public Func<string, List<string>, string?, Task<string>>? UserAskCallback { get; init; }

    /// <summary>
    /// Dev 모드 각 단계 완료 후 사용자에게 선택지를 제시하는 콜백.
    /// 매개변수: (situation_message, options). 반환값: 선택된 옵션 문자열.
    /// null이면 Dev 모드는 사용자 선택 없이 자동 진행.
    /// </summary>
    public Func<string, List<string>, Task<string>>? UserDecision { get; init; }

    /// <summary>
    /// 현재 실행 중인 탭 이름 (Chat, Cowork, Code).
    /// 저장 경로 보호에 사용 — 비Cowork 탭은 바탕 화면 직접 저장을 차단합니다.
    /// </summary>
    public string ActiveTab { get; init; } = "Chat";

    /// <summary>허용된 경로인지 검사 — 차단 경로·확장자·작업 폴더 범위 검사.</summary>
    public bool IsPathAllowed(string path)
    {
        var full = Path.GetFullPath(path);
        var ext = Path.GetExtension(full).ToLowerInvariant();

        // 차단 확장자 검사
        if (BlockedExtensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)))
            return false;

        // 차단 경로 검사 (glob 패턴 간소 매칭: 포함 여부)
        foreach (var pattern in BlockedPaths)
        {
            // *.key → 확장자 매칭은 위에서 이미 처리, *~/.ssh/* 등 디렉터리 패턴 처리
            var dirPart = pattern.Replace("*", "");
            if (dirPart.StartsWith("~"))
                dirPart = (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + dirPart.Substring(1))
                    .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (!string.IsNullOrEmpty(dirPart) && full.Contains(dirPart, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // 작업 폴더 범위 제한
        if (!string.IsNullOrEmpty(WorkFolder))
        {
            var workFull = Path.GetFullPath(WorkFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!full.Equals(workFull, StringComparison.OrdinalIgnoreCase) &&
                !full.StartsWith(workFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Cowork 모드에서 파일 저장 시 파일명에 타임스탬프를 붙여 경로를 재구성.
    /// 예: 바탕화면/out.docx → 바탕화면/out_20260311_1733.docx
    /// 이전 저장물 덮어쓰기 방지.
    /// </summary>
    public static string EnsureTimestampedPath(string fullPath)
    {
        var dir = Path.GetDirectoryName(fullPath) ?? "";
        var baseName = Path.GetFileNameWithoutExtension(fullPath);
        var ext = Path.GetExtension(fullPath);
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmm");

        // 파일명이 이미 _yyyyMMdd_HHmm 패턴으로 끝나면 재구성하지 않음
        if (System.Text.RegularExpressions.Regex.IsMatch(baseName, @"_\d{8}_\d{4}$"))
            return fullPath;

        // out.docx → out_20260311_1733.docx (파일명에도 타임스탬프, 스텝별 덮어쓰기 방지)
        return Path.Combine(dir, $"{baseName}_{stamp}{ext}");
    }

    /// <summary>쓰기 권한 확인.</summary>
    public async Task<bool> CheckWritePermissionAsync(string toolName, string filePath)
    {
        // 도구별 권한 오버라이드 확인
        var perm = Permission;
        if (ToolPermissions.TryGetValue(toolName, out var toolPerm))
            perm = toolPerm;

        if (string.Equals(perm, "Deny", StringComparison.OrdinalIgnoreCase))
            return false;

        if (string.Equals(perm, "Auto", StringComparison.OrdinalIgnoreCase))
            return true;

        // Ask 모드: 사용자에게 확인 요청
        if (AskPermission != null)
            return await AskPermission(toolName, filePath);

        // 콜백 없으면 Ask 모드에서 거부
        return false;
    }

    /// <summary>
    /// 도구 실행 권한 확인. 사내 모드의 외부 전송 도구를 먼저 막고, 실효 권한에 따라
    /// 허용·차단하며, 권한 요청(Default)일 때만 AskPermission으로 사용자에게 묻습니다.
    /// </summary>
    public async Task<bool> CheckToolPermissionAsync(string toolName, string target)
    {
        if (OperationModePolicy.IsInternal(OperationMode)
            && OperationModePolicy.IsBlockedAgentToolInInternalMode(toolName, target))
            return false;

        var perm = ResolveToolPermission(toolName, target, out var fromRule);
        // 계획 모드와 전역 Deny(읽기 전용)는 변경 도구만 막고, 도구별 deny 규칙은 그 도구를 막는다.
        if (perm == PermissionModeCatalog.Deny && fromRule) return false;
        if (perm is PermissionModeCatalog.Plan or PermissionModeCatalog.Deny)
            return !PlanModeHandler.IsWriteTool(toolName);
        if (perm == PermissionModeCatalog.Default)
            return AskPermission != null && await AskPermission(toolName, target);
        return true; // AcceptEdits, BypassPermissions, DontAsk
    }

    /// <summary>
    /// 도구와 대상(경로·명령)에 적용되는 권한 모드의 정규 이름.
    /// ToolPermissions 규칙 키: "도구", "도구@패턴", "도구|패턴", "도구(패턴)" (도구 자리의 *는 모든 도구).
    /// 패턴 규칙이 도구 규칙보다, deny 패턴이 다른 패턴보다, 긴 패턴이 짧은 패턴보다 우선합니다.
    /// </summary>
    public string GetEffectiveToolPermission(string toolName, string target)
        => ResolveToolPermission(toolName, target, out _);

    private string ResolveToolPermission(string toolName, string target, out bool fromRule)
    {
        string? toolRule = null;
        (string Pattern, string Mode)? best = null;
        foreach (var (key, value) in ToolPermissions)
        {
            var (ruleTool, pattern) = SplitPermissionKey(key);
            if (pattern == null)
            {
                if (string.Equals(ruleTool, toolName, StringComparison.OrdinalIgnoreCase)) toolRule = value;
                continue;
            }
            if (ruleTool != "*" && !string.Equals(ruleTool, toolName, StringComparison.OrdinalIgnoreCase)) continue;
            if (!GlobMatcher.IsMatch(target ?? "", pattern)) continue;

            var mode = PermissionModeCatalog.NormalizeToolOverride(value);
            bool isDeny = mode == PermissionModeCatalog.Deny;
            if (best is not { } b
                || (isDeny && b.Mode != PermissionModeCatalog.Deny)
                || (isDeny == (b.Mode == PermissionModeCatalog.Deny) && pattern.Length > b.Pattern.Length))
                best = (pattern, mode);
        }

        fromRule = best != null || toolRule != null;
        var perm = best?.Mode
            ?? (toolRule != null ? PermissionModeCatalog.NormalizeToolOverride(toolRule) : PermissionModeCatalog.NormalizeGlobalMode(Permission));

        // 권한 요청 모드는 변경하기 전에만 묻는다: 변경하지 않는 도구는 확인 없이 진행
        if (perm == PermissionModeCatalog.Default && !PlanModeHandler.IsWriteTool(toolName))
            return PermissionModeCatalog.AcceptEdits;
        // 편집 자동 승인은 명령 실행 도구(process/bash/build_run)를 확인 대상으로 남긴다
        if (perm == PermissionModeCatalog.AcceptEdits && PermissionDecisionService.IsBashTool(toolName))
            return PermissionModeCatalog.Default;
        return perm;
    }

    /// <summary>"tool@pattern", "tool|pattern", "tool(pattern)" → (tool, pattern); 패턴이 없으면 null.</summary>
    private static (string Tool, string? Pattern) SplitPermissionKey(string key)
    {
        key = key.Trim();
        var paren = key.IndexOf('(');
        if (paren > 0 && key.EndsWith(')'))
            return (key[..paren].Trim(), key[(paren + 1)..^1].Trim());
        var sep = key.IndexOfAny(['@', '|']);
        return sep > 0 ? (key[..sep].Trim(), key[(sep + 1)..].Trim()) : (key, null);
    }
}
