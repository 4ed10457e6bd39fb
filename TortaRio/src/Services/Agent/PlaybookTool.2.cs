using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 실행 플레이북 저장/조회/삭제 도구.
/// 성공적인 작업 흐름을 플레이북으로 저장하여 향후 재사용.
/// 저장 경로: {작업 폴더}/.ax/playbooks/{id}_{name}.json
/// </summary>
public class PlaybookTool : IAgentTool
{
    public string Name => "playbook";
    public string Description =>
        "Save, list, describe, or delete execution playbooks. A playbook captures a successful task workflow for reuse.\n" +
        "- action=\"save\": Save a new playbook (name, description, steps required)\n" +
        "- action=\"list\": List all saved playbooks\n" +
        "- action=\"describe\": Show full playbook details (id required)\n" +
        "- action=\"delete\": Delete a playbook (id required)";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new() { Type = "string", Description = "save | list | describe | delete", Enum = ["save", "list", "describe", "delete"] },
            ["name"] = new() { Type = "string", Description = "Playbook name (for save)" },
            ["description"] = new() { Type = "string", Description = "What this playbook does (for save)" },
            ["steps"] = new()
            {
                Type = "array",
                Description = "List of step descriptions (for save)",
                Items = new() { Type = "string", Description = "Step description" },
            },
            ["tools_used"] = new()
            {
                Type = "array",
                Description = "List of tool names used in this workflow (for save)",
                Items = new() { Type = "string", Description = "Tool name" },
            },
            ["id"] = new() { Type = "integer", Description = "Playbook ID (for describe/delete)" },
        },
        Required = ["action"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (!args.TryGetProperty("action", out var actionProp))
            return ToolResult.Fail("action이 필요합니다.");

        var action = actionProp.GetString() ?? "";
        if (string.IsNullOrEmpty(context.WorkFolder))
            return ToolResult.Fail("작업 폴더가 설정되지 않았습니다.");

        var playbookDir = Path.Combine(context.WorkFolder, ".ax", "playbooks");

        return action switch
        {
            "save" => await SavePlaybook(args, playbookDir, ct),
            "list" => ListPlaybooks(playbookDir),
            "describe" => await DescribePlaybook(args, playbookDir, ct),
            "delete" => DeletePlaybook(args, playbookDir),
            _ => ToolResult.Fail($"알 수 없는 액션: {action}. save | list | describe | delete 중 선택하세요."),
        };
    }

    private static async Task<ToolResult> SavePlaybook(JsonElement args, string playbookDir, CancellationToken ct)
    {
        var name = args.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        var description = args.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "";

        if (string.IsNullOrWhiteSpace(name))
            return ToolResult.Fail("플레이북 name이 필요합니다.");
        if (string.IsNullOrWhiteSpace(description))
            return ToolResult.Fail("플레이북 description이 필요합니다.");

        // Parse steps
        var steps = new List<string>();
        if (args.TryGetProperty("steps", out var stepsEl) && stepsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var step in stepsEl.EnumerateArray())
            {
                var s = step.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                    steps.Add(s);
            }
        }
        if (steps.Count == 0)
            return ToolResult.Fail("최소 1개 이상의 step이 필요합니다.");

        // Parse tools_used
        var toolsUsed = new List<string>();
        if (args.TryGetProperty("tools_used", out var toolsEl) && toolsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var tool in toolsEl.EnumerateArray())
            {
                var t = tool.GetString();
                if (!string.IsNullOrWhiteSpace(t))
                    toolsUsed.Add(t);
            }
        }

        try
        {
            Directory.CreateDirectory(playbookDir);

            // 기존 플레이북 수로 ID 결정
            var nextId = GetNextId(playbookDir);
            var safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
            var fileName = $"{nextId}_{safeName}.json";
            var filePath = Path.Combine(playbookDir, fileName);

            var record = new PlaybookData
            {
                Id = nextId,
                Name = name,
                Description = description,
                Steps = steps,
                ToolsUsed = toolsUsed,
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };

            var json = JsonSerializer.Serialize(record, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });

            await File.WriteAllTextAsync(filePath, json, ct);

            return ToolResult.Ok($"플레이북 저장 완료: [{nextId}] {name}\n단계 수: {steps.Count}, 사용 도구: {toolsUsed.Count}개");
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"플레이북 저장 오류: {ex.Message}");
        }
    }

    private static ToolResult ListPlaybooks(string playbookDir)
    {
        if (!Directory.Exists(playbookDir))
            return ToolResult.Ok("");

        var files = Directory.GetFiles(playbookDir, "*.json")
            .OrderBy(f => f)
            .ToList();

        if (files.Count == 0)
            return ToolResult.Ok("");

        var sb = new StringBuilder();
        sb.AppendLine($"플레이북 {files.Count}개:");

        foreach (var file in files)
        {
            try
            {
                var json = File.ReadAllText(file);
                var record = JsonSerializer.Deserialize<PlaybookData>(json);
                if (record == null) continue;
                sb.AppendLine($"  [{record.Id}] {record.Name} — {record.Description} ({record.Steps.Count}단계, {record.CreatedAt})");
            }
            catch
            {
                sb.AppendLine($"  [?] {Path.GetFileName(file)} — 파싱 오류");
            }
        }

        return ToolResult.Ok(sb.ToString());
    }

    private static async Task<ToolResult> DescribePlaybook(JsonElement args, string playbookDir, CancellationToken ct)
    {
        if (!args.TryGetProperty("id", out var idProp))
            return ToolResult.Fail("플레이북 id가 필요합니다.");

        var id = idProp.ValueKind == JsonValueKind.Number
            ? idProp.GetInt32()
            : int.TryParse(idProp.GetString(), out var parsed) ? parsed : -1;

        var playbook = await FindPlaybookById(playbookDir, id, ct);
        if (playbook == null)
            return ToolResult.Fail($"ID {id}의 플레이북을 찾을 수 없습니다.");

        var sb = new StringBuilder();
        sb.AppendLine($"플레이북: {playbook.Name} (ID: {playbook.Id})");
        sb.AppendLine($"설명: {playbook.Description}");
        sb.AppendLine($"생성일: {playbook.CreatedAt}");
        sb.AppendLine();
        sb.AppendLine("단계:");
        for (int i = 0; i < playbook.Steps.Count; i++)
            sb.AppendLine($"  {i + 1}. {playbook.Steps[i]}");

        if (playbook.ToolsUsed.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"사용 도구: {string.Join(", ", playbook.ToolsUsed)}");
        }

        return ToolResult.Ok(sb.ToString());
    }

    private static ToolResult DeletePlaybook(JsonElement args, string playbookDir)
    {
        if (!args.TryGetProperty("id", out var idProp))
            return ToolResult.Fail("삭제할 플레이북 id가 필요합니다.");

        var id = idProp.ValueKind == JsonValueKind.Number
            ? idProp.GetInt32()
            : int.TryParse(idProp.GetString(), out var parsed) ? parsed : -1;

        if (!Directory.Exists(playbookDir))
            return ToolResult.Fail("저장된 플레이북이 없습니다.");

        // ID로 파일 찾기
        var files = Directory.GetFiles(playbookDir, $"{id}_*.json");
        if (files.Length == 0)
        {
            // 모든 파일 검색
            foreach (var f in Directory.GetFiles(playbookDir, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(f);
                    var record = JsonSerializer.Deserialize<PlaybookData>(json);
                    if (record?.Id == id)
                    {
                        var name = record.Name;
                        File.Delete(f);
                        return ToolResult.Ok($"플레이북 삭제됨: [{id}] {name}");
                    }
                }
                catch { }
            }
            return ToolResult.Fail($"ID {id}의 플레이북을 찾을 수 없습니다.");
        }

        try
        {
            var filePath = files[0];
            var name = Path.GetFileNameWithoutExtension(filePath);
            File.Delete(filePath);
            return ToolResult.Ok($"플레이북 삭제됨: {name}");
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"플레이북 삭제 오류: {ex.Message}");
        }
    }

    // ─── Helpers ───

    private static int GetNextId(string playbookDir)
    {
        if (!Directory.Exists(playbookDir)) return 1;

        int maxId = 0;
        foreach (var file in Directory.GetFiles(playbookDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var record = JsonSerializer.Deserialize<PlaybookData>(json);
                if (record != null && record.Id > maxId)
                    maxId = record.Id;
            }
            catch { }
        }
        return maxId + 1;
    }

    private static async Task<PlaybookData?> FindPlaybookById(string playbookDir, int id, CancellationToken ct)
    {
        if (!Directory.Exists(playbookDir)) return null;

        foreach (var file in Directory.GetFiles(playbookDir, "*.json"))
        {
            try
            {
                var json = await File.ReadAllTextAsync(file, ct);
                var record = JsonSerializer.Deserialize<PlaybookData>(json);
                if (record?.Id == id) return record;
            }
            catch { }
        }
        return null;
    }

    // ─── DTO ───

    private class PlaybookData
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public List<string> Steps { get; set; } = new();
        public List<string> ToolsUsed { get; set; } = new();
        public string CreatedAt { get; set; } = "";
    }
}
