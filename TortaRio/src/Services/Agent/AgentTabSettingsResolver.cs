/*
 * Answers tab-dependent agent settings: it recognizes the Code and Cowork tabs by case-insensitive
 * name, picks which verification flag applies, and lists tools to switch off in the Code tab.
 */
using TortaRio.Models;

namespace TortaRio.Services.Agent;

internal static class AgentTabSettingsResolver
{
    public static bool IsCodeTab(string activeTab)
        => string.Equals(activeTab, "Code", StringComparison.OrdinalIgnoreCase);

    public static bool IsCoworkTab(string activeTab)
        => string.Equals(activeTab, "Cowork", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The Code tab reads the code-specific flag and Cowork the top-level one; any other tab
    /// returns false.
    /// </summary>
    public static bool IsPostToolVerificationEnabled(string activeTab, LlmSettings llm)
    {
        if (IsCodeTab(activeTab))
            return llm.Code.EnableCodeVerification;

        return IsCoworkTab(activeTab) && llm.EnableCoworkVerification;
    }

    /// <summary>
    /// A lazy iterator whose flags are read at enumeration time; with all four tool groups enabled
    /// it yields nothing.
    /// </summary>
    public static IEnumerable<string> EnumerateCodeTabDisabledTools(CodeSettings code)
    {
        if (!code.EnablePlanModeTools)
        {
            yield return "enter_plan_mode";
            yield return "exit_plan_mode";
        }
        if (!code.EnableWorktreeTools)
        {
            yield return "enter_worktree";
            yield return "exit_worktree";
        }
        if (!code.EnableTeamTools)
        {
            yield return "team_create";
            yield return "team_delete";
        }
        if (!code.EnableCronTools)
        {
            yield return "cron_create";
            yield return "cron_delete";
            yield return "cron_list";
        }
    }
}
