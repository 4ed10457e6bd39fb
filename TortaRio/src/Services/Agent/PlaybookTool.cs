/*
 * Saves, lists, describes and deletes agent playbooks, each stored as one indented JSON file under
 * {WorkFolder}/.ax/playbooks named {id}_{safeName}.json. ExecuteAsync checks the action and work
 * folder, builds the directory path, and hands it to one handler per action. IDs are not kept in
 * any index: GetNextId, FindPlaybookById and the delete fallback each read and deserialize every
 * *.json file in the folder and compare the stored Id. Files that fail to read or parse are
 * skipped, so a broken file never stops these scans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.SDK;

namespace TortaRio.Services.Agent;

/// <summary>
/// 성공한 워크플로우를 플레이북(재사용 가능한 절차)으로 저장하고 조회하는 도구.
/// 에이전트가 검증된 작업 패턴을 기록하여 향후 유사 작업에 재활용할 수 있습니다.
/// 저장 위치: {WorkFolder}/.ax/playbooks/{id}_{name}.json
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

    /// <summary>
    /// Only action is required by the schema; each handler checks the fields its own action needs,
    /// such as name, description and steps for save, or id for describe and delete.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["action"] = new() { Type = "string", Description = "save | list | describe | delete", Enum = ["save", "list", "describe", "delete"] },
            ["name"] = new() { Type = "string", Description = "Playbook name (for save)" },
            ["description"] = new() { Type = "string", Description = "What this playbook does (for save)" },
            ["steps"] = new()
            {
                Type = "array", Description = "List of step descriptions (for save)",
                Items = new() { Type = "string", Description = "Step description" }
            },
            ["tools_used"] = new()
            {
                Type = "array", Description = "List of tool names used in this workflow (for save)",
                Items = new() { Type = "string", Description = "Tool name" }
            },
            ["id"] = new() { Type = "integer", Description = "Playbook ID (for describe/delete)" },
        },
        Required = ["action"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (!args.TryGetProperty("action", out var actionEl))
            return ToolResult.Fail("action이 필요합니다.");

        // A JSON null action becomes an empty string, which falls through to the unknown-action
        // branch below.
        string action = actionEl.GetString() ?? "";

        // Checked before dispatch because every action resolves its paths under the work folder.
        if (string.IsNullOrEmpty(context.WorkFolder))
            return ToolResult.Fail("작업 폴더가 설정되지 않았습니다.");

        string playbookDir = Path.Combine(context.WorkFolder, ".ax", "playbooks");

        // list and delete run synchronously, while save and describe await file I/O with the
        // cancellation token.
        return action switch
        {
            "save" => await SavePlaybook(args, playbookDir, ct),
            "list" => ListPlaybooks(playbookDir),
            "describe" => await DescribePlaybook(args, playbookDir, ct),
            "delete" => DeletePlaybook(args, playbookDir),
            _ => ToolResult.Fail($"알 수 없는 액션: {action}. save | list | describe | delete 중 선택하세요.")
        };
    }

    /// <summary>플레이북을 JSON 파일로 저장합니다.</summary>
    private static async Task<ToolResult> SavePlaybook(JsonElement args, string playbookDir, CancellationToken ct)
    {
        // 이름, 설명 파라미터 추출
        string name = args.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
        string description = args.TryGetProperty("description", out var descEl) ? descEl.GetString() ?? "" : "";

        // Whitespace-only values count as missing, so a name of "  " is rejected just like an
        // absent one.
        if (string.IsNullOrWhiteSpace(name))
            return ToolResult.Fail("플레이북 name이 필요합니다.");
        if (string.IsNullOrWhiteSpace(description))
            return ToolResult.Fail("플레이북 description이 필요합니다.");

        // steps 배열 추출
        var steps = new List<string>();
        // Blank entries are dropped, so ["", "run tests"] yields one step; a steps value that is
        // not an array leaves the list empty and fails the count check below.
        if (args.TryGetProperty("steps", out var stepsEl) && stepsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var step in stepsEl.EnumerateArray())
            {
                var s = step.GetString();
                if (!string.IsNullOrWhiteSpace(s)) steps.Add(s);
            }
        }
        if (steps.Count == 0)
            return ToolResult.Fail("최소 1개 이상의 step이 필요합니다.");

        // tools_used 배열 추출 (선택)
        var toolsUsed = new List<string>();
        // Filtered the same way as steps, but an empty or absent list is allowed.
        if (args.TryGetProperty("tools_used", out var toolsEl) && toolsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var tool in toolsEl.EnumerateArray())
            {
                var t = tool.GetString();
                if (!string.IsNullOrWhiteSpace(t)) toolsUsed.Add(t);
            }
        }

        // Directory creation, ID allocation, serialization and the write all sit in this block, so
        // any of their exceptions becomes a Fail carrying the exception message.
        try
        {
            // 디렉터리 생성
            Directory.CreateDirectory(playbookDir);

            // 다음 ID 결정
            int nextId = GetNextId(playbookDir);

            // 안전한 파일명 생성 (이름에서 위험 문자 제거)
            string safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
            string fileName = $"{nextId}_{safeName}.json";

            var playbook = new PlaybookData
            {
                Id = nextId,
                Name = name,
                Description = description,
                Steps = steps,
                ToolsUsed = toolsUsed,
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };

            string json = JsonSerializer.Serialize(playbook, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });

            string filePath = Path.Combine(playbookDir, fileName);
            await File.WriteAllTextAsync(filePath, json, ct);

            return ToolResult.Ok($"플레이북 저장 완료: [{nextId}] {name}\n단계 수: {steps.Count}, 사용 도구: {toolsUsed.Count}개");
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"플레이북 저장 오류: {ex.Message}");
        }
    }

    /// <summary>플레이북 목록을 조회합니다.</summary>
    private static ToolResult ListPlaybooks(string playbookDir)
    {
        // A missing folder or an empty one returns success with empty text rather than an error.
        if (!Directory.Exists(playbookDir))
            return ToolResult.Ok("");

        // Sorting uses the full path string, so "10_x.json" comes before "2_y.json".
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
                string json = File.ReadAllText(file);
                // Default options match property names case-sensitively, which fits the PascalCase
                // names that SavePlaybook writes with the same PlaybookData type.
                var playbook = JsonSerializer.Deserialize<PlaybookData>(json);
                if (playbook != null)
                {
                    sb.AppendLine($"  [{playbook.Id}] {playbook.Name} — {playbook.Description} ({playbook.Steps.Count}단계, {playbook.CreatedAt})");
                }
            }
            catch (Exception)
            {
                // An unparseable file is still listed with "?" so the count in the header stays
                // equal to the number of files found.
                sb.AppendLine($"  [?] {Path.GetFileName(file)} — 파싱 오류");
            }
        }

        return ToolResult.Ok(sb.ToString());
    }

    /// <summary>특정 ID의 플레이북 상세 정보를 조회합니다.</summary>
    private static async Task<ToolResult> DescribePlaybook(JsonElement args, string playbookDir, CancellationToken ct)
    {
        if (!args.TryGetProperty("id", out var idEl))
            return ToolResult.Fail("플레이북 id가 필요합니다.");

        // The id may be a JSON number or a numeric string; anything unparseable becomes -1, which
        // GetNextId never assigns because it starts at 1.
        int id = idEl.ValueKind == JsonValueKind.Number
            ? idEl.GetInt32()
            : int.TryParse(idEl.GetString(), out var parsed) ? parsed : -1;

        // Matching is on the deserialized Id, not the file name, so a renamed file is still found.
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
        {
            sb.AppendLine($"  {i + 1}. {playbook.Steps[i]}");
        }

        if (playbook.ToolsUsed.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"사용 도구: {string.Join(", ", playbook.ToolsUsed)}");
        }

        return ToolResult.Ok(sb.ToString());
    }

    /// <summary>특정 ID의 플레이북을 삭제합니다.</summary>
    private static ToolResult DeletePlaybook(JsonElement args, string playbookDir)
    {
        if (!args.TryGetProperty("id", out var idEl))
            return ToolResult.Fail("삭제할 플레이북 id가 필요합니다.");

        int id = idEl.ValueKind == JsonValueKind.Number
            ? idEl.GetInt32()
            : int.TryParse(idEl.GetString(), out var parsed) ? parsed : -1;

        if (!Directory.Exists(playbookDir))
            return ToolResult.Fail("저장된 플레이북이 없습니다.");

        // ID로 파일 찾기 (파일명은 {id}_{name}.json 형식)
        var files = Directory.GetFiles(playbookDir, $"{id}_*.json");

        // The fallback reads every file and compares the stored Id, for files whose names don't
        // follow the {id}_ pattern. Read, parse and delete errors are swallowed here, so a file
        // that can't be deleted is passed over and the loop can end in "not found".
        if (files.Length == 0)
        {
            // 파일명으로 찾지 못하면 전체 파일에서 ID 확인
            foreach (var f in Directory.GetFiles(playbookDir, "*.json"))
            {
                try
                {
                    string json = File.ReadAllText(f);
                    var pb = JsonSerializer.Deserialize<PlaybookData>(json);
                    if (pb?.Id == id)
                    {
                        string name = pb.Name;
                        File.Delete(f);
                        return ToolResult.Ok($"플레이북 삭제됨: [{id}] {name}");
                    }
                }
                catch (Exception) { }
            }

            return ToolResult.Fail($"ID {id}의 플레이북을 찾을 수 없습니다.");
        }

        try
        {
            // The success message shows the file name stem, such as "3_deploy", rather than the
            // stored display name.
            string fileName = Path.GetFileNameWithoutExtension(files[0]);
            File.Delete(files[0]);
            return ToolResult.Ok($"플레이북 삭제됨: {fileName}");
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"플레이북 삭제 오류: {ex.Message}");
        }
    }

    /// <summary>다음 사용 가능한 ID를 계산합니다.</summary>
    private static int GetNextId(string playbookDir)
    {
        if (!Directory.Exists(playbookDir))
            return 1;

        // Starting at 0 gives ID 1 for an empty folder; files that fail to parse don't raise the
        // maximum, so their ID can be handed out again.
        int maxId = 0;
        foreach (var file in Directory.GetFiles(playbookDir, "*.json"))
        {
            try
            {
                string json = File.ReadAllText(file);
                var pb = JsonSerializer.Deserialize<PlaybookData>(json);
                if (pb != null && pb.Id > maxId)
                    maxId = pb.Id;
            }
            catch (Exception) { }
        }
        return maxId + 1;
    }

    /// <summary>ID로 플레이북을 검색합니다.</summary>
    private static async Task<PlaybookData?> FindPlaybookById(string playbookDir, int id, CancellationToken ct)
    {
        if (!Directory.Exists(playbookDir))
            return null;

        foreach (var file in Directory.GetFiles(playbookDir, "*.json"))
        {
            try
            {
                // Returns the first file, in directory enumeration order, whose stored Id matches.
                string json = await File.ReadAllTextAsync(file, ct);
                var pb = JsonSerializer.Deserialize<PlaybookData>(json);
                if (pb?.Id == id) return pb;
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>플레이북 데이터를 담는 내부 모델.</summary>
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
