using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace TortaRio.Services.Agent;

/// <summary>
/// 코드 시맨틱 검색 도구. 로컬 코드베이스를 청크 단위로 인덱싱하고
/// 자연어 질문으로 관련 코드를 검색합니다.
/// </summary>
public class CodeSearchTool : IAgentTool
{
    private static CodeIndexService? _indexService;

    public string Name => "search_codebase";
    public string Description =>
        "코드베이스를 시맨틱 검색합니다. 자연어 질문으로 관련 있는 코드를 찾습니다.\n" +
        "예: '사용자 인증 로직', '데이터베이스 연결 설정', '에러 핸들링 패턴'\n" +
        "인덱스는 영속 저장되어 변경된 파일만 증분 업데이트합니다.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["query"] = new() { Type = "string", Description = "검색할 내용 (자연어 또는 키워드)" },
            ["max_results"] = new() { Type = "integer", Description = "최대 결과 수 (기본 5)" },
            ["reindex"] = new() { Type = "boolean", Description = "true면 기존 인덱스를 버리고 전체 재인덱싱 (기본 false)" },
        },
        Required = ["query"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // Phase 6: CodeSearch 기능 토글 게이트
        if ((Application.Current as App)?.SettingsService?.Settings.Llm.Code.EnableCodeIndex == false)
            return ToolResult.Ok("", null);

        var query = args.TryGetProperty("query", out var q) ? q.GetString() ?? "" : "";
        var maxResults = args.TryGetProperty("max_results", out var m) ? m.GetInt32() : 5;
        bool forceReindex = args.TryGetProperty("reindex", out var r) && r.GetBoolean();

        if (string.IsNullOrWhiteSpace(query))
            return ToolResult.Fail("query가 필요합니다.");
        if (string.IsNullOrEmpty(context.WorkFolder))
            return ToolResult.Fail("작업 폴더가 설정되어 있지 않습니다.");

        var workFolder = context.WorkFolder;

        // 인덱싱 (작업 폴더 변경 시, 강제 재인덱싱 시 새로 인덱싱)
        if (_indexService == null || _lastWorkFolder != workFolder || forceReindex)
        {
            _indexService?.Dispose();
            _indexService = new CodeIndexService();
            _lastWorkFolder = workFolder;
            // 영속 인덱스를 먼저 로드 시도 → 실패 시 전체 인덱싱
            if (!forceReindex)
                _indexService.TryLoadExisting(workFolder);
        }

        if (!_indexService.IsIndexed || forceReindex)
        {
            await _indexService.IndexAsync(workFolder, ct);
            if (!_indexService.IsIndexed)
                return ToolResult.Fail("코드 인덱싱에 실패했습니다.");
        }

        // 검색
        var results = _indexService.Search(query, maxResults);

        if (results.Count == 0)
            return ToolResult.Ok($"'{query}'에 대한 관련 코드를 찾지 못했습니다. 다른 키워드로 검색해보세요.");

        var sb = new StringBuilder();
        sb.AppendLine($"'{query}' 검색 결과 ({results.Count}개, 인덱스 {_indexService.ChunkCount}개 청크):\n");

        foreach (var r2 in results)
        {
            sb.AppendLine($"📁 {r2.FilePath} (line {r2.StartLine}-{r2.EndLine}, score {r2.Score:F3})");
            sb.AppendLine("```");
            sb.AppendLine(r2.Preview);
            sb.AppendLine("```");
            sb.AppendLine();
        }

        return ToolResult.Ok(sb.ToString());
    }

    /// <summary>작업 폴더 변경 시 인덱스 초기화 (여러 에이전트 공유용으로 public).</summary>
    public static void InvalidateIndex()
    {
        _indexService?.Dispose();
        _indexService = null;
        _lastWorkFolder = "";
    }

    private static string _lastWorkFolder = "";
}
