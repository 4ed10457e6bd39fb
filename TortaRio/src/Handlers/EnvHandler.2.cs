/*
 * Lists environment variables as launcher items whose Data holds the full value, which
 * ExecuteAsync copies to the clipboard. GetItemsAsync reads the whole process environment on each
 * call. An empty query shows the names in _priorityKeys first, in array order, followed by the
 * rest alphabetically. A non-empty query matches names or values case-insensitively, and both
 * paths stop at 20 results.
 */
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// env [이름] — 환경변수 조회 핸들러.
/// 인수 없으면 주요 환경변수 목록, 인수 있으면 이름으로 필터.
/// </summary>
public class EnvHandler : IActionHandler
{
    /// <summary>
    /// The order here is the display order for an empty query, and keys missing from the
    /// environment are skipped.
    /// </summary>
    private static readonly string[] _priorityKeys =
    {
        "PATH", "JAVA_HOME", "PYTHON_HOME", "NODE_HOME", "GOPATH", "GOROOT",
        "USERPROFILE", "APPDATA", "LOCALAPPDATA", "TEMP", "TMP",
        "COMPUTERNAME", "USERNAME", "USERDOMAIN", "OS", "PROCESSOR_ARCHITECTURE",
        "SYSTEMROOT", "WINDIR", "PROGRAMFILES", "PROGRAMFILES(X86)",
        "COMMONPROGRAMFILES", "NUMBER_OF_PROCESSORS"
    };

    public string? Prefix => "env";

    public PluginMetadata Metadata => new(
        Name: "EnvVars",
        Description: "환경변수 조회 — env 뒤에 변수명 입력",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();

        // Null keys or values become empty strings and nameless entries are dropped, so the later
        // Equals and Contains calls never see null.
        var allVars = System.Environment.GetEnvironmentVariables()
            .Cast<System.Collections.DictionaryEntry>()
            .Select(e => (Name: e.Key?.ToString() ?? "", Value: e.Value?.ToString() ?? ""))
            .Where(x => !string.IsNullOrEmpty(x.Name))
            .ToList();

        IEnumerable<(string Name, string Value)> filtered;

        if (string.IsNullOrWhiteSpace(q))
        {
            // 우선 변수를 앞에 배치, 나머지는 알파벳순
            var prioritySet = new HashSet<string>(_priorityKeys, StringComparer.OrdinalIgnoreCase);
            // Each priority key takes its first case-insensitive match, so "Path" is found by
            // "PATH". Take(20) runs after the concatenation, so when 20 or more priority keys
            // exist, none of the alphabetical remainder appears.
            var priority = _priorityKeys
                .Where(k => allVars.Any(v => v.Name.Equals(k, StringComparison.OrdinalIgnoreCase)))
                .Select(k => allVars.First(v => v.Name.Equals(k, StringComparison.OrdinalIgnoreCase)));
            var rest = allVars
                .Where(v => !prioritySet.Contains(v.Name))
                .OrderBy(v => v.Name);
            filtered = priority.Concat(rest).Take(20);
        }
        else
        {
            // Names starting with the query sort before names that only contain it or match by
            // value: for "pro", PROCESSOR_ARCHITECTURE and PROGRAMFILES come before
            // NUMBER_OF_PROCESSORS.
            filtered = allVars
                .Where(v => v.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                            v.Value.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderBy(v => v.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(v => v.Name)
                .Take(20);
        }

        var items = filtered.Select(v =>
        {
            var displayVal = v.Value.Length <= 80 ? v.Value : v.Value[..77] + "…";
            // PATH는 ; 로 구분된 항목 수 표시
            if (v.Name.Equals("PATH", StringComparison.OrdinalIgnoreCase) && v.Value.Contains(';'))
            {
                // A PATH of "C:\a;C:\b;C:\c" splits into 3 parts and shows "C:\a  (외 2개)". This
                // replaces the 80-character cut, and a trailing ';' counts as one more, empty,
                // entry.
                var parts = v.Value.Split(';');
                displayVal = $"{parts[0]}  (외 {parts.Length - 1}개)";
            }

            return new LauncherItem(
                Title: v.Name,
                SubText: $"{displayVal}  ·  Enter로 값 복사",
                Symbol: "\uE8D7",
                Data: v.Value);
        }).ToList();

        // This is reached only when nothing is listed; with an empty query that happens only if
        // the environment has no named variables.
        if (!items.Any())
            items.Add(new LauncherItem($"'{q}' — 환경변수 없음", "해당 이름의 환경변수를 찾을 수 없습니다", Symbol: "\uE7BA"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string rawValue)
        {
            try { Clipboard.SetText(rawValue); } catch { }
        }

        return Task.CompletedTask;
    }
}
