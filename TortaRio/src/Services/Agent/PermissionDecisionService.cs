using System.Collections.Generic;

namespace TortaRio.Services.Agent;

/// <summary>
/// 도구 실행 권한 결정 서비스.
/// Chain of Responsibility 패턴으로 규칙 기반 권한 판단을 수행합니다.
/// </summary>
public class PermissionDecisionService
{
    private readonly PermissionHandler _chain;
    private readonly PermissionMode _mode;

    public PermissionDecisionService(PermissionMode mode, IReadOnlyList<PermissionRule> allowRules, IReadOnlyList<PermissionRule> denyRules)
    {
        _mode = mode;

        // Chain 순서: Deny → Allow → AcceptEdits → PlanMode → Bypass
        var denyHandler = new DenyRuleHandler(denyRules);
        var allowHandler = new AllowRuleHandler(allowRules);
        var acceptHandler = new AcceptEditsHandler(mode);
        var planHandler = new PlanModeHandler(mode);
        var bypassHandler = new BypassHandler(mode);

        denyHandler.SetNext(allowHandler).SetNext(acceptHandler).SetNext(planHandler).SetNext(bypassHandler);
        _chain = denyHandler;
    }

    /// <summary>주어진 도구와 입력에 대한 권한 결정.</summary>
    public PermissionDecision Decide(string toolName, string input)
    {
        // 복합 명령 분해 심층 평가: process/bash/build_run 도구의 경우
        if (IsBashTool(toolName) && !string.IsNullOrWhiteSpace(input))
        {
            // 위험 명령 체인 가로채기 (예: normal_cmd ; rm -rf /)
            if (CompoundCommandParser.IsDangerousCommand(input))
            {
                return PermissionDecision.Deny;
            }

            return CompoundCommandParser.EvaluateCompound(input, sub =>
            {
                return _chain.Handle(toolName, sub) ?? PermissionDecision.Ask;
            });
        }

        return _chain.Handle(toolName, input) ?? PermissionDecision.Ask;
    }

    internal static bool IsBashTool(string toolName)
    {
        return toolName switch
        {
            "process" => true,
            "bash" => true,
            "build_run" => true,
            _ => false,
        };
    }

    /// <summary>
    /// MCP 서버별 도구 권한 체크.
    /// mcp__{serverName} 또는 mcp__{serverName}__{toolName} 패턴으로 규칙을 매칭합니다.
    /// </summary>
    public bool IsMcpToolAllowed(string serverName, string toolName)
    {
        // 1. 서버 단위 규칙: mcp__{serverName}
        string serverPattern = $"mcp__{serverName}";
        // 2. 도구 단위 규칙: mcp__{serverName}__{toolName}
        string toolPattern = $"mcp__{serverName}__{toolName}";

        // 도구 단위 규칙이 있으면 우선 적용
        var toolDecision = Decide(toolPattern, "");
        if (toolDecision == PermissionDecision.Deny) return false;

        // 서버 단위 규칙 체크
        var serverDecision = Decide(serverPattern, "");
        if (serverDecision == PermissionDecision.Deny) return false;

        return true;
    }

    /// <summary>현재 권한 모드.</summary>
    public PermissionMode Mode => _mode;
}
