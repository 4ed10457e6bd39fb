/*
 * Decides whether an agent tool may run by passing its name and input string along a linked chain
 * of handlers. Each handler returns Allow or Deny or forwards to the handler set with SetNext.
 * Nothing follows the last handler, so a request that no handler decides yields null. Rule
 * handlers match PermissionRule entries by tool name and an optional glob on the input. Mode
 * handlers act on one PermissionMode and fixed tool lists. The first decision wins, so handler
 * order sets precedence.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TortaRio.Services.Agent;

/// <summary>
/// 권한 규칙: 도구 이름과 선택적 입력 패턴으로 허용/거부 동작을 지정합니다.
/// </summary>
public class PermissionRule
{
    /// <summary>
    /// With a null pattern, the rule applies to every input of its tool.
    /// </summary>
    [JsonPropertyName("pattern")]
    public string? Pattern { get; set; }

    [JsonPropertyName("tool")]
    public string ToolName { get; set; } = "";

    [JsonPropertyName("behavior")]
    public PermissionBehavior Behavior { get; set; } = PermissionBehavior.Allow;
}

/// <summary>
/// Chain of Responsibility 패턴으로 구현된 권한 체인.
/// </summary>
public abstract class PermissionHandler
{
    protected PermissionHandler? _next;

    /// <summary>
    /// 도구 실행 권한을 판정합니다.
    /// null이면 체인이 판단하지 못함(다음 핸들러로 위임).
    /// </summary>
    public abstract PermissionDecision? Handle(string toolName, string input);

    /// <summary>다음 핸들러를 설정하고 반환합니다(Fluent API).</summary>
    public PermissionHandler SetNext(PermissionHandler next)
    {
        _next = next;
        // SetNext returns the next handler, not this one, so a.SetNext(b).SetNext(c) builds a → b
        // → c.
        return next;
    }
}

/// <summary>
/// 거부 규칙 핸들러: deny 규칙에 매칭되면 즉시 Deny 반환.
/// 체인의 첫 번째 핸들러여야 합니다.
/// </summary>
public class DenyRuleHandler : PermissionHandler
{
    private readonly IReadOnlyList<PermissionRule> _rules;

    public DenyRuleHandler(IReadOnlyList<PermissionRule> rules) => _rules = rules;

    public override PermissionDecision? Handle(string toolName, string input)
    {
        if (_rules.Any(r => r.Behavior == PermissionBehavior.Deny && Matches(r, toolName, input)))
            return PermissionDecision.Deny;

        return _next?.Handle(toolName, input);
    }

    private static bool Matches(PermissionRule rule, string toolName, string input)
    {
        // Tool names match by prefix: a rule for "file" also covers "file_edit" and "file_write",
        // and an empty tool name covers every tool.
        if (!toolName.Equals(rule.ToolName, StringComparison.OrdinalIgnoreCase) &&
            !toolName.StartsWith(rule.ToolName, StringComparison.OrdinalIgnoreCase))
            return false;

        if (rule.Pattern == null) return true;

        // 패턴이 있는 경우: input 전체가 패턴에 매칭되는지 확인
        return GlobMatcher.IsMatch(input, rule.Pattern);
    }
}

/// <summary>
/// 허용 규칙 핸들러: allow 규칙에 매칭되면 Allow 반환.
/// </summary>
public class AllowRuleHandler : PermissionHandler
{
    private readonly IReadOnlyList<PermissionRule> _rules;

    public AllowRuleHandler(IReadOnlyList<PermissionRule> rules) => _rules = rules;

    public override PermissionDecision? Handle(string toolName, string input)
    {
        // Only Allow rules count here. A matching Deny rule has no effect unless a DenyRuleHandler
        // runs earlier.
        if (_rules.Any(r => r.Behavior == PermissionBehavior.Allow && Matches(r, toolName, input)))
            return PermissionDecision.Allow;

        return _next?.Handle(toolName, input);
    }

    private static bool Matches(PermissionRule rule, string toolName, string input)
    {
        if (!toolName.Equals(rule.ToolName, StringComparison.OrdinalIgnoreCase) &&
            !toolName.StartsWith(rule.ToolName, StringComparison.OrdinalIgnoreCase))
            return false;

        if (rule.Pattern == null) return true;

        return GlobMatcher.IsMatch(input, rule.Pattern);
    }
}

/// <summary>
/// 편집 자동 수락 핸들러: acceptEdits 모드에서 파일 편집 도구를 자동 승인.
/// </summary>
public class AcceptEditsHandler : PermissionHandler
{
    private readonly PermissionMode _mode;

    private static readonly HashSet<string> _editTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "file_edit", "file_write", "script_create",
        "docx_create", "html_create", "xlsx_create", "pptx_create",
        "csv_create",
    };

    public AcceptEditsHandler(PermissionMode mode) => _mode = mode;

    public override PermissionDecision? Handle(string toolName, string input)
    {
        // Only names in the set are approved, compared case-insensitively, and only in AcceptEdits
        // mode. Every other tool or mode is forwarded.
        if (_mode == PermissionMode.AcceptEdits && _editTools.Contains(toolName))
            return PermissionDecision.Allow;

        return _next?.Handle(toolName, input);
    }
}

/// <summary>
/// 계획 모드 핸들러: plan 모드에서 쓰기 도구 실행을 거부.
/// </summary>
public class PlanModeHandler : PermissionHandler
{
    private readonly PermissionMode _mode;

    private static readonly HashSet<string> _writeTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "file_edit", "file_write", "file_delete", "script_create",
        "process", "bash", "build_run",
        "docx_create", "html_create", "xlsx_create", "pptx_create",
        "csv_create",
    };

    public PlanModeHandler(PermissionMode mode) => _mode = mode;

    /// <summary>계획 모드가 막는 쓰기(변경) 도구인지.</summary>
    internal static bool IsWriteTool(string toolName) => _writeTools.Contains(toolName);

    public override PermissionDecision? Handle(string toolName, string input)
    {
        // This set also has "file_delete", "process", "bash" and "build_run", which the
        // accept-edits set lacks.
        if (_mode == PermissionMode.Plan && _writeTools.Contains(toolName))
            return PermissionDecision.Deny;

        return _next?.Handle(toolName, input);
    }
}

/// <summary>
/// bypassPermissions 핸들러: 모든 권한 확인을 스킵합니다.
/// </summary>
public class BypassHandler : PermissionHandler
{
    private readonly PermissionMode _mode;

    public BypassHandler(PermissionMode mode) => _mode = mode;

    public override PermissionDecision? Handle(string toolName, string input)
    {
        // In bypass mode everything is allowed here, so handlers after this one are reached only
        // in other modes.
        if (_mode == PermissionMode.BypassPermissions) return PermissionDecision.Allow;
        return _next?.Handle(toolName, input);
    }
}
