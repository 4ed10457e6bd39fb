/*
 * Exposes a natural-language search over a code index held in static fields, so every instance
 * shares one index. ExecuteAsync creates a new CodeIndexService when none exists, when the work
 * folder changes or when reindex is requested. It loads a saved index unless reindexing, then
 * indexes whenever the service reports no index. Search results are formatted with file path, line
 * range, score and a fenced preview. InvalidateIndex drops the shared service so the next call
 * rebuilds it.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 코드베이스 전용 시맨틱 검색 에이전트 도구.
/// LLM이 "사용자 인증 처리 코드 찾아줘" 등의 자연어 요청으로 코드 검색 가능.
/// 첫 호출 시 기존 인덱스를 불러오거나 인덱싱하며, reindex 요청 시 전체 재인덱싱.
/// </summary>
public class CodeSearchTool : IAgentTool
{
    /// <summary>외부에서 인덱스를 강제 무효화할 때 호출합니다.</summary>
    public static void InvalidateIndex()
    {
        // Clearing both fields means the next ExecuteAsync call always starts from a new service.
        _indexService?.Dispose();
        _indexService = null;
        _lastWorkFolder = "";
    }

    private static CodeIndexService? _indexService;
    private static string _lastWorkFolder = "";

    public string Name => "search_codebase";
    public string Description =>
        "코드베이스를 시맨틱 검색합니다. 자연어 질문으로 관련 있는 코드를 찾습니다.\n" +
        "예: '사용자 인증 로직', '데이터베이스 연결 설정', '에러 핸들링 패턴'\n" +
        "인덱스는 영속 저장되어 변경된 파일만 증분 업데이트합니다.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["query"] = new()
            {
                Type = "string",
                Description = "검색할 내용 (자연어 또는 키워드)"
            },
            ["max_results"] = new()
            {
                Type = "integer",
                Description = "최대 결과 수 (기본 5)"
            },
            ["reindex"] = new()
            {
                Type = "boolean",
                Description = "true면 기존 인덱스를 버리고 전체 재인덱싱 (기본 false)"
            }
        },
        Required = ["query"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // An explicit false for the code-index setting returns an empty success. When absent,
        // max_results defaults to 5 and reindex to false.
        if (context.Llm?.Code?.EnableCodeIndex == false) return ToolResult.Ok("");
        var query = args.TryGetProperty("query", out var q) ? q.GetString() ?? "" : "";
        var maxResults = args.TryGetProperty("max_results", out var mr) ? mr.GetInt32() : 5;
        var reindex = args.TryGetProperty("reindex", out var ri) && ri.GetBoolean();

        if (string.IsNullOrWhiteSpace(query))
            return ToolResult.Fail("query가 필요합니다.");

        if (string.IsNullOrEmpty(context.WorkFolder))
            return ToolResult.Fail("작업 폴더가 설정되어 있지 않습니다.");

        // 첫 호출 시 서비스 초기화
        if (_indexService == null || _lastWorkFolder != context.WorkFolder || reindex)
        {
            // The previous service is disposed before it is replaced. With reindex true, the saved
            // index is skipped, and the block below indexes again because reindex is true.
            _indexService?.Dispose();
            _indexService = new CodeIndexService();
            _lastWorkFolder = context.WorkFolder;

            // 기존 인덱스를 버리지 않고 로드 시도 (증분 업데이트)
            if (!reindex)
                _indexService.TryLoadExisting(context.WorkFolder);
        }

        // 미인덱싱 또는 강제 reindex면 인덱싱 수행
        if (!_indexService.IsIndexed || reindex)
        {
            // If indexing still leaves IsIndexed false, the call fails instead of searching.
            await _indexService.IndexAsync(context.WorkFolder, ct);
            if (!_indexService.IsIndexed)
                return ToolResult.Fail("코드 인덱싱에 실패했습니다.");
        }

        // 검색
        var results = _indexService.Search(query, maxResults);

        if (results.Count == 0)
            return ToolResult.Ok($"'{query}'에 대한 관련 코드를 찾지 못했습니다. 다른 키워드로 검색해보세요.");

        // 포맷팅
        var sb = new StringBuilder();
        sb.AppendLine($"'{query}' 검색 결과 ({results.Count}개, 인덱스 {_indexService.ChunkCount}개 청크):\n");

        foreach (var r in results)
        {
            // Scores are printed with three decimals, and each preview is wrapped in a code fence.
            sb.AppendLine($"📁 {r.FilePath} (line {r.StartLine}-{r.EndLine}, score {r.Score:F3})");
            sb.AppendLine($"```");
            sb.AppendLine(r.Preview);
            sb.AppendLine("```");
            sb.AppendLine();
        }

        return ToolResult.Ok(sb.ToString());
    }
}
