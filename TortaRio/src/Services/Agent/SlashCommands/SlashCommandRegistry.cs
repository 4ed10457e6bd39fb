/*
 * Keeps the built-in slash commands in a name map plus an alias-to-name map, both
 * case-insensitive. It resolves typed input such as "/model gpt" to a command through either map.
 */
namespace TortaRio.Services.Agent.SlashCommands;

/// <summary>
/// 슬래시 명령 레지스트리. 내장 명령을 관리합니다.
/// </summary>
public class SlashCommandRegistry
{
    private readonly Dictionary<string, ISlashCommand> _commands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each alias maps to a command name, not a command, so resolving an alias takes two lookups.
    /// </summary>
    private readonly Dictionary<string, string> _aliases = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>명령을 등록합니다. 별칭도 함께 등록됩니다.</summary>
    public void Register(ISlashCommand command)
    {
        // Registering a second command with the same name replaces the first, and an alias already
        // pointing elsewhere is repointed to this command.
        _commands[command.Name] = command;
        foreach (var alias in command.Aliases)
            _aliases[alias] = command.Name;
    }

    /// <summary>명령 이름 또는 별칭으로 검색합니다.</summary>
    public ISlashCommand? Resolve(string commandName)
    {
        // "/model gpt" becomes "model gpt" and then "model"; everything after the first space is
        // dropped before lookup.
        var name = commandName.TrimStart('/').Split(' ', 2)[0];
        // Names are checked before aliases, so a command name shadows any alias spelled the same
        // way.
        if (_commands.TryGetValue(name, out var cmd)) return cmd;
        // GetValueOrDefault returns null if the alias points to a name with no command.
        if (_aliases.TryGetValue(name, out var realName)) return _commands.GetValueOrDefault(realName);
        return null;
    }

    /// <summary>등록된 모든 명령을 반환합니다.</summary>
    public IReadOnlyList<ISlashCommand> GetAll() => _commands.Values.ToList();

    /// <summary>기본 명령들을 등록합니다.</summary>
    public static SlashCommandRegistry CreateDefault()
    {
        // Order only matters where two commands share a name or alias; in that case the later
        // registration wins.
        var registry = new SlashCommandRegistry();
        registry.Register(new CompactCommand());
        registry.Register(new ClearCommand());
        registry.Register(new MemoryCommand());
        registry.Register(new ModelCommand());
        registry.Register(new PlanCommand());
        registry.Register(new CommitCommand());
        registry.Register(new ReviewCommand());
        registry.Register(new McpSlashCommand());
        registry.Register(new PermissionsCommand());
        registry.Register(new HooksCommand());
        registry.Register(new ConfigCommand());
        registry.Register(new SkillsCommand());
        registry.Register(new InitCommand());
        registry.Register(new HelpCommand());
        return registry;
    }
}
