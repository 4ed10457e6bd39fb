/*
 * Shows the current model, service and fallback list, or stores a new model name in the shared
 * settings.
 */
using TortaRio.Models;

namespace TortaRio.Services.Agent.SlashCommands;

/// <summary>
/// /model — 모델 변경. 인자 없으면 현재 모델 표시, 인자 있으면 변경.
/// </summary>
public class ModelCommand : ISlashCommand
{
    public string Name => "model";
    public string[] Aliases => System.Array.Empty<string>();
    public string Description => "현재 세션의 AI 모델을 변경합니다";
    public string? ArgumentHint => "[모델명]";
    public bool RequiresActiveSession => false;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        var llm = ctx.Settings.Settings.Llm;

        if (string.IsNullOrWhiteSpace(arguments))
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"현재 모델: **{llm.Model}**");
            sb.AppendLine($"서비스: **{llm.Service}**");

            // A null fallback list yields a null count, which compares false, so the section is
            // skipped.
            if (llm.FallbackModels?.Count > 0)
            {
                sb.AppendLine($"\n사용 가능한 폴백 모델:");
                foreach (var fb in llm.FallbackModels)
                    sb.AppendLine($"- {fb}");
            }

            await ctx.SendSystemMessageAsync(sb.ToString());
            return;
        }

        // 모델 변경
        var newModel = arguments.Trim();
        // The trimmed text is stored as given, with no check against the fallback list or the
        // service.
        llm.Model = newModel;
        ctx.Settings.Save();
        // Refreshes the session header so the new model name shows at once.
        ctx.UpdateSessionHeader();

        await ctx.SendSystemMessageAsync($"모델이 **{newModel}**(으)로 변경되었습니다.");
    }
}
