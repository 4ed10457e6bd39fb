/*
 * Turns agent tool events into presentation records, lets the agent search its own tool list, and
 * stores worktree state in a JSON file under a root directory. Resolve reads an event's summary
 * text, success flag and type, and sorts the tool name into a kind with ResolveKind. It then takes
 * the label, description and follow-up text for that kind from the Build* switches. ToolSearchTool
 * scores each tool from its provider against a query and lists the best matches.
 * WorktreeStateStore finds, reads and writes .ax/worktree_state.json. ResolveRoot and Load fall
 * back to defaults instead of throwing, while Save lets I/O errors reach the caller.
 */
using System.Text;

namespace TortaRio.Services.Agent;

internal static class ToolResultPresentationCatalog
{
    /// <summary>
    /// Checks run in a fixed order and the first match wins, so summary keywords outrank the
    /// Success flag. A successful event whose summary contains 일부 (partial) is shown as partial. A
    /// failed event whose summary contains 취소 (cancel) is shown as a cancellation, not an error.
    /// </summary>
    public static ToolResultPresentation Resolve(AgentEvent evt, string fallbackLabel)
    {
        // A null summary or tool name becomes an empty string. That matches no keyword and
        // classifies as the generic kind.
        var summary = (evt.Summary ?? string.Empty).Trim();
        var tool = (evt.ToolName ?? string.Empty).Trim().ToLowerInvariant();
        // A blank fallback label becomes 도구 결과 (tool result). Only the generic kind's labels use
        // it.
        var label = string.IsNullOrWhiteSpace(fallbackLabel) ? "도구 결과" : fallbackLabel;
        var kind = ResolveKind(tool);

        // A StopRequested event triggers this branch whatever its summary says. The kind here is
        // the fixed "cancel", not the resolved tool kind.
        if (summary.Contains("취소", StringComparison.OrdinalIgnoreCase) ||
            summary.Contains("중단", StringComparison.OrdinalIgnoreCase) ||
            evt.Type == AgentEventType.StopRequested)
        {
            return new ToolResultPresentation(
                "cancel",
                "\uE711",
                $"{label} 취소",
                "요청이 중단되어 결과가 취소되었습니다.",
                "필요하면 같은 요청을 다시 실행할 수 있습니다.",
                "#F8FAFC",
                "#475569",
                "cancel",
                false);
        }

        // Rejection is checked before the approval and partial checks. A summary that mentions
        // both rejection and partial completion is therefore reported as a rejection, with the
        // fixed kind "reject".
        if (summary.Contains("거부", StringComparison.OrdinalIgnoreCase) ||
            summary.Contains("반려", StringComparison.OrdinalIgnoreCase) ||
            summary.Contains("권한 거부", StringComparison.OrdinalIgnoreCase))
        {
            return new ToolResultPresentation(
                "reject",
                "\uE783",
                $"{label} 거부",
                "권한이 거부되어 작업이 중단되었습니다.",
                "권한 모드를 바꾸거나 다시 확인하면 이어서 진행할 수 있습니다.",
                "#FEF2F2",
                "#DC2626",
                "reject",
                true);
        }

        // Approval or confirmation summaries keep the resolved kind, so the tool category still
        // reaches the presentation.
        if (summary.Contains("승인 필요", StringComparison.OrdinalIgnoreCase) ||
            summary.Contains("확인 필요", StringComparison.OrdinalIgnoreCase))
        {
            return new ToolResultPresentation(
                kind,
                "\uE8D7",
                $"{label} 승인 필요",
                "다음 단계로 진행하려면 사용자 승인이나 확인이 필요합니다.",
                "승인 후 같은 작업 흐름이 이어집니다.",
                "#FFF7ED",
                "#C2410C",
                "approval_required",
                true);
        }

        if (summary.Contains("부분", StringComparison.OrdinalIgnoreCase) ||
            summary.Contains("일부", StringComparison.OrdinalIgnoreCase))
        {
            return new ToolResultPresentation(
                kind,
                "\uE7BA",
                $"{label} 부분 완료",
                "일부 단계만 완료되어 후속 확인이나 재시도가 필요할 수 있습니다.",
                "후속 단계와 파일 결과를 확인해 주세요.",
                "#FFFBEA",
                "#A16207",
                "partial",
                true);
        }

        // Reached only when no summary keyword matched. Either an unsuccessful event or an
        // Error-type event selects the kind-specific failure texts.
        if (!evt.Success || evt.Type == AgentEventType.Error)
        {
            return new ToolResultPresentation(
                kind,
                "\uE783",
                BuildFailureLabel(kind, label),
                BuildFailureDescription(kind),
                BuildFailureFollowUp(kind),
                "#FEF2F2",
                "#DC2626",
                "error",
                true);
        }

        // An event that is successful, not an error and matches no keyword gets the kind-specific
        // success texts.
        return new ToolResultPresentation(
            kind,
            "\uE73E",
            BuildSuccessLabel(kind, label),
            BuildSuccessDescription(kind),
            BuildSuccessFollowUp(kind),
            "#ECFDF5",
            "#16A34A",
            "success",
            false);
    }

