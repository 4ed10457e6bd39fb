/*
 * Exposes language-server lookups to the agent as one tool. ExecuteAsync reads action, file_path,
 * line and character from the JSON arguments, joins a relative path to the work folder, and checks
 * access and existence. It then maps the extension to a language id, gets a connected
 * LspClientService for that language, and dispatches to one of three handlers that turn the
 * client's results into plain text. Clients are cached per language and reused while connected,
 * and Dispose tears down every cached client.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// LSP 기반 코드 인텔리전스 도구 — 정의 이동, 참조 찾기, 심볼 검색.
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
        Properties = new()
        {
            ["action"] = new()
            {
                Type = "string",
                Description = "수행할 작업: goto_definition | find_references | symbols",
                Enum = ["goto_definition", "find_references", "symbols"],
            },
            ["file_path"] = new()
            {
                Type = "string",
                Description = "대상 파일 경로 (절대 또는 작업 폴더 기준 상대 경로)",
            },
            ["line"] = new()
            {
                Type = "integer",
                Description = "대상 라인 번호 (0-based). symbols 액션에서는 불필요.",
            },
            ["character"] = new()
            {
                Type = "integer",
                Description = "라인 내 문자 위치 (0-based). symbols 액션에서는 불필요.",
            },
        },
        Required = ["action", "file_path"],
    };

    /// <summary>
    /// Started clients keyed by language id such as "csharp". Entries are added or replaced only in
    /// GetOrCreateClientAsync and are disposed together in Dispose.
    /// </summary>
    private readonly Dictionary<string, LspClientService> _clients = new();

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // Only an explicit false disables the tool, so a null Llm or Code setting lets it run.
        // When disabled it returns success with empty text rather than a failure.
        if (context.Llm?.Code?.EnableLsp == false)
            return ToolResult.Ok("");

        var action = args.TryGetProperty("action", out var a) ? a.GetString() ?? "" : "";
        var filePath = args.TryGetProperty("file_path", out var f) ? f.GetString() ?? "" : "";
        // A missing line or character defaults to 0, which suits the symbols action since it
        // ignores both. These reads sit outside the try block, so a non-numeric value throws out
        // of ExecuteAsync.
        var line = args.TryGetProperty("line", out var l) ? l.GetInt32() : 0;
        var character = args.TryGetProperty("character", out var ch) ? ch.GetInt32() : 0;

        if (string.IsNullOrEmpty(filePath)) return ToolResult.Fail("file_path가 필요합니다.");

        // 상대 경로 처리
        if (!Path.IsPathRooted(filePath) && !string.IsNullOrEmpty(context.WorkFolder))
            filePath = Path.Combine(context.WorkFolder, filePath);

        // Access is checked on the combined path, so a relative path is judged only after it has
        // been joined to the work folder.
        if (!context.IsPathAllowed(filePath))
            return ToolResult.Fail($"경로 접근 차단: {filePath}");

        if (!File.Exists(filePath)) return ToolResult.Fail($"파일을 찾을 수 없습니다: {filePath}");

        // 파일 확장자로 언어 서버 결정
        var language = DetectLanguage(filePath);
        // Unsupported extensions are rejected before any language server is started.
        if (language is null) return ToolResult.Fail($"지원하지 않는 파일 형식: {Path.GetExtension(filePath)}");

        // LSP 클라이언트 획득 또는 생성
        var client = await GetOrCreateClientAsync(language, context.WorkFolder, ct);
        // A null client means StartAsync reported failure, and that client has already been
        // disposed.
        if (client is null || !client.IsConnected)
            return ToolResult.Fail($"{language} 언어 서버를 시작할 수 없습니다. 해당 언어 서버가 설치되어 있는지 확인하세요.");

        try
        {
            // An unknown action is reported only after a client has been obtained, so it can still
            // cause a server start.
            return action switch
            {
                "goto_definition" => await GotoDefinitionAsync(client, filePath, line, character, ct),
                "find_references" => await FindReferencesAsync(client, filePath, line, character, ct),
                "symbols" => await GetSymbolsAsync(client, filePath, ct),
                _ => ToolResult.Fail($"알 수 없는 액션: {action}. goto_definition | find_references | symbols 중 선택하세요."),
            };
        }
        catch (Exception ex)
        {
            // Exceptions thrown by the client calls inside the handlers become failed results
            // carrying only the exception message.
            return ToolResult.Fail($"LSP 오류: {ex.Message}");
        }
    }

    private async Task<ToolResult> GotoDefinitionAsync(LspClientService client, string filePath,
        int line, int character, CancellationToken ct)
    {
        var loc = await client.GotoDefinitionAsync(filePath, line, character, ct);
        // When no definition is found, the tool returns success with empty text, not a failure.
        if (loc is null) return ToolResult.Ok("");

        // 정의 위치 주변 코드 포함
        var contextCode = ReadCodeContext(loc.FilePath, loc.Line, 3);
        // Shows the location plus three lines either side of it, and passes the definition's file
        // path as the result's second argument.
        return ToolResult.Ok($"정의 위치: {loc}\n\n```\n{contextCode}\n```", loc.FilePath);
    }

    private async Task<ToolResult> FindReferencesAsync(LspClientService client, string filePath,
        int line, int character, CancellationToken ct)
    {
        var locations = await client.FindReferencesAsync(filePath, line, character, ct);
        if (locations.Count == 0) return ToolResult.Ok("");

        var sb = new StringBuilder();
        sb.AppendLine($"총 {locations.Count}개 참조:");
        // Only the first 30 references are listed, while the header keeps the full count. Example:
        // 45 references print 30 entries and then a line noting 15 more.
        foreach (var loc in locations.Take(30))
            sb.AppendLine($"  {loc}");

        if (locations.Count > 30)
            sb.AppendLine($"  ... 외 {locations.Count - 30}개");

        return ToolResult.Ok(sb.ToString());
    }

    private async Task<ToolResult> GetSymbolsAsync(LspClientService client, string filePath, CancellationToken ct)
    {
        var symbols = await client.GetDocumentSymbolsAsync(filePath, ct);
        if (symbols.Count == 0) return ToolResult.Ok("");

        var sb = new StringBuilder();
        sb.AppendLine($"총 {symbols.Count}개 심볼:");
        // Unlike references, symbols are not capped, so every entry returned by the client is
        // printed.
        foreach (var sym in symbols)
            sb.AppendLine($"  {sym}");

        return ToolResult.Ok(sb.ToString());
    }

    private async Task<LspClientService?> GetOrCreateClientAsync(string language, string workFolder, CancellationToken ct)
    {
        // A cached client is reused only while IsConnected. Otherwise a new one is started and, on
        // success, replaces the dictionary entry.
        if (_clients.TryGetValue(language, out var existing) && existing.IsConnected)
            return existing;

        var client = new LspClientService(language);
        var started = await client.StartAsync(workFolder, ct);
        // A failed start is disposed and not cached, so the next call for that language tries to
        // start a server again.
        if (!started)
        {
            client.Dispose();
            return null;
        }

        _clients[language] = client;
        return client;
    }

    /// <summary>파일 확장자 → LSP 언어 식별자.</summary>
    private static string? DetectLanguage(string filePath)
    {
        // Lower-casing makes .CS and .cs both map to csharp. A file without an extension gives an
        // empty string and falls through to null.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // C sources and headers (.c, .h) share the cpp server with C++ files.
        return ext switch
        {
            ".cs" => "csharp",
            ".ts" or ".tsx" => "typescript",
            ".js" or ".jsx" => "javascript",
            ".py" => "python",
            ".cpp" or ".cc" or ".cxx" or ".c" or ".h" or ".hpp" => "cpp",
            ".java" => "java",
            _ => null,
        };
    }

    public void Dispose()
    {
        foreach (var client in _clients.Values)
            client.Dispose();
        // Clearing after disposal means any later call starts fresh clients instead of reusing
        // disposed ones.
        _clients.Clear();
    }

    /// <summary>정의 위치 주변 코드를 읽습니다 (±contextLines 줄).</summary>
    private static string ReadCodeContext(string filePath, int targetLine, int contextLines)
    {
        try
        {
            var lines = File.ReadAllLines(filePath);
            // The window is clamped to the file. With targetLine 1 and contextLines 3, start is 0
            // and end is the smaller of the last index and 4.
            int start = Math.Max(0, targetLine - contextLines);
            int end = Math.Min(lines.Length - 1, targetLine + contextLines);

            var sb = new StringBuilder();
            for (int i = start; i <= end; i++)
            {
                var marker = i == targetLine ? ">>>" : "   ";
                // Printed numbers are 1-based while targetLine is 0-based, so target 9 prints as "
                // 10". The target gets a >>> marker, other lines three spaces, and numbers are
                // right-aligned to width 4.
                sb.AppendLine($"{marker} {i + 1,4}: {lines[i]}");
            }

            return sb.ToString().TrimEnd();
        }
        catch
        {
            // Any failure while reading or formatting yields this placeholder, so the definition
            // location is still returned.
            return "(코드를 읽을 수 없습니다)";
        }
    }
}
