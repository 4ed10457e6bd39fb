/*
 * Reports the permission mode and the allow and deny rules from settings. When called as mode
 * followed by a name, it switches the mode instead.
 */
using TortaRio.Models;

namespace TortaRio.Services.Agent.SlashCommands;

/// <summary>
/// /permissions — 도구 허용/차단 규칙 관리.
/// </summary>
public class PermissionsCommand : ISlashCommand
{
    public string Name => "permissions";
    public string[] Aliases => new[] { "allowed-tools" };
    public string Description => "도구 허용/차단 규칙을 관리합니다";
    public string? ArgumentHint => "[mode <모드명>]";
    public bool RequiresActiveSession => false;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        var llm = ctx.Settings.Settings.Llm;
        var perms = llm.Permissions;

        // 모드 변경: /permissions mode plan
        if (!string.IsNullOrWhiteSpace(arguments))
        {
            var args = arguments.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // Any other arguments, such as mode without a name or an unknown first word, fall
            // through to the status listing below.
            if (args[0].Equals("mode", StringComparison.OrdinalIgnoreCase) && args.Length > 1)
            {
                var modeName = args[1].Trim();
                // Matching ignores case, so mode plan and mode Plan both succeed. The name is
                // saved as the enum spells it, not as the user typed it.
                if (Enum.TryParse<PermissionMode>(modeName, true, out var mode) && Enum.IsDefined(typeof(PermissionMode), mode))
                {
                    llm.DefaultAgentPermission = mode.ToString();
                    ctx.Settings.Save();
                    ctx.UpdateSessionHeader();
                    await ctx.SendSystemMessageAsync($"권한 모드가 **{mode}**(으)로 변경되었습니다.");
                    return;
                }
                await ctx.SendSystemMessageAsync(
                    $"알 수 없는 모드: {modeName}\n사용 가능: Default, AcceptEdits, Plan, BypassPermissions");
                return;
            }
        }

        var sb = new System.Text.StringBuilder("## 권한 설정\n");
        sb.AppendLine($"현재 모드: **{llm.DefaultAgentPermission}**\n");

        // Missing permission settings count as empty rule lists, which leads to the no-rules line.
        var allowRules = perms?.AllowRules ?? new();
        var denyRules = perms?.DenyRules ?? new();

        if (allowRules.Count > 0)
        {
            sb.AppendLine("### 허용 규칙");
            foreach (var r in allowRules)
                sb.AppendLine($"- {r.ToolName}({r.Pattern ?? "*"})");
        }

        if (denyRules.Count > 0)
        {
            sb.AppendLine("\n### 차단 규칙");
            foreach (var r in denyRules)
                sb.AppendLine($"- {r.ToolName}({r.Pattern ?? "*"})");
        }

        if (allowRules.Count == 0 && denyRules.Count == 0)
            sb.AppendLine("사용자 지정 규칙이 없습니다.");

        sb.AppendLine($"\n모드 변경: `/permissions mode <모드명>`");
        await ctx.SendSystemMessageAsync(sb.ToString());
    }
}
