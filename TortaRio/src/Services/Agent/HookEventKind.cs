namespace TortaRio.Services.Agent;

/// <summary>훅을 발동시키는 이벤트 종류.</summary>
public enum HookEventKind
{
    PreToolUse,
    PostToolUse,
    PostToolUseFailure,
    UserPromptSubmit,
    FileChanged,
    CwdChanged,
}

/// <summary>확장 훅의 실행 방식.</summary>
public enum HookExecutionMode
{
    Command,
    Http,
    Prompt,
    Agent,
}