    /// <summary>
    /// The order of the tests decides overlapping names, because each test is a substring match on
    /// the trimmed, lowercased name. file_edit and file_write come before the plain "file" test, so
    /// "file_read" gives "filesystem". mcp comes before "ask", so "mcp_ask" gives "mcp". Only the
    /// listed *_create names need an exact match. An empty name falls through to "generic".
    /// </summary>
    private static string ResolveKind(string tool)
    {
        if (tool.Contains("file_edit")) return "file_edit";
        if (tool.Contains("file_write")) return "file_write";
        if (tool.Contains("file_read") || tool.Contains("glob") || tool.Contains("grep") || tool.Contains("folder_map") || tool.Contains("multi_read")) return "filesystem";
        if (tool.Contains("file")) return "file";
        // Build/test is tested before git, so "git_test" resolves to "build_test".
        if (tool.Contains("build") || tool.Contains("test")) return "build_test";
        if (tool.Contains("git") || tool.Contains("diff")) return "git";
        if (tool is "html_create" or "docx_create" or "xlsx_create" or "pptx_create" or "excel_create" or "csv_create" or "markdown_create" or "md_create" or "script_create") return "document";
        if (tool.Contains("document") || tool.Contains("format") || tool.Contains("template")) return "document";
        if (tool.Contains("skill")) return "skill";
        if (tool.Contains("mcp")) return "mcp";
        if (tool.Contains("ask")) return "question";
        if (tool.Contains("web") || tool.Contains("fetch") || tool.Contains("http")) return "web";
        if (tool.Contains("process") || tool.Contains("bash") || tool.Contains("powershell")) return "command";
        return "generic";
    }

    /// <summary>
    /// Only the generic kind reaches the default arm. That arm reuses the caller's label unchanged.
    /// </summary>
    private static string BuildSuccessLabel(string kind, string baseLabel)
        => kind switch
        {
            "file_edit" => "파일 수정 완료",
            "file_write" => "파일 쓰기 완료",
            "filesystem" => "파일 탐색 완료",
            "file" => "파일 작업 완료",
            "build_test" => "빌드/테스트 완료",
            "git" => "Git 작업 완료",
            "document" => "문서 작업 완료",
            "skill" => "스킬 실행 완료",
            "mcp" => "MCP 도구 완료",
            "question" => "질문 요청 완료",
            "web" => "웹 요청 완료",
            "command" => "명령 실행 완료",
            _ => baseLabel
        };

    /// <summary>
    /// Generic failures append 실패 (failed) to the base label, so the default label becomes 도구 결과
    /// 실패.
    /// </summary>
    private static string BuildFailureLabel(string kind, string baseLabel)
        => kind switch
        {
            "file_edit" => "파일 수정 실패",
            "file_write" => "파일 쓰기 실패",
            "filesystem" => "파일 탐색 실패",
            "file" => "파일 작업 실패",
            "build_test" => "빌드/테스트 실패",
            "git" => "Git 작업 실패",
            "document" => "문서 작업 실패",
            "skill" => "스킬 실행 실패",
            "mcp" => "MCP 도구 실패",
            "question" => "질문 요청 실패",
            "web" => "웹 요청 실패",
            "command" => "명령 실행 실패",
            _ => baseLabel + " 실패"
        };

