namespace TortaRio.Services.Agent;

/// <summary>에이전트 권한 모드 (PermissionModeCatalog의 정규 이름과 같은 철자).</summary>
public enum PermissionMode
{
    Default,
    AcceptEdits,
    Plan,
    BypassPermissions,
    DontAsk,
    Deny,
}

/// <summary>권한 체인의 판정 결과.</summary>
public enum PermissionDecision
{
    Allow,
    Deny,
    Ask,
}

/// <summary>권한 규칙의 동작.</summary>
public enum PermissionBehavior
{
    Allow,
    Deny,
}
