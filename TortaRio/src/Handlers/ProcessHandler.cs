/*
 * Lists running processes whose names contain the query and ends them on Enter. GetItemsAsync
 * filters out a fixed set of core system names, groups the rest by name and stores every PID of a
 * group in the item's ProcessKillData; ExecuteAsync reads that record back and kills each PID.
 */
using System.Diagnostics;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 프로세스 조회 및 종료 핸들러.
/// "kill " 입력 → 실행 중인 프로세스 목록, Enter 시 해당 프로세스 종료.
/// </summary>
public class ProcessHandler : IActionHandler
{
    public string Prefix => "kill ";

    public PluginMetadata Metadata => new(
        Id:   "ProcessKiller",
        Name: "ProcessKiller",
        Description: "프로세스 종료 — kill 뒤에 프로세스명 입력",
        Version: "1.0",
        Author: "AX");

    /// <summary>종료를 차단하는 시스템 프로세스 목록.</summary>
    private static readonly HashSet<string> ProtectedProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "system", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
        "svchost", "explorer", "dwm", "fontdrvhost", "spoolsv", "registry",
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // A blank query returns a hint with null data, which ExecuteAsync ignores.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("종료할 프로세스명을 입력하세요",
                    "예: kill chrome  ·  kill notepad  ·  kill explorer",
                    null, null, null, "\uE7E8"),
            });
        }

        var q = query.Trim().ToLowerInvariant();

        try
        {
            // Protected names are compared case-insensitively and excluded before matching; the
            // 12-process cap applies before grouping, so a name with 20 instances shows only the
            // ones kept and counts only those.
            var procs = Process.GetProcesses()
                .Where(p => !ProtectedProcesses.Contains(p.ProcessName) &&
                            p.ProcessName.ToLowerInvariant().Contains(q))
                .OrderBy(p => p.ProcessName)
                .Take(12)
                .ToList();

            if (procs.Count == 0)
            {
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem($"'{query}' 프로세스를 찾을 수 없습니다",
                        "실행 중인 프로세스가 없거나 이름이 다릅니다",
                        null, null, null, "\uE7BA"),
                });
            }

            // 같은 이름 그룹화
            var grouped = procs
                .GroupBy(p => p.ProcessName, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var pids = g.Select(p => p.Id).ToList();
                    // Each working set is cut to whole megabytes before summing, so rounding is
                    // per instance: two processes of 1.9 MB each show 2 MB, not 3. An unreadable
                    // working set counts as 0.
                    var totalMem = g.Sum(p =>
                    {
                        try { return p.WorkingSet64 / 1024 / 1024; }
                        catch (Exception) { return 0L; }
                    });
                    var instanceText = g.Count() > 1 ? $"{g.Key}  ({g.Count()}개 인스턴스)" : g.Key;
                    var subtitle = $"PID: {string.Join(", ", pids)}  ·  메모리: {totalMem} MB  ·  Enter로 종료";

                    // Data holds the group's PIDs as captured now; ExecuteAsync does not look
                    // names up again and acts on these exact IDs.
                    return new LauncherItem(
                        instanceText, subtitle,
                        null,
                        new ProcessKillData(g.Key, pids),
                        null,
                        "\uE7E8");
                })
                .ToList();

            return Task.FromResult<IEnumerable<LauncherItem>>(grouped);
        }
        catch (Exception ex)
        {
            LogService.Warn($"프로세스 목록 조회 실패: {ex.Message}");

            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("프로세스 목록 조회 실패", ex.Message,
                    null, null, null, "\uEA39"),
            });
        }
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not ProcessKillData killData) return Task.CompletedTask;

        // Each PID is killed on its own, without its child processes; one that has already exited
        // or denies access throws, is counted as failed, and the loop goes on.
        int killed = 0, failed = 0;
        foreach (var pid in killData.Pids)
        {
            try
            {
                using var proc = Process.GetProcessById(pid);
                proc.Kill(entireProcessTree: false);
                killed++;
            }
            catch (Exception) { failed++; }
        }

        // The outcome is only logged; nothing is reported back to the launcher.
        LogService.Info($"프로세스 종료: {killData.Name} — {killed}개 성공, {failed}개 실패");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Carries the group name for the log line and the PIDs to kill from listing to execution.
    /// </summary>
    private record ProcessKillData(string Name, List<int> Pids);
}