    private static string BuildSuccessDescription(string kind)
        => kind switch
        {
            "file_edit" => "파일 수정 결과가 정상적으로 반영되었습니다.",
            "file_write" => "새 파일 생성이나 쓰기 작업이 완료되었습니다.",
            "filesystem" => "질문과 관련된 파일과 구조 정보를 찾았습니다.",
            "file" => "파일 관련 작업이 정상적으로 끝났습니다.",
            "build_test" => "빌드나 테스트 단계가 정상적으로 끝났습니다.",
            "git" => "저장소 상태 확인 또는 변경 작업이 완료되었습니다.",
            "document" => "문서 산출물 생성 또는 조립이 완료되었습니다.",
            "skill" => "선택한 스킬이 정상적으로 실행되었습니다.",
            "mcp" => "등록된 MCP 도구 호출이 완료되었습니다.",
            "question" => "사용자 응답을 받아 다음 단계로 이어갈 수 있습니다.",
            "web" => "필요한 웹 정보 조회가 완료되었습니다.",
            "command" => "명령 실행이 완료되어 결과를 확인할 수 있습니다.",
            _ => "요청한 작업이 정상적으로 완료되었습니다."
        };

    private static string BuildFailureDescription(string kind)
        => kind switch
        {
            "file_edit" => "파일 변경 과정에서 문제가 발생했습니다.",
            "file_write" => "파일 생성 또는 쓰기 과정에서 문제가 발생했습니다.",
            "filesystem" => "파일이나 폴더를 확인하는 과정에서 문제가 발생했습니다.",
            "file" => "파일 처리 중 문제가 발생했습니다.",
            "build_test" => "빌드 또는 테스트 단계에서 실패가 발생했습니다.",
            "git" => "Git 작업 중 오류가 발생했습니다.",
            "document" => "문서 생성 또는 조합 과정이 실패했습니다.",
            "skill" => "스킬 실행 중 문제가 발생했습니다.",
            "mcp" => "MCP 도구 호출 중 문제가 발생했습니다.",
            "question" => "사용자 질문/응답 처리 단계에서 문제가 발생했습니다.",
            "web" => "웹 요청 처리에 실패했습니다.",
            "command" => "명령 실행 중 오류가 발생했습니다.",
            _ => "작업 처리 중 오류가 발생했습니다."
        };

    /// <summary>
    /// Only file edits and writes, build/test, git, document and skill get specific success
    /// follow-ups. Every other kind shares the default sentence.
    /// </summary>
    private static string BuildSuccessFollowUp(string kind)
        => kind switch
        {
            "file_edit" or "file_write" => "변경 내용은 preview나 diff에서 다시 확인할 수 있습니다.",
            "build_test" => "출력 로그와 후속 수정 필요 여부를 확인해 주세요.",
            "git" => "브랜치와 변경 수치를 이어서 확인해 주세요.",
            "document" => "생성된 산출물 경로를 열어 결과를 확인해 주세요.",
            "skill" => "같은 스킬을 다른 입력으로 이어서 실행할 수 있습니다.",
            _ => "필요하면 다음 요청으로 이어서 작업할 수 있습니다."
        };

    /// <summary>
    /// Unlike the success follow-ups, web and mcp get their own failure hints here. filesystem,
    /// file, question, command and generic share the default.
    /// </summary>
    private static string BuildFailureFollowUp(string kind)
        => kind switch
        {
            "file_edit" or "file_write" => "대상 파일 경로와 권한, diff 결과를 다시 확인해 주세요.",
            "build_test" => "실패 로그와 컴파일/테스트 오류 메시지를 먼저 확인해 주세요.",
            "git" => "브랜치 상태와 충돌 여부를 다시 확인해 주세요.",
            "document" => "입력 데이터, 출력 형식, 대상 위치를 다시 확인해 주세요.",
            "skill" => "사용 도구와 스킬 요구사항을 다시 확인해 주세요.",
            "web" => "연결 상태와 요청 URL을 다시 확인해 주세요.",
            "mcp" => "MCP 서버 연결 상태와 도구 등록 상태를 다시 확인해 주세요.",
            _ => "같은 요청을 다시 시도하기 전에 원인 메시지를 먼저 확인해 주세요."
        };
}

