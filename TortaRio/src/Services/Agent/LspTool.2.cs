using System.Text.Json;
using System.Windows;

namespace TortaRio.Services.Agent;

/// <summary>
/// LSP 코드 인텔리전스 도구.
/// LLM이 코드 탐색 시 정의 이동, 참조 검색, 심볼 목록을 요청합니다.
///
/// 사용 예:
/// { "action": "goto_definition", "file_path": "src/Foo.cs", "line": 42, "character": 8 }
/// { "action": "find_references", "file_path": "src/Foo.cs", "line": 42, "character": 8 }
/// { "action": "symbols", "file_path": "src/Foo.cs" }
/// </summary>
public class LspTool : IAgentTool, IDisposable
{
    public string Name => "lsp_code_intel";
    public string Description =>
        "코드 인텔리전스 도구. 정의 이동, 참조 검색, 심볼 목록을 제공합니다.\n" +
        "- action=\"goto_definition\": 심볼의 정의 위치를 찾습니다 (파일, 라인, 컬럼)\n" +
        "- action=\"find_references\": 심볼이 사용된 모든 위치를 찾습니다\n" +
        "- action=\"symbols\": 파일 내 모든 심볼(클래스, 메서드, 필드 등)을 나열합니다\n" +
        "file_path, line, character 파라미터가 필요합니다 (line과 character는 0-based).";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["action"] = new()
            {
                Type = "string",
                Description = "수행할 작업: goto_definition | find_references | symbols",
                Enum = ["goto_definition", "find_references", "symbols"]
            },
            ["file_path"] = new()
            {
                Type = "string",
                Description = "대상 파일 경로 (절대 또는 작업 폴더 기준 상대 경로)"
            },
            ["line"] = new()
            {
                Type = "integer",
                Description = "대상 라인 번호 (0-based). symbols 액션에서는 불필요."
            },
            ["character"] = new()
            {
                Type = "integer",
                Description = "라인 내 문자 위치 (0-based). symbols 액션에서는 불필요."
            }
        },
        Required = ["action", "file_path"]
    };

    // 현재 활성 LSP 클라이언트 (언어별 캐시)
    private readonly Dictionary<string, LspClientService> _clients = [];

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // ── 실행 시점에 설정 확인 (활성화 중으로 인한 도중 비활성화 대응) ──
        if (Application.Current is App app && app.SettingsService?.Settings.Llm.Code.EnableLsp == false)
            return ToolResult.Ok("");

        var action    = args.TryGetProperty("action",    out var aP) ? aP.GetString() ?? "" : "";
        var filePath  = args.TryGetProperty("file_path", out var fP) ? fP.GetString() ?? "" : "";
        var lineRaw   = args.TryGetProperty("line",      out var lP) ? lP.GetInt32() : 0;
        var charRaw   = args.TryGetProperty("character", out var cP) ? cP.GetInt32() : 0;

        if (string.IsNullOrEmpty(filePath))
            return ToolResult.Fail("file_path가 필요합니다.");

        // 상대 경로 변환 (MultiReadTool과 동일 패턴)
        if (!Path.IsPathRooted(filePath) && !string.IsNullOrEmpty(context.WorkFolder))
            filePath = Path.Combine(context.WorkFolder, filePath);

        if (!context.IsPathAllowed(filePath))
            return ToolResult.Fail($"경로 접근 차단: {filePath}");

        if (!File.Exists(filePath))
            return ToolResult.Fail($"파일을 찾을 수 없습니다: {filePath}");

        var language = DetectLanguage(filePath);
        if (language is null)
            return ToolResult.Fail($"지원하지 않는 파일 형식: {Path.GetExtension(filePath)}");

        var client = await GetOrCreateClientAsync(language, context.WorkFolder, ct);
        if (client == null || !client.IsConnected)
            return ToolResult.Fail($"{language} 언어 서버를 시작할 수 없습니다. 해당 언어 서버가 설치되어 있는지 확인하세요.");

        try
        {
            return action switch
            {
                "goto_definition" => await GotoDefinitionAsync(client, filePath, lineRaw, charRaw, ct),
                "find_references" => await FindReferencesAsync(client, filePath, lineRaw, charRaw, ct),
                "symbols"         => await GetSymbolsAsync(client, filePath, ct),
                _                 => ToolResult.Fail($"알 수 없는 액션: {action}. goto_definition | find_references | symbols 중 선택하세요.")
            };
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"LSP 오류: {ex.Message}");
        }
    }

    private async Task<ToolResult> GotoDefinitionAsync(
        LspClientService client, string filePath, int line, int character, CancellationToken ct)
    {
        var loc = await client.GotoDefinitionAsync(filePath, line, character, ct);
        if (loc == null) return ToolResult.Ok("정의를 찾지 못했습니다.");

        // 해당 위치 주변 코드 읽기 (3줄 컨텍스트)
        var snippet = ReadCodeContext(loc.FilePath, loc.Line, 3);
        return ToolResult.Ok($"정의 위치: {loc}\n\n```\n{snippet}\n```", loc.FilePath);
    }

    private async Task<ToolResult> FindReferencesAsync(
        LspClientService client, string filePath, int line, int character, CancellationToken ct)
    {
        var refs = await client.FindReferencesAsync(filePath, line, character, ct);
        if (refs.Count == 0) return ToolResult.Ok("참조를 찾지 못했습니다.");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"총 {refs.Count}개 참조:");
        foreach (var r in refs.Take(30))
            sb.AppendLine($"  {r}");
        if (refs.Count > 30)
            sb.AppendLine($"  ... 외 {refs.Count - 30}개");

        return ToolResult.Ok(sb.ToString());
    }

    private async Task<ToolResult> GetSymbolsAsync(
        LspClientService client, string filePath, CancellationToken ct)
    {
        var symbols = await client.GetDocumentSymbolsAsync(filePath, ct);
        if (symbols.Count == 0) return ToolResult.Ok("심볼을 찾지 못했습니다.");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"총 {symbols.Count}개 심볼:");
        foreach (var s in symbols)
            sb.AppendLine($"  {s}");

        return ToolResult.Ok(sb.ToString());
    }

    private async Task<LspClientService?> GetOrCreateClientAsync(string language, string? workFolder, CancellationToken ct)
    {
        // 기존 클라이언트 재사용
        if (_clients.TryGetValue(language, out var existing) && existing.IsConnected)
            return existing;

        var client = new LspClientService(language);
        if (!await client.StartAsync(workFolder, ct))
        {
            client.Dispose();
            return null;
        }

        _clients[language] = client;
        return client;
    }

    // ─── 언어 감지 ────────────────────────────────────────────────────

    private static string? DetectLanguage(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".cs"   => "csharp",
            ".ts"   => "typescript",
            ".tsx"  => "typescript",
            ".js"   => "javascript",
            ".jsx"  => "javascript",
            ".py"   => "python",
            ".cc" or ".cpp" or ".cxx" or ".hpp" or ".c" or ".h" => "cpp",
            ".java" => "java",
            _       => null
        };
    }

    // ─── 정의 위치 코드 스니펫 읽기 ─────────────────────────────────

    private static string ReadCodeContext(string filePath, int targetLine, int contextLines)
    {
        try
        {
            var lines     = File.ReadAllLines(filePath);
            var startLine = Math.Max(0, targetLine - contextLines);
            var endLine   = Math.Min(lines.Length - 1, targetLine + contextLines);

            var sb = new System.Text.StringBuilder();
            for (int i = startLine; i <= endLine; i++)
            {
                var marker = i == targetLine ? ">>>" : "   ";
                sb.AppendLine($"{marker} {i + 1,4}: {lines[i]}");
            }
            return sb.ToString().TrimEnd();
        }
        catch { return "(코드를 읽을 수 없습니다)"; }
    }

    public void Dispose()
    {
        foreach (var client in _clients.Values)
            client.Dispose();
        _clients.Clear();
    }
}
