namespace TortaRio.Services.Agent.SlashCommands;

/// <summary>슬래시 명령 (/model, /plan ...). SlashCommandRegistry에 등록됩니다.</summary>
public interface ISlashCommand
{
    string Name { get; }
    string[] Aliases { get; }
    string Description { get; }
    string? ArgumentHint { get; }
    bool RequiresActiveSession { get; }
    Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct);
}

/// <summary>슬래시 명령이 채팅 화면에 요구하는 기능.</summary>
public interface IAgentChatContext
{
    SettingsService Settings { get; }
    LlmService Llm { get; }
    string WorkFolder { get; }
    IReadOnlyList<SkillDefinition> LoadedSkills { get; }
    Task SendSystemMessageAsync(string message);
    void UpdateSessionHeader();
    /// <summary>현재 대화의 메시지를 비웁니다 (/clear).</summary>
    void ClearConversation();
    /// <summary>현재 대화를 요약해 압축합니다 (/compact).</summary>
    Task CompactConversationAsync(CancellationToken ct);
}

/// <summary>InputRouter가 입력을 보낼 곳.</summary>
public enum InputRouteType
{
    Message,
    SlashCommand,
    Skill,
}