public sealed class ToolSearchTool : IAgentTool
{
    /// <summary>
    /// Invoked on every execution, so a search covers whatever tool set the provider returns at
    /// that moment.
    /// </summary>
    private readonly Func<IReadOnlyCollection<IAgentTool>> _toolProvider;

    public ToolSearchTool(Func<IReadOnlyCollection<IAgentTool>> toolProvider)
    {
        _toolProvider = toolProvider;
    }

    public string Name => "tool_search";
    public string Description => "Search available tools by name or description and return ranked matches.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["query"] = new() { Type = "string", Description = "Search query." },
            ["limit"] = new() { Type = "integer", Description = "Max results (default 10, max 30)." },
            ["include_description"] = new() { Type = "boolean", Description = "Include descriptions in output." },
        },
        Required = ["query"],
    };

    public Task<ToolResult> ExecuteAsync(System.Text.Json.JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // A missing or non-string query becomes an empty string and is rejected on the next check.
        var query = args.SafeTryGetProperty("query", out var qProp)
            ? (qProp.SafeGetString() ?? "").Trim()
            : "";
        if (string.IsNullOrWhiteSpace(query))
            return Task.FromResult(ToolResult.Fail("query is required."));

        // limit must be a JSON number that fits in Int32, otherwise 10 is used. Valid values are
        // clamped to 1..30, so 0 becomes 1 and 50 becomes 30. A string such as "5" also falls back
        // to 10.
        var limit = args.SafeTryGetProperty("limit", out var lProp)
                    && lProp.ValueKind == System.Text.Json.JsonValueKind.Number
                    && lProp.TryGetInt32(out var lValue)
            ? Math.Clamp(lValue, 1, 30)
            : 10;
        // Only a JSON true literal turns descriptions on. A string "true", false, or a missing
        // flag leaves them off.
        var includeDescription = args.SafeTryGetProperty("include_description", out var dProp)
                                 && dProp.ValueKind == System.Text.Json.JsonValueKind.True;

        // Splitting on space, hyphen, underscore and comma lets "read-file" or "read file" match a
        // name like "file_read" token by token.
        var queryTokens = query
            .Split(new[] { ' ', '-', '_', ',' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.ToLowerInvariant())
            .ToArray();

        // Tools scoring zero are dropped. Ties are ordered by name, ignoring case, so output order
        // is stable for equal scores before the limit is applied.
        var ranked = _toolProvider()
            .Select(t => new { Tool = t, Score = Score(t, query.ToLowerInvariant(), queryTokens) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Tool.Name, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();

        if (ranked.Count == 0)
            return Task.FromResult(ToolResult.Ok("No matching tools."));

        var sb = new System.Text.StringBuilder();
        // The header count is the number of matches after the limit, not the total number of tools
        // that scored above zero.
        sb.AppendLine($"tool matches: {ranked.Count}");
        foreach (var item in ranked)
        {
            if (includeDescription)
                sb.AppendLine($"- {item.Tool.Name}: {item.Tool.Description}");
            else
                sb.AppendLine($"- {item.Tool.Name}");
        }

        return Task.FromResult(ToolResult.Ok(sb.ToString()));
    }

    /// <summary>
    /// The whole query and each token are matched separately, so one word can score twice. Example:
    /// query "grep" against a tool named "grep" gives 1000 (exact) + 300 (name contains query) +
    /// 120 (token in name) = 1420, plus 100 + 35 if the description also contains "grep". Query
    /// "file read" against "file_read" scores only the token matches: 120 + 120 in the name.
    /// </summary>
    private static int Score(IAgentTool tool, string query, string[] queryTokens)
    {
        var name = tool.Name.ToLowerInvariant();
        var desc = tool.Description.ToLowerInvariant();
        var score = 0;
        if (name == query) score += 1000;
        if (name.Contains(query, StringComparison.Ordinal)) score += 300;
        if (desc.Contains(query, StringComparison.Ordinal)) score += 100;
        foreach (var token in queryTokens)
        {
            if (name.Contains(token, StringComparison.Ordinal)) score += 120;
            if (desc.Contains(token, StringComparison.Ordinal)) score += 35;
        }
        return score;
    }
}

internal static class WorktreeStateStore
{
    /// <summary>
    /// The path is relative to a root, so GetPath places the file in an .ax folder directly under
    /// whichever directory is passed.
    /// </summary>
    private const string StateRelativePath = ".ax/worktree_state.json";

    private static string GetPath(string root) => Path.Combine(root, StateRelativePath);

    /// <summary>
    /// Walks from the full form of current toward the filesystem root and stops at the first
    /// directory holding the state file. If that file's Root points to an existing directory, that
    /// directory is returned. Otherwise the directory holding the file is returned.
    /// </summary>
    internal static string ResolveRoot(string current)
    {
        try
        {
            var dir = new DirectoryInfo(Path.GetFullPath(current));
            while (dir != null)
            {
                var candidate = dir.FullName;
                var statePath = GetPath(candidate);
                if (File.Exists(statePath))
                {
                    // If the file cannot be read, Load returns a state whose Root is candidate.
                    // The Root check then yields candidate itself.
                    var state = Load(candidate);
                    if (!string.IsNullOrWhiteSpace(state.Root))
                    {
                        var resolved = Path.GetFullPath(state.Root);
                        if (Directory.Exists(resolved))
                            return resolved;
                    }
                    return candidate;
                }
                dir = dir.Parent;
            }
        }
        catch
        {
        }

        // Reached when no ancestor has a state file or when any exception is swallowed above. In
        // both cases the result is the full form of the starting path.
        return Path.GetFullPath(current);
    }

    /// <summary>
    /// Never throws for a missing, unreadable or malformed file. Each of those cases yields a fresh
    /// state with Root and Active both set to the given root.
    /// </summary>
    internal static WorktreeState Load(string root)
    {
        var path = GetPath(root);
        if (!File.Exists(path))
            return new WorktreeState { Root = root, Active = root, UpdatedAt = DateTime.Now };

        try
        {
            var json = TextFileCodec.ReadAllText(path).Text;
            var state = System.Text.Json.JsonSerializer.Deserialize<WorktreeState>(json);
            // Deserializing the JSON literal null yields a null object. That case gets the same
            // default state as a missing file.
            if (state == null)
                state = new WorktreeState { Root = root, Active = root, UpdatedAt = DateTime.Now };
            return state;
        }
        catch
        {
            return new WorktreeState { Root = root, Active = root, UpdatedAt = DateTime.Now };
        }
    }

    /// <summary>
    /// Writes to the state file under root, creating the .ax directory when needed. Unlike Load,
    /// any I/O or serialization error propagates to the caller.
    /// </summary>
    internal static void Save(string root, WorktreeState state)
    {
        var path = GetPath(root);
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // The caller's object is changed in place: Root is overwritten with the root argument and
        // UpdatedAt with the current local time.
        state.Root = root;
        state.UpdatedAt = DateTime.Now;
        var json = System.Text.Json.JsonSerializer.Serialize(state, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
        });
        // The indented JSON replaces any existing file content, using the codec's Utf8NoBom
        // encoding.
        File.WriteAllText(path, json, TextFileCodec.Utf8NoBom);
    }

    /// <summary>
    /// The JSON property names root, active and updatedAt are fixed by attributes. Renaming the C#
    /// properties therefore does not change the file format Load reads.
    /// </summary>
    internal sealed class WorktreeState
    {
        [System.Text.Json.Serialization.JsonPropertyName("root")]
        public string Root { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("active")]
        public string Active { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("updatedAt")]
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
    }
}
