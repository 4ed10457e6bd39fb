/*
 * Shows the Windows hosts file in the launcher, where it can be listed, searched, copied or
 * opened. GetItemsAsync parses the file again on every query through ReadHostsEntries, which keeps
 * only lines that begin with a valid IP address, and turns them into items. Each item carries an
 * (action, value) tuple in Data. ExecuteAsync later matches that tuple to copy text, copy the
 * path, copy the whole file or open the file in Notepad. No state is kept between calls apart from
 * the fixed path.
 */
using System.IO;
using System.Net;
using System.Text;

using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// hosts 파일 빠른 접근 핸들러.
///   hosts            → 현재 hosts 파일 표시
///   hosts open       → 메모장으로 열기
///   hosts copy       → 전체 내용 클립보드 복사
///   hosts search dev → hostname에 "dev" 포함된 항목 검색
/// </summary>
public class HostsHandler : IActionHandler
{
    /// <summary>
    /// Built from the system folder, so on a usual install it resolves to
    /// System32\drivers\etc\hosts.
    /// </summary>
    private static readonly string HostsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");

    public string Prefix => "hosts";
    public PluginMetadata Metadata => new("Hosts", "Windows hosts 파일 뷰어 — 항목 조회 · 검색 · 복사", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // The entries are read before the query is looked at, because both the summary view and
        // the default search need them.
        var entries = ReadHostsEntries();

        if (string.IsNullOrWhiteSpace(q))
        {
            // 기본: 항목 수 요약 + 주요 액션
            int total      = entries.Count(e => !e.IsComment);
            int commented  = entries.Count(e => e.IsComment && e.IsDisabledEntry);

            // The summary title only mentions inactive entries when at least one exists. For
            // example, 3 active and 0 commented gives just "활성 3개".
            items.Add(new LauncherItem(
                $"hosts 파일  활성 {total}개" + (commented > 0 ? $"  ·  비활성 {commented}개" : ""),
                HostsPath,
                Symbol: "\uE8D2",
                Data: ("copy_path", HostsPath)));

            items.Add(new LauncherItem("파일 열기 (메모장)", HostsPath,
                Symbol: "\uE8A5",
                Data: ("open", HostsPath)));

            // This uses the "copy_all" action with an empty value, so ExecuteAsync reads the file
            // again at the moment of copying rather than using the text from this query.
            items.Add(new LauncherItem("전체 내용 복사", $"{entries.Count}줄",
                Symbol: "\uE8A5",
                Data: ("copy_all", "")));

            // 활성 항목 미리보기 (최대 20개)
            foreach (var entry in entries.Where(e => !e.IsComment).Take(20))
                items.Add(MakeEntryItem(entry));

            // 비활성 항목 (있으면)
            var disabled = entries.Where(e => e.IsDisabledEntry).Take(5).ToList();
            // A header row is added only when there are inactive entries. It has no Data, so
            // choosing it does nothing in ExecuteAsync.
            if (disabled.Count > 0)
            {
                items.Add(new LauncherItem($"── 비활성 항목 {disabled.Count}개 ──", "",
                    Symbol: "\uE8D2"));
                foreach (var e in disabled)
                    items.Add(MakeEntryItem(e));
            }

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 명령 파싱
        var parts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // The trimmed query is not empty here, so parts always has at least one element. Only the
        // first word selects the subcommand, and the rest stays in parts[1].
        var subCmd = parts[0].ToLowerInvariant();

        switch (subCmd)
        {
            case "open":
                items.Add(new LauncherItem("메모장으로 열기", HostsPath, Symbol: "\uE8A5", Data: ("open", HostsPath)));
                break;

            case "copy":
            case "copy_all":
                // Unlike the summary's copy item, this item holds the raw text as its value. The
                // line count counts pieces split on '\n', so text that ends with a newline counts
                // one more than its visible lines.
                var raw = ReadHostsRaw();
                items.Add(new LauncherItem("전체 내용 복사",
                    $"{raw.Split('\n').Length}줄  · Enter 복사", Symbol: "\uE8A5", Data: ("copy", raw)));
                break;

            case "search":
            case "find":
                // "search" with no second word shows a usage hint instead of matching every entry.
                var keyword = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
                if (string.IsNullOrWhiteSpace(keyword))
                {
                    items.Add(new LauncherItem("검색어 입력", "예: hosts search dev", Symbol: "\uE783"));
                    break;
                }
                var results = entries.Where(e =>
                    e.Hostname.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    e.IpAddress.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();

                if (results.Count == 0)
                {
                    items.Add(new LauncherItem("결과 없음", $"'{keyword}' 항목 없음", Symbol: "\uE946"));
                    break;
                }
                foreach (var e in results.Take(20))
                    items.Add(MakeEntryItem(e));
                break;

            default:
                // 그냥 검색어로 처리
                var kw = q.ToLowerInvariant();
                // Any word that is not a subcommand is treated as a search on the whole query,
                // spaces included. So "dev local" searches for that exact text.
                var found = entries.Where(e =>
                    e.Hostname.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
                    e.IpAddress.Contains(kw, StringComparison.OrdinalIgnoreCase)).ToList();

                if (found.Count == 0)
                {
                    items.Add(new LauncherItem("결과 없음", $"'{q}' 항목 없음", Symbol: "\uE946"));
                    break;
                }
                foreach (var e in found.Take(20))
                    items.Add(MakeEntryItem(e));
                break;
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items whose Data is missing or not a pair of strings, such as the header and "no result"
        // rows, are ignored.
        if (item.Data is not (string action, string value)) return Task.CompletedTask;

        switch (action)
        {
            case "copy":
                try
                {
                    // The clipboard is set through the WPF dispatcher because clipboard access has
                    // to run on the UI thread.
                    Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(value));
                    NotificationService.Notify("Hosts", "클립보드에 복사했습니다.");
                }
                catch { NotificationService.Notify("Hosts", "클립보드에 복사하지 못했습니다."); }
                break;

            case "copy_path":
                try
                {
                    Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(value));
                    NotificationService.Notify("Hosts", "경로가 복사되었습니다.");
                }
                catch { NotificationService.Notify("Hosts", "클립보드에 복사하지 못했습니다."); }
                break;

            case "copy_all":
                try
                {
                    // If the file cannot be read, ReadHostsRaw returns its fallback message, and
                    // that message is what gets copied.
                    var content = ReadHostsRaw();
                    Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(content));
                    NotificationService.Notify("Hosts", $"hosts 파일 내용 복사됨 ({content.Split('\n').Length}줄)");
                }
                catch { NotificationService.Notify("Hosts", "클립보드에 복사하지 못했습니다."); }
                break;

            case "open":
                try
                {
                    // Notepad is started directly with the path in quotes, which keeps a path with
                    // spaces as one argument.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "notepad.exe",
                        Arguments = $"\"{value}\"",
                        UseShellExecute = false
                    });
                }
                catch (Exception ex)
                {
                    NotificationService.Notify("Hosts", $"열기 실패: {ex.Message}");
                }
                break;
        }

        return Task.CompletedTask;
    }

    // ── 파일 읽기 ─────────────────────────────────────────────────────────

    private static List<HostsEntry> ReadHostsEntries()
    {
        var list = new List<HostsEntry>();
        string[] lines;
        // If the file cannot be read, the result is an empty list, so the summary then shows 0
        // active entries.
        try { lines = File.ReadAllLines(HostsPath, Encoding.UTF8); }
        catch { return list; }

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) continue;

            bool isComment = trimmed.StartsWith('#');
            string content = isComment ? trimmed[1..].Trim() : trimmed;

            // IP + hostname 파싱
            if (isComment)
            {
                if (TryParseIpEntry(content, out var ip, out var host))
                    list.Add(new HostsEntry(ip, host, line, true, true));
            }
            else if (TryParseIpEntry(content.Contains('#') ? content[..content.IndexOf('#')].Trim() : content, out var entryIp, out var entryHost))
                list.Add(new HostsEntry(entryIp, entryHost, line, false, false));
        }

        return list;
    }

    private static bool TryParseIpEntry(string line, out string ip, out string host)
    {
        ip   = host = "";
        // Tokens are split on spaces and tabs. A line needs at least an address and one name, and
        // the first token must parse as an IP address (IPv4 or IPv6).
        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;
        if (!IPAddress.TryParse(parts[0], out _)) return false;
        ip   = parts[0];
        // A line can map one address to several names; every alias is kept, up to a trailing comment.
        host = string.Join(" ", parts.Skip(1).TakeWhile(p => !p.StartsWith('#')));
        return true;
    }

    private static string ReadHostsRaw()
    {
        // Returns a readable message instead of throwing, so callers can always display or copy
        // the result.
        try { return File.ReadAllText(HostsPath, Encoding.UTF8); }
        catch { return "(hosts 파일을 읽을 수 없습니다)"; }
    }

    private static LauncherItem MakeEntryItem(HostsEntry e)
    {
        var prefix = e.IsComment ? "# " : "";
        var icon   = e.IsComment ? "\uE946" : "\uE8D2";
        var sub    = e.IsComment ? "비활성 항목" : e.IpAddress;
        return new LauncherItem(
            $"{prefix}{e.Hostname}",
            sub,
            Symbol: icon,
            Data: ("copy", e.IpAddress + "\t" + e.Hostname));
    }

    /// <summary>
    /// ReadHostsEntries sets IsComment and IsDisabledEntry together: both true for commented
    /// mappings and both false for active ones.
    /// </summary>
    private record HostsEntry(string IpAddress, string Hostname, string RawLine, bool IsComment, bool IsDisabledEntry);
}
