/*
 * Keeps named chains of launcher command strings in one JSON file under the user's application
 * data folder, and lets the user add, delete, list, search and copy them. GetItemsAsync turns the
 * typed query into preview items, and the Data tuple of each item records the intended action:
 * ("add", name, commands), ("del", name) or ("run", entry). ExecuteAsync later pattern-matches
 * that tuple to carry the action out. Every write reloads the current file first, replaces entries
 * by case-insensitive name and rewrites the whole list. Running a flow only copies its numbered
 * commands to the clipboard.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

using System.Windows;

using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// flow: — 여러 명령을 순서대로 묶어 두는 플로우(워크플로우) 핸들러.
///
/// 사용법:
///   flow add {이름} {명령1} > {명령2} > ...   · 예: flow add 출근 "today" > "todo list"
///   flow                      — 등록된 플로우 목록
///   flow {이름}                — 상세 보기 / 명령 목록 클립보드 복사
///   flow del {이름}            — 삭제
/// </summary>
public class FlowHandler : IActionHandler
{
    /// <summary>
    /// One file holds every flow, and Save creates the TortaRio folder when it is missing.
    /// </summary>
    private static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "flows.json");
    private static readonly JsonSerializerOptions JsonOpt =
        new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public string Prefix => "flow";
    public PluginMetadata Metadata => new("명령 체인", "여러 명령을 묶어 순서대로 실행 (워크플로우)", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();
        // Load swallows read and parse errors and returns an empty list, so an unreadable file
        // shows up here as having no flows.
        var all = Load();

        // ── add {이름} {명령1} > {명령2} > ... ─────────────────
        if (q.StartsWith("add ", StringComparison.OrdinalIgnoreCase))
        {
            var rest = q[4..].Trim();
            var spaceIdx = rest.IndexOf(' ');
            // Because rest is trimmed, index 0 cannot occur, so this catches -1: a name with
            // nothing after it. The first space ends the name, so names cannot contain spaces.
            if (spaceIdx < 1)
            {
                items.Add(new LauncherItem("사용법: flow add {이름} {명령1} > {명령2} > ...",
                    "예: flow add 출근 \"today\" > \"todo list\" > \"remind 09:00 회의\"",
                    Symbol: "\uE710"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            var name = rest[..spaceIdx];
            var commandsText = rest[(spaceIdx + 1)..].Trim();
            var commands = ParseCommands(commandsText);

            if (commands.Count == 0)
            {
                items.Add(new LauncherItem("명령을 > 로 구분해 입력하세요",
                    "예: \"today\" > \"todo list\"", Symbol: "\uE7BA"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // Nothing is saved here; the parsed list travels in Data to ExecuteAsync, and adding
            // an existing name later replaces that flow.
            items.Add(new LauncherItem($"플로우 저장: {name}  ({commands.Count}개 명령)",
                string.Join(" → ", commands),
                Data: ("add", name, commands), Symbol: "\uE710"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── del {이름} ─────────────────────────────────────────
        if (q.StartsWith("del ", StringComparison.OrdinalIgnoreCase))
        {
            // Because q is trimmed, a bare "del" or "add" never reaches these branches and is
            // handled as a name search below.
            var name = q[4..].Trim();
            // The match is case-insensitive, and Data carries the stored spelling of the name
            // rather than the typed one.
            var flow = all.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (flow != null)
                items.Add(new LauncherItem("플로우 삭제: " + flow.Name,
                    $"{flow.Commands.Count}개 명령 · {string.Join(" → ", flow.Commands)}",
                    Data: ("del", flow.Name), Symbol: "\uE74D"));
            else
                items.Add(new LauncherItem($"'{name}' 플로우를 찾을 수 없습니다",
                    "flow del {이름}", Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 기본 목록 ──────────────────────────────────────────
        if (string.IsNullOrWhiteSpace(q))
        {
            if (all.Count == 0)
            {
                items.Add(new LauncherItem("등록된 명령 체인이 없습니다", "flow add {이름} {명령1} > {명령2} > ... 로 추가하세요", Symbol: "\uE8A0"));
                items.Add(new LauncherItem("예시: flow add 출근 \"today\" > \"todo list\"", "오늘 업무 뷰 → 할일 목록 순서대로 실행", Symbol: "\uE946"));
            }
            else
            {
                items.Add(new LauncherItem($"명령 체인 {all.Count}개", "Enter: 명령 목록 클립보드 복사 · flow add/del 로 관리", Symbol: "\uE8A0"));
                // Each item's Data holds the FlowEntry itself, so Enter copies the commands as
                // they were when the list was built.
                foreach (var f in all)
                    items.Add(new LauncherItem($"▶ {f.Name}  ({f.Commands.Count}단계)",
                        string.Join(" → ", f.Commands),
                        Data: ("run", f), Symbol: "\uE768"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 이름으로 검색 or 정확히 일치 ───────────────────────
        var exact = all.FirstOrDefault(f => f.Name.Equals(q, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            items.Add(new LauncherItem($"▶ {exact.Name} 실행",
                string.Join(" → ", exact.Commands),
                Data: ("run", exact), Symbol: "\uE768"));
            for (int i = 0; i < exact.Commands.Count; i++)
                items.Add(new LauncherItem($"  {i + 1}. {exact.Commands[i]}", "",
                    Symbol: "\uE756"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Without an exact match, a flow is listed when its name or any of its commands contains
        // q, ignoring case.
        var matches = all.Where(f =>
            f.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            f.Commands.Any(c => c.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();

        if (matches.Count > 0)
        {
            foreach (var f in matches)
                items.Add(new LauncherItem($"▶ {f.Name}  ({f.Commands.Count}단계)",
                    string.Join(" → ", f.Commands),
                    Data: ("run", f), Symbol: "\uE768"));
        }
        else
        {
            items.Add(new LauncherItem($"'{q}' 플로우를 찾을 수 없습니다",
                "flow add {이름} {명령} > {명령} 으로 추가하세요", Symbol: "\uE783"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// Dispatches on the shape of the Data tuple through positional patterns; items whose Data is
    /// null or any other shape fall through and do nothing.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // ── add ────────────────────────────────────────────────
        if (item.Data is ("add", string name, List<string> commands))
        {
            try
            {
                // LoadOrThrow is used instead of Load so that an unreadable file aborts the save
                // rather than being overwritten with a list holding only the new entry.
                var list = LoadOrThrow();
                // Dropping any entry with the same name, ignoring case, makes add act as replace;
                // the new entry goes to the end with the current local time.
                list.RemoveAll(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                list.Add(new FlowEntry(name, commands, DateTime.Now));
                Save(list);
            }
            catch (Exception ex)
            {
                NotificationService.Notify("flow", $"플로우 저장 실패: {ex.Message}");
                return Task.CompletedTask;
            }
            NotificationService.Notify("flow", $"'{name}' 플로우가 저장되었습니다. ({commands.Count}단계)");
            return Task.CompletedTask;
        }

        // ── del ────────────────────────────────────────────────
        if (item.Data is ("del", string delName))
        {
            try
            {
                var list = LoadOrThrow();
                // If the name is already gone, the list is still saved unchanged and success is
                // reported.
                list.RemoveAll(f => f.Name.Equals(delName, StringComparison.OrdinalIgnoreCase));
                Save(list);
            }
            catch (Exception ex)
            {
                NotificationService.Notify("flow", $"플로우 삭제 실패: {ex.Message}");
                return Task.CompletedTask;
            }
            NotificationService.Notify("flow", $"'{delName}' 플로우가 삭제되었습니다.");
            return Task.CompletedTask;
        }

        // ── run → 명령 목록 클립보드 복사 ─────────────────────
        if (item.Data is ("run", FlowEntry flow))
        {
            var cmdList = string.Join("\n", flow.Commands.Select((c, i) => $"{i + 1}. {c}"));
            try
            {
                // The clipboard is set on the WPF UI thread through Invoke, which waits for it to
                // finish; any failure is swallowed without a notification.
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(cmdList));
                NotificationService.Notify("flow", $"'{flow.Name}' 명령 {flow.Commands.Count}개가 클립보드에 복사되었습니다.");
            }
            catch { }
        }

        return Task.CompletedTask;
    }

    // ── 유틸 ────────────────────────────────────────────────────

    private static List<string> ParseCommands(string input)
    {
        return input.Split('>')
            .Select(s => s.Trim().Trim('"').Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();
    }

    // ── 저장소 ──────────────────────────────────────────────────

    private static List<FlowEntry> Load()
    {
        try
        {
            return LoadOrThrow();
        }
        catch { return []; }
    }

    private static List<FlowEntry> LoadOrThrow()
    {
        // A missing file means no flows, and a JSON null literal also yields an empty list.
        if (!File.Exists(DataPath)) return [];
        var json = File.ReadAllText(DataPath);
        return JsonSerializer.Deserialize<List<FlowEntry>>(json) ?? [];
    }

    private static void Save(List<FlowEntry> list)
    {
        // DataPath always has a parent folder, so GetDirectoryName is not null here.
        var dir = Path.GetDirectoryName(DataPath)!;
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        // The whole file is rewritten on each save.
        File.WriteAllText(DataPath, JsonSerializer.Serialize(list, JsonOpt));
    }

    /// <summary>
    /// Created is written to the file but is not read anywhere in this handler.
    /// </summary>
    private sealed record FlowEntry(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("commands")] List<string> Commands,
        [property: JsonPropertyName("created")] DateTime Created);
}
