/*
 * Offers routines (named lists of steps) to the launcher and runs their steps one after another.
 * Every query reloads the list through LoadRoutines: the built-in routines come first, then
 * entries from routines.json that replace ones with the same name. GetItemsAsync puts the chosen
 * RoutineDefinition into an item's Data. ExecuteAsync reads it back and dispatches each step by
 * its type, pausing between steps.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 루틴 자동화 핸들러 — 여러 동작을 순서대로 실행하는 루틴을 관리합니다.
/// 루틴 저장 경로: %AppData%\TortaRio\routines.json
///
/// JSON 형식:
/// [
///   { "name": "출근", "description": "출근 루틴", "steps": [
///       { "type": "app", "target": "explorer.exe", "label": "탐색기 열기" },
///       { "type": "cmd", "target": "computer-use screenshot", "label": "화면 캡처" }
///   ]},
///   { "name": "퇴근", "description": "퇴근 루틴", "steps": [
///       { "type": "cmd", "target": "journal", "label": "업무 일지" }
///   ]}
/// ]
/// </summary>
public class RoutineHandler : IActionHandler
{
    public string Prefix => "routine";
    public PluginMetadata Metadata => new("Routine", "루틴 자동화 — routine", "1.0", "AX");

    private static readonly string RoutineFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "routines.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// These defaults are offered unless routines.json holds an entry with the same name, compared
    /// case-insensitively.
    /// </summary>
    private static readonly RoutineDefinition[] BuiltInRoutines =
    {
        new("morning", "출근 루틴", new[]
        {
            new RoutineStep("app", "explorer.exe", "파일 탐색기"),
            new RoutineStep("info", "info", "시스템 정보 표시"),
        }),
        new("endofday", "퇴근 루틴", new[]
        {
            new RoutineStep("cmd", "journal", "오늘 업무 일지 생성"),
        }),
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, System.Threading.CancellationToken ct)
    {
        var q = query.Trim();
        // The list is loaded on every call, so edits to routines.json show up on the next query
        // without a restart.
        var routines = LoadRoutines();

        if (string.IsNullOrWhiteSpace(q))
        {
            var items = new List<LauncherItem>
            {
                new("루틴 자동화", $"총 {routines.Count}개 루틴  ·  이름 입력 시 실행  ·  routines.json에서 편집", null, null, null, "\uE946"),
            };
            foreach (var r in routines)
            {
                var stepSummary = string.Join(" → ", r.Steps.Select(s => s.Label));
                items.Add(new LauncherItem($"[{r.Name}]  {r.Description}", $"{r.Steps.Length}단계: {stepSummary}  ·  Enter로 실행",
                    null, r, null, "\uE82F"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 이름으로 필터
        var matched = routines.FirstOrDefault(r => r.Name.Equals(q, StringComparison.OrdinalIgnoreCase));
        // An exact, case-insensitive name match wins over partial matches and yields a single run
        // item. For example, "MORNING" selects the built-in morning routine.
        if (matched != null)
        {
            var stepSummary = string.Join(" → ", matched.Steps.Select(s => s.Label));
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"[{matched.Name}] 루틴 실행", $"{matched.Description}  ·  {stepSummary}",
                    null, matched, null, "\uE82F"),
            });
        }

        // Otherwise any routine whose name or description contains the text is listed, so "end"
        // finds endofday.
        var filtered = routines.Where(r => r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                          || r.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(r => new LauncherItem(
                $"[{r.Name}]  {r.Description}", $"{r.Steps.Length}단계  ·  Enter로 실행",
                null, r, null, "\uE82F")).ToList();

        if (!filtered.Any())
            filtered.Add(new LauncherItem($"'{q}' 루틴 없음", "routines.json에서 직접 추가하거나 routine으로 목록 확인",
                null, null, null, "\uE7BA"));

        return Task.FromResult<IEnumerable<LauncherItem>>(filtered);
    }

    public async Task ExecuteAsync(LauncherItem item, System.Threading.CancellationToken ct)
    {
        if (item.Data is not RoutineDefinition routine) return;

        int executed = 0;
        foreach (var step in routine.Steps)
        {
            try
            {
                // Type is compared in lowercase, so "APP" behaves as "app". A type that matches no
                // case runs nothing but is still counted as executed.
                switch (step.Type.ToLowerInvariant())
                {
                    case "app":
                    case "url":
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(step.Target) { UseShellExecute = true });
                        break;
                    case "folder":
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(step.Target) { UseShellExecute = true });
                        break;
                    // The target is wrapped in double quotes after -Command and runs with no
                    // window. The process is not awaited, so its outcome is not checked.
                    case "cmd":
                        // PowerShell 명령으로 실행
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                            "powershell.exe", $"-Command \"{step.Target}\"") { UseShellExecute = false, CreateNoWindow = true });
                        break;
                    case "info":
                        NotificationService.Notify("루틴", step.Label);
                        break;
                }
                // Only steps that finish without an exception are counted and followed by the
                // pause. A failing step is logged, and the next one starts at once.
                executed++;
                // Cancellation during this pause passes the filter below, so it ends the routine
                // and skips the completion notice.
                await Task.Delay(300, ct); // 단계 간 300ms 대기
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { LogService.Warn($"루틴 단계 실행 실패: {step.Label} — {ex.Message}"); }
        }
        // For a three-step routine with one failed step, this reports 2/3.
        NotificationService.Notify("루틴 완료", $"[{routine.Name}] {executed}/{routine.Steps.Length}단계 실행 완료");
    }

    private List<RoutineDefinition> LoadRoutines()
    {
        // Copying the built-ins leaves the static array unchanged when user entries replace them.
        var result = new List<RoutineDefinition>(BuiltInRoutines);
        try
        {
            if (File.Exists(RoutineFile))
            {
                var json = File.ReadAllText(RoutineFile);
                var user = JsonSerializer.Deserialize<List<RoutineDefinition>>(json, JsonOpts);
                if (user != null)
                    foreach (var r in user)
                    {
                        // Entries without a name or steps are dropped. Any other entry replaces a
                        // routine of the same name and moves to the end, so among duplicates in
                        // the file the last one wins.
                        if (r?.Name is null || r.Steps is null) continue;
                        result.RemoveAll(x => x.Name.Equals(r.Name, StringComparison.OrdinalIgnoreCase));
                        result.Add(r);
                    }
            }
        }
        catch (Exception ex) { LogService.Warn($"루틴 로드 실패: {ex.Message}"); }
        // If reading or parsing fails, the exception is logged and only the built-ins are
        // returned.
        return result;
    }

    /// <summary>
    /// Deserialization fills these positional records through their constructors, using the JSON
    /// names on each parameter.
    /// </summary>
    internal record RoutineDefinition(
        [property: JsonPropertyName("name")]        string Name,
        [property: JsonPropertyName("description")] string Description,
        [property: JsonPropertyName("steps")]       RoutineStep[] Steps);

    internal record RoutineStep(
        [property: JsonPropertyName("type")]   string Type,
        [property: JsonPropertyName("target")] string Target,
        [property: JsonPropertyName("label")]  string Label);
}
