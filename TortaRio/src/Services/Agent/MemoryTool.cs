/*
 * Lets the agent save, search, list and delete persistent memory entries kept by the
 * AgentMemoryService. It reaches that service through the running WPF App, not through the
 * context. ExecuteAsync checks the memory setting and the service, reads action, and dispatches to
 * one synchronous handler per action, wrapping the result in a completed task. Save tags each
 * entry with the active tab and, when set, the work folder as its project path.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 에이전트가 학습 메모리를 직접 관리하는 도구.
/// 프로젝트 규칙, 사용자 선호도, 사실 등을 세션 간 지속 저장합니다.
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

    /// <summary>
    /// Null when Application.Current is absent or is not an App, which makes ExecuteAsync fail with
    /// a service-unavailable message.
    /// </summary>
    private static App? CurrentApp => System.Windows.Application.Current as App;

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // 메모리 활성화 여부 확인
        if (context.Llm?.EnableAgentMemory == false)
            return Task.FromResult(ToolResult.Ok(""));

        var memSvc = CurrentApp?.MemoryService;
        if (memSvc is null)
            return Task.FromResult(ToolResult.Fail("메모리 서비스를 사용할 수 없습니다."));

        if (!args.TryGetProperty("action", out var actionEl))
            return Task.FromResult(ToolResult.Fail("action이 필요합니다."));

        // There is no try block in this method, so exceptions from GetString or the handlers reach
        // the caller directly.
        var action = actionEl.GetString() ?? "";

        return Task.FromResult(action switch
        {
            "save"   => ExecuteSave(args, memSvc, context),
            "search" => ExecuteSearch(args, memSvc),
            "list"   => ExecuteList(memSvc),
            "delete" => ExecuteDelete(args, memSvc),
            _        => ToolResult.Fail($"알 수 없는 액션: {action}. save | search | list | delete 중 선택하세요."),
        });
    }

    private static ToolResult ExecuteSave(JsonElement args, AgentMemoryService svc, AgentContext context)
    {
        // A missing type, or a JSON null, defaults to "fact". Content defaults to empty and is
        // then rejected below.
        var type    = args.TryGetProperty("type",    out var tEl) ? (tEl.GetString() ?? "fact") : "fact";
        var content = args.TryGetProperty("content", out var cEl) ? (cEl.GetString() ?? "")     : "";

        if (string.IsNullOrWhiteSpace(content))
            return ToolResult.Fail("content가 필요합니다.");

        var validTypes = new[] { "rule", "preference", "fact", "correction" };
        // The match is exact and case-sensitive, so "Rule" is rejected.
        if (!validTypes.Contains(type))
            return ToolResult.Fail($"잘못된 type: {type}. rule | preference | fact | correction 중 선택하세요.");

        // An empty work folder is stored as a null project path rather than an empty string.
        var projectPath = string.IsNullOrEmpty(context.WorkFolder) ? null : context.WorkFolder;
        // The source string is "agent:" plus the tab name, so the Cowork tab gives "agent:Cowork".
        var entry = svc.Add(type, content, $"agent:{context.ActiveTab}", projectPath);

        return ToolResult.Ok(
            $"메모리 저장됨 [{entry.Type}] (ID: {entry.Id}): {entry.Content}");
    }

    private static ToolResult ExecuteSearch(JsonElement args, AgentMemoryService svc)
    {
        var query = args.TryGetProperty("query", out var qEl) ? (qEl.GetString() ?? "") : "";

        if (string.IsNullOrWhiteSpace(query))
            return ToolResult.Fail("query가 필요합니다.");

        // Asks the service for at most 10 entries; how they are ranked is left to the service.
        var results = svc.GetRelevant(query, 10);
        // No matches is reported as success with empty text, not a failure.
        if (results.Count == 0)
            return ToolResult.Ok("");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"관련 메모리 {results.Count}개:");
        foreach (var e in results)
            sb.AppendLine($"  [{e.Type}] {e.Content} (사용 {e.UseCount}회, ID: {e.Id})");

        return ToolResult.Ok(sb.ToString());
    }

    private static ToolResult ExecuteList(AgentMemoryService svc)
    {
        var all = svc.All;
        if (all.Count == 0)
            return ToolResult.Ok("");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"전체 메모리 {all.Count}개:");

        // GroupBy keeps groups in the order their type first appears, and each group is printed
        // most-used first.
        var grouped = all.GroupBy(e => e.Type);
        foreach (var group in grouped)
        {
            sb.AppendLine($"\n[{group.Key}]");
            foreach (var e in group.OrderByDescending(e => e.UseCount))
                sb.AppendLine($"  • {e.Content} (사용 {e.UseCount}회, ID: {e.Id})");
        }

        return ToolResult.Ok(sb.ToString());
    }

    private static ToolResult ExecuteDelete(JsonElement args, AgentMemoryService svc)
    {
        var id = args.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? "") : "";

        if (string.IsNullOrWhiteSpace(id))
            return ToolResult.Fail("id가 필요합니다.");

        var removed = svc.Remove(id);
        // An id the service does not remove is reported as a failure.
        return removed
            ? ToolResult.Ok($"메모리 삭제됨 (ID: {id})")
            : ToolResult.Fail($"해당 ID의 메모리를 찾을 수 없습니다: {id}");
    }
}
