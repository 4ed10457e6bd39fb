/*
 * Lets the agent read, append to or overwrite an AX.md guideline file, and inspect rule files
 * under .ax/rules. ExecuteAsync reads every argument as a string, resolves the AX.md path by
 * searching upward from the work folder, and dispatches on action. Writes go through the context's
 * permission check, and a refusal yields an empty Ok result. Rule listing and lookup are delegated
 * to ProjectRulesService.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// AX.md 개발 지침 관리 도구 — 프로젝트 루트의 AX.md 파일에 규칙/지침을 읽고 추가합니다.
/// 사용자가 '개발 지침에 추가해줘', '이 규칙을 저장해줘' 등을 요청할 때 사용합니다.
/// </summary>
public class ProjectRuleTool : IAgentTool
{
    public string Name => "project_rules";
    public string Description => """
        프로젝트 개발 지침(AX.md) 및 규칙(.ax/rules/)을 관리합니다.
        - read: 현재 AX.md 내용을 읽습니다
        - append: 새 규칙/지침을 AX.md에 추가합니다 (사용자 승인 필요)
        - write: AX.md를 새 내용으로 덮어씁니다 (사용자 승인 필요)
        - list_rules: .ax/rules/ 디렉토리의 프로젝트 규칙 파일 목록을 조회합니다
        - read_rule: .ax/rules/ 디렉토리의 특정 규칙 파일을 읽습니다
        사용자가 '개발 지침에 추가해', '규칙을 저장해', 'AX.md에 기록해' 등을 요청하면 이 도구를 사용하세요.
        """;

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new ToolProperty
            {
                Type = "string",
                Description = "read (AX.md 읽기), append (추가), write (전체 덮어쓰기), list_rules (.ax/rules/ 목록), read_rule (규칙 파일 읽기)",
                Enum = ["read", "append", "write", "list_rules", "read_rule"],
            },
            ["rule_name"] = new ToolProperty
            {
                Type = "string",
                Description = "read_rule 시 읽을 규칙 파일 이름 (확장자 제외). 예: 'coding-conventions'",
            },
            ["content"] = new ToolProperty
            {
                Type = "string",
                Description = "append/write 시 저장할 내용. 마크다운 형식을 권장합니다.",
            },
            ["section"] = new ToolProperty
            {
                Type = "string",
                Description = "append 시 섹션 제목. 예: '코딩 컨벤션', '빌드 규칙'. 비어있으면 파일 끝에 추가.",
            },
        },
        Required = ["action"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // Absent or null arguments become empty strings, so a missing action falls through to the
        // unsupported-action error.
        var action  = args.TryGetProperty("action",    out var a)  ? a.GetString()  ?? "" : "";
        var content = args.TryGetProperty("content",   out var c)  ? c.GetString()  ?? "" : "";
        var section = args.TryGetProperty("section",   out var s)  ? s.GetString()  ?? "" : "";
        var ruleName = args.TryGetProperty("rule_name",out var rn) ? rn.GetString() ?? "" : "";

        // Every action, including the rule ones, needs a work folder.
        if (string.IsNullOrEmpty(context.WorkFolder))
            return ToolResult.Fail("작업 폴더가 설정되어 있지 않습니다.");

        // AX.md 위치: 작업 폴더 → 상위 폴더 순으로 탐색
        var axMdPath = FindAxMd(context.WorkFolder) ?? Path.Combine(context.WorkFolder, "AX.md");

        return action switch
        {
            "read"       => ReadAxMd(axMdPath),
            "append"     => await AppendAxMdAsync(axMdPath, content, section, context),
            "write"      => await WriteAxMdAsync(axMdPath, content, context),
            "list_rules" => ListRules(context.WorkFolder),
            "read_rule"  => ReadRule(context.WorkFolder, ruleName),
            _            => ToolResult.Fail($"지원하지 않는 action: {action}. read, append, write, list_rules, read_rule 중 선택하세요."),
        };
    }

    private static ToolResult ReadAxMd(string path)
    {
        // A missing file is a success with a hint, not a failure, so the agent can go on to create
        // it.
        if (!File.Exists(path))
            return ToolResult.Ok("AX.md 파일이 없습니다.\n경로: " + path + "\n\n새로 생성하려면 append 또는 write 액션을 사용하세요.");

        try
        {
            var existing = File.ReadAllText(path, Encoding.UTF8);
            // A blank file gives an empty success text rather than the labeled header.
            if (string.IsNullOrWhiteSpace(existing))
                return ToolResult.Ok("");
            return ToolResult.Ok($"[AX.md 내용 ({existing.Length}자)]\n\n{existing}");
        }
        catch (Exception ex)
        {
            return ToolResult.Fail("AX.md 읽기 실패: " + ex.Message);
        }
    }

    private static async Task<ToolResult> AppendAxMdAsync(
        string path, string content, string section, AgentContext context)
    {
        // Blank content is rejected before the user is asked.
        if (string.IsNullOrWhiteSpace(content))
            return ToolResult.Fail("추가할 content가 필요합니다.");

        // The prompt shows at most 200 characters: a 500-character rule is previewed as its first
        // 200 plus "...".
        var desc = $"AX.md에 개발 지침을 추가합니다:\n{(content.Length > 200 ? content[..200] + "..." : content)}";
        if (!await context.CheckWritePermissionAsync("project_rules", desc))
            return ToolResult.Ok(""); // 사용자 거부 — 표시 없음

        try
        {
            // The whole file is read, extended in memory and written back in one call.
            var sb = new StringBuilder();

            // 기존 파일 읽기
            if (File.Exists(path))
                sb.Append(File.ReadAllText(path, Encoding.UTF8));

            // 기존 내용 끝에 빈 줄 추가
            if (sb.Length > 0 && !sb.ToString().EndsWith('\n'))
                sb.AppendLine();
            // Example: existing "abc" with no final newline becomes "abc", then a line break, then
            // this blank line before the section. A missing or empty file starts with just this
            // blank line.
            sb.AppendLine();

            // 섹션 제목 (있으면)
            if (!string.IsNullOrEmpty(section))
                sb.AppendLine($"## {section}");

            // Only the stored copy is trimmed; the success message echoes the untrimmed content
            // and its length.
            sb.AppendLine(content.Trim());

            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return ToolResult.Ok($"AX.md에 개발 지침이 추가되었습니다.\n경로: {path}\n추가된 내용 ({content.Length}자):\n{content}", filePath: path);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail("AX.md 쓰기 실패: " + ex.Message);
        }
    }

    private static async Task<ToolResult> WriteAxMdAsync(
        string path, string content, AgentContext context)
    {
        // Rejecting blank content means write can never empty the file.
        if (string.IsNullOrWhiteSpace(content))
            return ToolResult.Fail("저장할 content가 필요합니다.");

        var desc = $"AX.md를 전체 덮어씁니다 ({content.Length}자):\n{(content.Length > 200 ? content[..200] + "..." : content)}";
        if (!await context.CheckWritePermissionAsync("project_rules", desc))
            return ToolResult.Ok("");

        try
        {
            // This replaces the file outright, creating it if absent. I/O errors such as a missing
            // directory come back as Fail.
            File.WriteAllText(path, content, Encoding.UTF8);
            return ToolResult.Ok($"AX.md가 저장되었습니다.\n경로: {path}\n내용 ({content.Length}자)", filePath: path);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail("AX.md 쓰기 실패: " + ex.Message);
        }
    }

    /// <summary>.ax/rules/ 디렉토리의 프로젝트 규칙 파일 목록을 반환합니다.</summary>
    private static ToolResult ListRules(string workFolder)
    {
        // LoadRules already drops files that are empty or have a blank body, so such files do not
        // count here.
        var rules = ProjectRulesService.LoadRules(workFolder);
        if (rules.Count == 0)
        {
            var rulesDir = ProjectRulesService.FindRulesDirectory(workFolder);
            // The hint names the rules directory if one was found but yielded no rules. Otherwise
            // it names the default .ax/rules under the work folder.
            var hint = rulesDir ?? Path.Combine(workFolder, ".ax", "rules");
            return ToolResult.Ok($"프로젝트 규칙이 없습니다.\n규칙 파일을 추가하려면 {hint} 디렉토리에 .md 파일을 생성하세요.\n\n예시 규칙 파일 형식:\n---\nname: 코딩 컨벤션\ndescription: C# 코딩 규칙\napplies-to: \"*.cs\"\nwhen: always\n---\n\n규칙 내용...");
        }

        var sb = new StringBuilder();
        sb.AppendLine($"[프로젝트 규칙 {rules.Count}개]\n");
        foreach (var r in rules)
        {
            sb.AppendLine($"  • {r.Name}");
            if (!string.IsNullOrEmpty(r.Description)) sb.AppendLine($"    설명: {r.Description}");
            if (!string.IsNullOrEmpty(r.AppliesTo)) sb.AppendLine($"    적용 대상: {r.AppliesTo}");
            // When defaults to "always" if the front matter omits it.
            sb.AppendLine($"    적용 시점: {r.When}");
            sb.AppendLine($"    파일: {r.FilePath}");
            sb.AppendLine();
        }
        return ToolResult.Ok(sb.ToString());
    }

    /// <summary>.ax/rules/ 디렉토리의 특정 규칙 파일을 읽습니다.</summary>
    private static ToolResult ReadRule(string workFolder, string ruleName)
    {
        if (string.IsNullOrWhiteSpace(ruleName))
            return ToolResult.Fail("rule_name 파라미터가 필요합니다.");

        var rules = ProjectRulesService.LoadRules(workFolder);
        // A rule matches by its front-matter name or its file name without extension, ignoring
        // case, so "coding-conventions" finds coding-conventions.md whatever its name says. The
        // first match in directory order wins.
        var rule = rules.FirstOrDefault(r =>
            r.Name.Equals(ruleName, StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileNameWithoutExtension(r.FilePath).Equals(ruleName, StringComparison.OrdinalIgnoreCase));

        if (rule == null)
            return ToolResult.Fail($"규칙 '{ruleName}'을(를) 찾을 수 없습니다. list_rules로 목록을 확인하세요.");

        var sb = new StringBuilder();
        sb.AppendLine($"[규칙: {rule.Name}]");
        if (!string.IsNullOrEmpty(rule.Description)) sb.AppendLine($"설명: {rule.Description}");
        if (!string.IsNullOrEmpty(rule.AppliesTo)) sb.AppendLine($"적용 대상: {rule.AppliesTo}");
        sb.AppendLine($"적용 시점: {rule.When}");
        sb.AppendLine($"파일: {rule.FilePath}");
        sb.AppendLine();
        // The body is everything after the front matter, untrimmed.
        sb.AppendLine(rule.Body);
        return ToolResult.Ok(sb.ToString(), filePath: rule.FilePath);
    }

    /// <summary>
    /// Checks the work folder and at most two ancestors, in that order, and returns the first AX.md
    /// found. The loop stops early at a root, where GetParent gives null.
    /// </summary>
    private static string? FindAxMd(string workFolder)
    {
        // 작업 폴더 → 상위 2레벨 탐색
        var dir = workFolder;
        for (int i = 0; i < 3; i++)
        {
            if (string.IsNullOrEmpty(dir)) break;
            var candidate = Path.Combine(dir, "AX.md");
            if (File.Exists(candidate)) return candidate;
            dir = Directory.GetParent(dir)?.FullName;
        }
        return null;
    }
}
