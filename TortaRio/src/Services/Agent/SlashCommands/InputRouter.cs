/*
 * Decides whether a chat input runs a registered slash command, runs a skill, or goes to the agent
 * as an ordinary message, and packs that choice into an InputRouteResult.
 */
namespace TortaRio.Services.Agent.SlashCommands;

/// <summary>
/// 사용자 입력을 라우팅하여 처리 방법을 결정하는 라우터.
/// </summary>
public class InputRouter
{
    private readonly SlashCommandRegistry _slashCommands;

    public InputRouter(SlashCommandRegistry slashCommands)
    {
        _slashCommands = slashCommands;
    }

    /// <summary>
    /// 사용자 입력을 분석하여 슬래시 커맨드인지 일반 메시지인지 구분.
    /// </summary>
    public InputRouteResult Route(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return InputRouteResult.Message(input);

        // 슬래시로 시작하지 않으면 일반 메시지
        if (!input.StartsWith('/'))
            return InputRouteResult.Message(input);

        // '/' 다음의 첫 번째 토큰을 커맨드 이름으로 분리
        var spaceIdx = input.IndexOf(' ');
        // The first space splits the name from the arguments. For example, /review main..HEAD
        // gives the name /review, with the slash kept, and the arguments main..HEAD. With no
        // space, the whole input is the name and the arguments are empty.
        var cmdName = spaceIdx > 0 ? input[..spaceIdx] : input;
        var args = spaceIdx > 0 ? input[(spaceIdx + 1)..] : "";

        // 슬래시 커맨드 탐색
        var command = _slashCommands.Resolve(cmdName);
        if (command != null)
            return InputRouteResult.SlashCommand(command, args);

        // 스킬 커맨드 탐색 (/{skill-name})
        var skillName = cmdName.TrimStart('/');
        var skill = SkillService.Find(skillName);
        if (skill != null)
            return InputRouteResult.Skill(skill, args);

        // 알 수 없는 슬래시 커맨드 — 에이전트에게 그대로 전달
        return InputRouteResult.Message(input);
    }
}

/// <summary>
/// Each factory sets Type plus only the fields that type uses; CommandArgs stays empty for plain
/// messages.
/// </summary>
public class InputRouteResult
{
    public InputRouteType Type { get; init; }
    public string? MessageText { get; init; }
    public ISlashCommand? Command { get; init; }
    public SkillDefinition? SkillDef { get; init; }
    public string CommandArgs { get; init; } = "";

    public static InputRouteResult Message(string text) =>
        new() { Type = InputRouteType.Message, MessageText = text };

    public static InputRouteResult SlashCommand(ISlashCommand cmd, string args) =>
        new() { Type = InputRouteType.SlashCommand, Command = cmd, CommandArgs = args };

    public static InputRouteResult Skill(SkillDefinition skill, string args) =>
        new() { Type = InputRouteType.Skill, SkillDef = skill, CommandArgs = args };
}
