/*
 * Cycles the plan mode setting, or forces it to always, and saves the settings and refreshes the
 * session header each time.
 */
using TortaRio.Models;

namespace TortaRio.Services.Agent.SlashCommands;

/// <summary>
/// /plan — 계획 모드 진입/퇴장 및 계획 생성.
/// </summary>
public class PlanCommand : ISlashCommand
{
    public string Name => "plan";
    public string[] Aliases => System.Array.Empty<string>();
    public string Description => "플랜 모드를 토글하거나 계획을 설명합니다";
    public string? ArgumentHint => "[open|<계획 설명>]";
    public bool RequiresActiveSession => false;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        var llm = ctx.Settings.Settings.Llm;

        if (string.IsNullOrWhiteSpace(arguments))
        {
            // 토글: off → always → auto → off
            var current = llm.PlanMode?.ToLowerInvariant() ?? "off";
            var next = current switch
            {
                "off" => "always",
                "always" => "auto",
                _ => "off",
            };

            llm.PlanMode = next;
            ctx.Settings.Save();
            ctx.UpdateSessionHeader();

            var desc = next switch
            {
                "always" => "실행 전 항상 계획을 작성하고 승인을 기다립니다",
                "auto" => "복잡한 작업에만 자동으로 계획을 작성합니다",
                _ => "변경 사항을 바로 실행합니다",
            };

            await ctx.SendSystemMessageAsync($"플랜 모드: **{next}**\n{desc}");
            return;
        }

        // 계획 설명이 있으면 → 활성화 + 안내
        var arg = arguments.Trim().ToLowerInvariant();
        // open only prints a fixed hint, because this command keeps no plan of its own to show.
        if (arg == "open")
        {
            await ctx.SendSystemMessageAsync("현재 활성 계획이 없습니다. `/plan <설명>`으로 새 계획을 만드세요.");
            return;
        }

        // 플랜 모드 강제 활성화 + 프롬프트 힌트
        llm.PlanMode = "always";
        ctx.Settings.Save();
        ctx.UpdateSessionHeader();
        await ctx.SendSystemMessageAsync(
            $"플랜 모드 **활성화**. 다음 요청에서 계획을 먼저 작성합니다.\n\n요청: {arguments}");
    }
}
