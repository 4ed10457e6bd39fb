using System.Text.Json;
using System.Windows;

namespace TortaRio.Services.Agent;

/// <summary>
/// 세션 영구 메모리 도구.
/// LLM이 학습한 내용을 대화를 초과해 유지하고 이후 세션에서 검색합니다.
///
/// LLM 사용 예:
///   memory(action="save", type="rule", content="프로젝트는 Tailwind CSS v4를 사용합니다")
///   memory(action="search", query="CSS 프레임워크")
/// </summary>
public class MemoryTool : IAgentTool
{
    public string Name => "memory";
    public string Description =>
        "프로젝트 규칙, 사용자 선호도, 학습 내용을 저장하고 검색합니다.\n" +
        "대화 간 지속되는 메모리로, 새 대화에서도 이전에 학습한 내용을 활용할 수 있습니다.\n" +
        "- action=\"save\": 새 메모리 저장 (type, content 필수)\n" +
        "- action=\"search\": 관련 메모리 검색 (query 필수)\n" +
        "- action=\"list\": 현재 메모리 전체 목록\n" +
        "- action=\"delete\": 메모리 삭제 (id 필수)\n" +
        "type 종류: rule(프로젝트 규칙), preference(사용자 선호), fact(사실), correction(실수 교정)";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new()
            {
                Type = "string",
                Description = "save | search | list | delete",
            },
            ["type"] = new()
            {
                Type = "string",
                Description = "메모리 유형: rule | preference | fact | correction. save 시 필수.",
            },
            ["content"] = new()
            {
                Type = "string",
                Description = "저장할 내용. save 시 필수.",
            },
            ["query"] = new()
            {
                Type = "string",
                Description = "검색 쿼리. search 시 필수.",
            },
            ["id"] = new()
            {
                Type = "string",
                Description = "메모리 ID. delete 시 필수.",
            },
        },
        Required = ["action"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // 실행 시점에 설정 확인 (활성화 중 비활성화 대응)
        var app = Application.Current as App;
        if (app?.SettingsService?.Settings.Llm.EnableAgentMemory == false)
            return Task.FromResult(ToolResult.Ok(""));

        var svc = app?.MemoryService;
        if (svc == null)
            return Task.FromResult(ToolResult.Fail("메모리 서비스를 사용할 수 없습니다."));

        if (!args.TryGetProperty("action", out var actionEl))
            return Task.FromResult(ToolResult.Fail("action이 필요합니다."));

        var action = actionEl.GetString() ?? "";

        return Task.FromResult(action switch
        {
            "save"   => ExecuteSave(args, svc, context),
            "search" => ExecuteSearch(args, svc),
            "list"   => ExecuteList(svc),
            "delete" => ExecuteDelete(args, svc),
            _        => ToolResult.Fail($"알 수 없는 액션: {action}. save | search | list | delete 중 선택하세요.")
        });
    }

    private static ToolResult ExecuteSave(JsonElement args, AgentMemoryService svc, AgentContext context)
    {
        var type    = args.TryGetProperty("type",    out var tp) ? tp.GetString() ?? "fact" : "fact";
        var content = args.TryGetProperty("content", out var cp) ? cp.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(content))
            return ToolResult.Fail("content가 필요합니다.");

        var validTypes = new[] { "rule", "preference", "fact", "correction" };
        if (!validTypes.Contains(type))
            return ToolResult.Fail($"잘못된 type: {type}. rule | preference | fact | correction 중 선택하세요.");

        var workFolder = string.IsNullOrEmpty(context.WorkFolder) ? null : context.WorkFolder;
        var entry = svc.Add(type, content, source: $"agent:{context.ActiveTab}", workFolder: workFolder);
        return ToolResult.Ok($"메모리 저장됨 [{entry.Type}] (ID: {entry.Id}): {entry.Content}");
    }

    private static ToolResult ExecuteSearch(JsonElement args, AgentMemoryService svc)
    {
        var query = args.TryGetProperty("query", out var qp) ? qp.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(query))
            return ToolResult.Fail("query가 필요합니다.");

        var results = svc.GetRelevant(query, maxCount: 10);
        if (results.Count == 0) return ToolResult.Ok("관련 메모리를 찾지 못했습니다.");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"관련 메모리 {results.Count}개:");
        foreach (var m in results)
            sb.AppendLine($"  [{m.Type}] {m.Content} (사용 {m.UseCount}회, ID: {m.Id})");
        return ToolResult.Ok(sb.ToString());
    }

    private static ToolResult ExecuteList(AgentMemoryService svc)
    {
        var all = svc.All;
        if (all.Count == 0) return ToolResult.Ok("저장된 메모리가 없습니다.");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"전체 메모리 {all.Count}개:");
        foreach (var group in all.GroupBy(m => m.Type))
        {
            sb.AppendLine($"\n[{group.Key}]");
            foreach (var m in group.OrderByDescending(m => m.UseCount))
                sb.AppendLine($"  • {m.Content} (사용 {m.UseCount}회, ID: {m.Id})");
        }
        return ToolResult.Ok(sb.ToString());
    }

    private static ToolResult ExecuteDelete(JsonElement args, AgentMemoryService svc)
    {
        var id = args.TryGetProperty("id", out var ip) ? ip.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(id))
            return ToolResult.Fail("id가 필요합니다.");

        var ok = svc.Remove(id);
        return ok
            ? ToolResult.Ok($"메모리 삭제됨 (ID: {id})")
            : ToolResult.Fail($"해당 ID의 메모리를 찾을 수 없습니다: {id}");
    }
}
