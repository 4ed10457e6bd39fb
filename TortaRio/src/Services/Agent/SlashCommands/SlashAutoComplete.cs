/*
 * Builds the suggestion list shown while the user types a slash command. A leading slash triggers
 * a case-insensitive prefix match against every registered command name, each of its aliases, and
 * every skill from SkillService. Matches are then sorted with built-in commands ahead of skills.
 */
namespace TortaRio.Services.Agent.SlashCommands;

/// <summary>
/// 슬래시 명령 입력 시 오토컴플리트 후보를 제공합니다.
/// </summary>
public class SlashAutoCompleteProvider
{
    private readonly SlashCommandRegistry _commands;

    public SlashAutoCompleteProvider(SlashCommandRegistry commands)
    {
        _commands = commands;
    }

    /// <summary>입력값에서 슬래시 명령 후보를 반환합니다.</summary>
    public IReadOnlyList<AutoCompleteItem> GetSuggestions(string input)
    {
        // Null, empty or slash-less input gets an empty list, so ordinary chat text never produces
        // suggestions.
        if (string.IsNullOrEmpty(input) || !input.StartsWith('/'))
            return Array.Empty<AutoCompleteItem>();

        // Strips every leading slash and lowercases: "/Mo" gives "mo", and a lone "/" gives an
        // empty prefix that matches every command, alias and skill.
        var prefix = input.TrimStart('/').ToLowerInvariant();
        var results = new List<AutoCompleteItem>();

        // 내장 명령
        foreach (var cmd in _commands.GetAll())
        {
            // A command whose name and one of its aliases both match yields two items, one per
            // text, sharing the same description and hint.
            if (cmd.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                results.Add(new AutoCompleteItem("/" + cmd.Name, cmd.Description, cmd.ArgumentHint, true));

            // 별칭에서도 매칭
            foreach (var alias in cmd.Aliases)
            {
                if (alias.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    results.Add(new AutoCompleteItem("/" + alias, cmd.Description, cmd.ArgumentHint, true));
            }
        }

        // 스킬
        foreach (var skill in SkillService.Skills)
        {
            if (skill.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                results.Add(new AutoCompleteItem("/" + skill.Name, skill.Description, null, false));
        }

        // Descending on a bool puts true first, so built-ins come before skills, and each group is
        // then ordered by its slash-prefixed Name.
        return results.OrderByDescending(r => r.IsBuiltIn).ThenBy(r => r.Name).ToList();
    }
}

/// <summary>오토컴플리트 항목.</summary>
public record AutoCompleteItem(
    string Name,
    string Description,
    string? ArgumentHint,
    bool IsBuiltIn
);
