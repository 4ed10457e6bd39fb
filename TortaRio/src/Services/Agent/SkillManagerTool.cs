using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 스킬(마크다운 워크플로우) 관리 도구.
/// 목록 조회, 상세 정보, 재로드를 자연어로 처리합니다.
/// </summary>
public class SkillManagerTool : IAgentTool
{
    public string Name => "skill_manager";

    public string Description =>
        "마크다운 기반 스킬(워크플로우)을 관리합니다.\n" +
        "- list: 사용 가능한 스킬 목록 조회\n" +
        "- info: 특정 스킬의 상세 정보 확인\n" +
        "- reload: 스킬 폴더를 다시 스캔하여 새 스킬 로드";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new ToolProperty { Type = "string", Description = "list (목록), info (상세정보), reload (재로드)", Enum = ["list", "info", "reload"] },
            ["skill_name"] = new ToolProperty { Type = "string", Description = "스킬 이름 (info 액션에서 사용)" },
        },
        Required = ["action"]
    };

    public async Task<ToolResult> ExecuteAsync(
        JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var app = System.Windows.Application.Current as App;
        if (app?.SettingsService?.Settings.Llm.EnableSkillSystem == false)
            return ToolResult.Ok("");
        var action = args.TryGetProperty("action", out var a) ? a.GetString() ?? "" : "";
        var skillName = args.TryGetProperty("skill_name", out var sn) ? sn.GetString() ?? "" : "";

        return action switch
        {
            "list" => ListSkills(),
            "info" => InfoSkill(skillName),
            "reload" => ReloadSkills(app),
            _ => ToolResult.Fail($"지원하지 않는 action: {action}. list, info, reload 중 선택하세요.")
        };
    }

    private static ToolResult ListSkills()
    {
        var skills = SkillService.Skills;
        if (skills.Count == 0)
            return ToolResult.Ok("사용 가능한 스킬이 없습니다. skills/ 폴더에 .md 파일을 추가하여 스킬을 확장할 수 있습니다.");

        var sb = new StringBuilder();
        sb.AppendLine($"사용 가능한 스킬 ({skills.Count}개):\n");

        foreach (var skill in skills)
        {
            sb.AppendLine($"  /{skill.Name} — {skill.Label}");
            sb.AppendLine($"    {skill.Description}");
            sb.AppendLine();
        }

        sb.AppendLine("슬래시 명령어(/{name})로 호출하거나, 대화에서 해당 워크플로우를 요청할 수 있습니다.");
        return ToolResult.Ok(sb.ToString());
    }

    private static ToolResult InfoSkill(string name)
    {
        if (string.IsNullOrEmpty(name))
            return ToolResult.Fail("skill_name이 필요합니다.");

        var skill = SkillService.Find(name);
        if (skill == null)
            return ToolResult.Fail($"'{name}' 스킬을 찾을 수 없습니다. skill_manager(action: list)로 목록을 확인하세요.");

        var sb = new StringBuilder();
        sb.AppendLine($"스킬 상세: {skill.Label} (/{skill.Name})");
        sb.AppendLine($"설명: {skill.Description}");
        sb.AppendLine($"파일: {skill.FilePath}");
        sb.AppendLine($"\n--- 시스템 프롬프트 ---\n{skill.SystemPrompt}");

        return ToolResult.Ok(sb.ToString());
    }

    private static ToolResult ReloadSkills(App? app)
    {
        var folder = app?.SettingsService?.Settings.Llm.SkillsFolderPath ?? "";
        SkillService.LoadSkills(folder);

        return ToolResult.Ok($"스킬 재로드 완료. {SkillService.Skills.Count}개 로드됨.");
    }
}
