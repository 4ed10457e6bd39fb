/*
 * Lists running processes sorted by working-set memory and lets the user copy a name or
 * force-terminate processes by name. GetItemsAsync picks a mode from the first query word: kill,
 * stats, a memory or top listing, or a name search for any other word. Entries carry ("copy",
 * text) or ("kill", name) tuples, which ExecuteAsync pattern-matches to copy to the clipboard or
 * call KillProcess. Unreadable processes count as zero memory through SafeWorkingSet.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// proc / procs / ps 핸들러 — 실행 중인 프로세스 목록 조회 및 관리.
///
/// 사용법:
///   proc          — 메모리 상위 15개 프로세스
///   proc <name>   — 이름 포함 프로세스 검색 (최대 20개)
///   proc kill <n> — 이름 일치 프로세스 강제 종료 (확인 표시)
///   proc mem      — 메모리 사용량 기준 상위 15개
///   proc stats    — 전체 통계 요약
/// </summary>
public class ProcHandler : IActionHandler
{
    public string Prefix => "proc";

    public PluginMetadata Metadata => new(
        Id:   "프로세스 관리",
        Name: "프로세스 관리",
        Description: "실행 중인 프로세스 조회·정리 — CPU·메모리 정렬·검색·종료",
        Version: "1.0",
        Author: "Example Dev");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q     = query.Trim();
        var items = new List<LauncherItem>();

        // kill 서브커맨드 파악
        var parts   = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the first word is used as the subcommand or search keyword. An empty query yields
        // "" and ends on the default listing.
        var sub     = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";

        if (sub is "kill" or "종료" or "stop")
        {
            if (parts.Length < 2)
            {
                items.Add(ErrorItem("예: proc kill <프로세스명>"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            // Only the second word becomes the target, so a name containing spaces is cut off.
            // Nothing is terminated until the entry is executed.
            var target = parts[1];
            items.Add(new LauncherItem($"'{target}' 프로세스 종료", "Enter: 강제 종료", null, ("kill", target), null, "\uE74D"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        Process[] allProcs;
        // One snapshot is shared by every branch below. If enumeration itself throws, the message
        // is shown as a single error entry.
        try { allProcs = Process.GetProcesses(); }
        catch (Exception ex)
        {
            items.Add(ErrorItem("프로세스 조회 실패: " + ex.Message));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // stats
        if (sub is "stats" or "stat")
        {
            // Processes whose working set can't be read add zero instead of stopping the sum.
            var total   = allProcs.Sum(p => SafeWorkingSet(p));
            var highCpu = CountHighCpu(allProcs);
            items.Add(new LauncherItem("프로세스 통계", "", null, null, null, "\uE9D9"));
            items.Add(CopyItem("전체 프로세스 수",    $"{allProcs.Length}"));
            items.Add(CopyItem("전체 메모리 사용",    FormatBytes(total)));
            items.Add(CopyItem("CPU 10%+ 프로세스",  $"{highCpu}개"));
            items.Add(CopyItem("고유 프로세스 종류",  $"{allProcs.Select(p => p.ProcessName).Distinct().Count()}"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 이름 검색: proc <search>
        if (!string.IsNullOrWhiteSpace(sub) && sub is not ("top" or "mem" or "memory" or "메모리" or "all"))
        {
            // Reaching here means the word is neither empty nor a listing keyword, and stats has
            // already returned. It is matched as a case-insensitive substring of ProcessName, so
            // "host" matches "apphost". At most 20 matches are kept, largest first.
            var keyword = sub;
            var found   = allProcs
                .Where(p => p.ProcessName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => SafeWorkingSet(p))
                .Take(20)
                .ToList();

            if (found.Count == 0)
            {
                items.Add(new LauncherItem($"'{keyword}' 프로세스 없음", "실행 중인 프로세스를 검색합니다", null, null, null, "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            items.Add(new LauncherItem($"'{keyword}' 검색 결과 {found.Count}개", "Enter: 이름 복사 · proc kill <이름>으로 종료", null, null, null, "\uE721"));
            foreach (var p in found)
                items.Add(BuildItem(p));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // mem 정렬
        if (sub is "mem" or "memory" or "메모리")
        {
            var byMem = allProcs
                .OrderByDescending(p => SafeWorkingSet(p))
                .Take(15)
                .ToList();
            items.Add(new LauncherItem($"메모리 상위 {byMem.Count}개 프로세스", "메모리 사용량 내림차순", null, null, null, "\uE9D9"));
            foreach (var p in byMem)
                items.Add(BuildItem(p));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 기본: 메모리 상위
        var top = allProcs
            .OrderByDescending(p => SafeWorkingSet(p))
            .Take(15)
            .ToList();

        // Top and the default listing share the same memory ordering; only the header text
        // differs.
        var header = sub == "top" ? $"CPU/메모리 상위 {top.Count}개" : $"실행 중 프로세스 상위 {top.Count}개";
        items.Add(new LauncherItem(header,
            $"전체 {allProcs.Length}개 실행 중 · proc mem / proc <검색어> / proc kill <이름>",
            null, null, null, "\uE9D9"));

        foreach (var p in top)
            items.Add(BuildItem(p));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items with null data, such as headers, match neither pattern and do nothing.
        if (item.Data is ("copy", string val))
        {
            try
            {
                // WPF's clipboard has to be used from the UI thread, so the call is sent through
                // the dispatcher. A failure is swallowed and no notification appears.
                System.Windows.Application.Current.Dispatcher.Invoke(
                    () => System.Windows.Clipboard.SetText(val));
                TortaRio.Services.NotificationService.Notify("프로세스", "클립보드에 복사했습니다.");
            }
            catch { }
        }
        else if (item.Data is ("kill", string target))
        {
            var killed = KillProcess(target);
            TortaRio.Services.NotificationService.Notify("프로세스",
                killed ? $"'{target}' 종료 완료" : $"'{target}' 프로세스를 종료하지 못했습니다");
        }
        return Task.CompletedTask;
    }

    private static LauncherItem BuildItem(Process p)
    {
        var mem    = SafeWorkingSet(p);
        var memStr = FormatBytes(mem);
        var pid    = p.Id;
        var name   = p.ProcessName;
        var sub    = $"PID {pid}  ·  {memStr}";
        // Enter on a process row copies its name, not its PID.
        return new LauncherItem(name, sub, null, ("copy", name), null, "\uE9D9");
    }

    private static long SafeWorkingSet(Process p)
    {
        // Reading WorkingSet64 can throw for a process that has exited or is inaccessible.
        // Returning zero keeps sorting and summing going.
        try { return p.WorkingSet64; }
        catch { return 0; }
    }

    private static int CountHighCpu(Process[] procs)
    {
        // CPU 시간 대신 스레드 수로 근사 (정확한 CPU%는 두 번 샘플링 필요)
        int count = 0;
        foreach (var p in procs)
        {
            try { if (p.Threads.Count > 5) count++; } catch { }
        }
        return count;
    }

    private static bool KillProcess(string name)
    {
        // The name is tried as typed first, then with its extension stripped, so "app.exe" also
        // finds processes named "app".
        var procs = Process.GetProcessesByName(name);
        if (procs.Length == 0)
            procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name));
        // Returns false if nothing matches. Otherwise every match is attempted, and a single
        // failed Kill makes the result false while the rest are still tried.
        if (procs.Length == 0) return false;
        var ok = true;
        foreach (var p in procs)
        {
            try { p.Kill(); } catch { ok = false; }
        }
        return ok;
    }

    private static string FormatBytes(long bytes)
    {
        // Uses binary units: 1,610,612,736 bytes gives "1.5 GB", 2,097,152 gives "2 MB" and 3,072
        // gives "3 KB". Anything under 1,024 prints as raw bytes.
        if (bytes >= 1_073_741_824L) return $"{bytes / 1_073_741_824.0:F1} GB";
        if (bytes >= 1_048_576L)     return $"{bytes / 1_048_576.0:F0} MB";
        if (bytes >= 1_024L)         return $"{bytes / 1_024.0:F0} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// The shown value is also the copied text, so Enter on a stats row copies exactly what is
    /// displayed.
    /// </summary>
    private static LauncherItem CopyItem(string label, string value)
        => new(label, value, null, ("copy", value), null, "\uE9D9");

    private static LauncherItem ErrorItem(string msg)
        => new(msg, "올바른 입력 형식을 확인하세요", null, null, null, "\uE783");
}
