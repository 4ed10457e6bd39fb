/*
 * Lists the process's environment variables as copyable items, at most 20 per query. With no query
 * it shows the variables named in _priorityKeys first, in that array's order, then all others
 * sorted by name; with a query it keeps variables whose name or value contains the text, ignoring
 * case. Each item's Data holds the full value, which ExecuteAsync copies to the clipboard.
 */
using TortaRio.SDK;
namespace TortaRio.Handlers;

/// <summary>
/// 환경변수 조회 핸들러 — "env" 프리픽스.
///
/// 사용법:
///   env                — 전체 환경변수 (우선순위 항목 먼저)
///   env PATH           — PATH 변수 값
///   env JAVA           — 이름 또는 값에 JAVA가 포함된 모든 변수
///
/// Enter: 값을 클립보드에 복사
/// </summary>
public class EnvHandler : IActionHandler
{
    /// <summary>우선 표시할 핵심 환경변수 목록.</summary>
    private static readonly string[] _priorityKeys =
    {
        "PATH", "JAVA_HOME", "PYTHON_HOME", "NODE_HOME", "GOPATH", "GOROOT",
        "USERPROFILE", "APPDATA", "LOCALAPPDATA", "TEMP", "TMP",
        "COMPUTERNAME", "USERNAME", "USERDOMAIN", "OS",
        "PROCESSOR_ARCHITECTURE", "SYSTEMROOT", "WINDIR",
        "PROGRAMFILES", "PROGRAMFILES(X86)", "COMMONPROGRAMFILES",
        "NUMBER_OF_PROCESSORS"
    };

    public string Prefix => "env";

    public PluginMetadata Metadata => new(
        Id:   "EnvVars",
        Name: "EnvVars",
        Description: "환경변수 조회 — env 뒤에 변수명 입력",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();

        // 전체 환경변수 목록
        var allVars = Environment.GetEnvironmentVariables()
            .Cast<System.Collections.DictionaryEntry>()
            .Select(e => (key: e.Key?.ToString() ?? "", val: e.Value?.ToString() ?? ""))
            .Where(x => !string.IsNullOrEmpty(x.key))
            .ToList();

        IEnumerable<(string key, string val)> filtered;

        if (string.IsNullOrWhiteSpace(q))
        {
            // 우선순위 변수 먼저, 나머지 알파벳 순
            var prioritySet = new HashSet<string>(_priorityKeys, StringComparer.OrdinalIgnoreCase);

            // Walking _priorityKeys rather than allVars keeps the array's order and skips keys
            // that are not set on this machine.
            var priority = _priorityKeys
                .Where(k => allVars.Any(v => string.Equals(v.key, k, StringComparison.OrdinalIgnoreCase)))
                .Select(k => allVars.First(v => string.Equals(v.key, k, StringComparison.OrdinalIgnoreCase)));

            var others = allVars
                .Where(v => !prioritySet.Contains(v.key))
                .OrderBy(v => v.key);

            // With 22 priority keys, the limit of 20 can be filled before any other variable
            // appears.
            filtered = priority.Concat(others).Take(20);
        }
        else
        {
            // Names that start with the query rank ahead of those that only contain it in the name
            // or value, so "java" lists JAVA_HOME before a PATH whose value mentions java.
            filtered = allVars
                .Where(v =>
                    v.key.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    v.val.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderBy(v => v.key.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(v => v.key)
                .Take(20);
        }

        var list = filtered.Select(v =>
        {
            // 값이 너무 길면 잘라서 표시
            var display = v.val.Length > 80 ? v.val[..77] + "…" : v.val;
            // PATH는 첫 항목과 나머지 개수만
            if (v.key.Equals("PATH", StringComparison.OrdinalIgnoreCase) && v.val.Contains(';'))
            {
                // For PATH the entry count replaces the shortened text: "C:\a;C:\b;C:\c" shows
                // "C:\a  (외 2개)", and the first entry itself is not shortened.
                var first = v.val.Split(';')[0];
                display = first + $"  (외 {v.val.Split(';').Length - 1}개)";
            }

            return new LauncherItem(
                Title: v.key,
                Subtitle: display + "  ·  Enter로 값 복사",
                Data: v.val,
                Symbol: "\uE8D7");
        }).ToList();

        // Reached when nothing matches the query, so the message shows the typed text.
        if (!list.Any())
            list.Add(new LauncherItem($"'{q}' — 환경변수 없음",
                "해당 이름의 환경변수를 찾을 수 없습니다",
                Symbol: "\uE7BA"));

        return Task.FromResult<IEnumerable<LauncherItem>>(list);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string value)
        {
            try { System.Windows.Clipboard.SetText(value); }
            catch (Exception) { Services.NotificationService.Notify("Env", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }
}
