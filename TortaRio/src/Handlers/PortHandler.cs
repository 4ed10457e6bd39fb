/*
 * Answers launcher queries about active TCP connections by joining the system's connection table
 * with a port-to-PID map and a PID-to-name map. GetItemsAsync refreshes those two static maps
 * first, then picks one of three views: all listening or established connections when the query is
 * blank, connections that touch a port when it is a number, or connections whose owning process
 * name contains the text otherwise. Every actionable result carries a port or PID string as its
 * data, which ExecuteAsync copies to the clipboard. The maps are shared by all instances and
 * rebuilt at most every five seconds.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// TCP 포트 및 프로세스 조회 핸들러.
/// "port" 입력 → 활성 TCP 연결, 특정 포트 → 점유 프로세스, 키워드 → 필터링.
/// </summary>
public class PortHandler : IActionHandler
{
    public string Prefix => "port";

    public PluginMetadata Metadata => new(
        Id:   "PortChecker",
        Name: "PortChecker",
        Description: "포트 & 프로세스 점검 — port 뒤에 포트번호 또는 프로세스명",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Must run before any name or PID lookup below; inside the five-second window it returns
        // at once and the previous maps are reused.
        RefreshProcessCache();

        IPGlobalProperties props;
        TcpConnectionInformation[] connections;
        try
        {
            props = IPGlobalProperties.GetIPGlobalProperties();
            connections = props.GetActiveTcpConnections();
        }
        catch (Exception ex)
        {
            LogService.Warn($"포트 조회 실패: {ex.Message}");
            // On failure a single item with null data shows the error text, so pressing Enter on
            // it does nothing.
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("네트워크 정보를 가져올 수 없습니다", ex.Message,
                    null, null, null, "\uE7BA"),
            });
        }

        var trimmed = query.Trim();

        // ── port: 만 입력 → 활성 TCP 연결 목록 ──
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            // Blank query: only LISTEN and ESTABLISHED states are kept, sorted by local port and
            // capped at 20, so with 30 listeners only the 20 lowest ports appear.
            var results = connections
                .Where(c => c.State == TcpState.Established || c.State == TcpState.Listen)
                .OrderBy(c => c.LocalEndPoint.Port)
                .Take(20)
                .Select(c =>
                {
                    var procName = GetProcessNameForPort(c.LocalEndPoint.Port);
                    var stateText = c.State == TcpState.Listen ? "LISTEN" : "ESTABLISHED";
                    return new LauncherItem(
                        $":{c.LocalEndPoint.Port}  →  {c.RemoteEndPoint}",
                        $"{stateText}  ·  {procName}  ·  Enter로 포트번호 복사",
                        null,
                        c.LocalEndPoint.Port.ToString(),
                        null,
                        "\uE968");
                })
                .ToList();

            if (!results.Any())
                results.Add(new LauncherItem("활성 연결 없음", "TCP 연결이 감지되지 않았습니다", null, null, null, "\uE968"));

            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // ── 숫자 → 특정 포트 점유 프로세스 ──
        if (int.TryParse(trimmed, out var portNum))
        {
            // A connection matches when either end uses the port, but process and PID below are
            // still looked up by the local port, so a connection to remote port 443 shows the
            // owner of the local client side.
            var portConns = connections
                .Where(c => c.LocalEndPoint.Port == portNum || c.RemoteEndPoint.Port == portNum)
                .ToList();

            if (!portConns.Any())
            {
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem($"포트 {portNum} — 사용 중 아님", "해당 포트를 사용하는 TCP 연결이 없습니다",
                        null, portNum.ToString(), null, "\uE946"),
                });
            }

            var results = portConns.Select(c =>
            {
                var procName = GetProcessNameForPort(c.LocalEndPoint.Port);
                var pid = GetPidForPort(c.LocalEndPoint.Port);
                // Data is the PID when netstat mapped one, otherwise the typed port; GetPidForPort
                // returns -1 for unmapped ports, which fails the pid > 0 test.
                return new LauncherItem(
                    $":{c.LocalEndPoint.Port}  ←→  {c.RemoteEndPoint}",
                    $"{c.State}  ·  {procName} (PID {pid})  ·  Enter로 PID 복사",
                    null,
                    pid > 0 ? pid.ToString() : portNum.ToString(),
                    null,
                    "\uE968");
            }).ToList();

            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // ── 프로세스명/키워드 → 포트 필터링 ──
        var procLower = trimmed.ToLowerInvariant();
        // Any other text is matched case-insensitively as a substring of the owning process name;
        // states are not filtered here, and the first 15 matches in table order are kept.
        var filtered = connections
            .Where(c =>
            {
                var name = GetProcessNameForPort(c.LocalEndPoint.Port).ToLowerInvariant();
                return name.Contains(procLower);
            })
            .Take(15)
            .Select(c =>
            {
                var procName = GetProcessNameForPort(c.LocalEndPoint.Port);
                return new LauncherItem(
                    $"{procName}  :  {c.LocalEndPoint.Port}  →  {c.RemoteEndPoint}",
                    $"{c.State}  ·  Enter로 포트번호 복사",
                    null,
                    c.LocalEndPoint.Port.ToString(),
                    null,
                    "\uE968");
            })
            .ToList();

        if (!filtered.Any())
            filtered.Add(new LauncherItem($"'{trimmed}' — 연결 없음", "해당 프로세스의 TCP 연결이 없습니다",
                null, null, null, "\uE7BA"));

        return Task.FromResult<IEnumerable<LauncherItem>>(filtered);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items with string data are copied; hint and error items carry null and are ignored,
        // and clipboard exceptions are swallowed so Enter never throws.
        if (item.Data is string text)
        {
            try { System.Windows.Clipboard.SetText(text); }
            catch (Exception) { /* 클립보드 실패 시 무시 */ }
        }
        return Task.CompletedTask;
    }

    // ─── 포트 ↔ 프로세스 캐시 ────────────────

    private static readonly Dictionary<int, string> _procCache = new();
    /// <summary>
    /// _procCache, just above, maps PID to process name; this one maps local port to owning PID.
    /// Both are static and are cleared and rebuilt together.
    /// </summary>
    private static readonly Dictionary<int, int> _pidMap = new();
    private static DateTime _cacheExpiry = DateTime.MinValue;

    /// <summary>캐시 갱신 (5초 TTL) — netstat -ano 파싱.</summary>
    private static void RefreshProcessCache()
    {
        // The expiry is set at the end even when the process list or netstat fails, so a failure
        // leaves the maps empty and every name unknown until five seconds pass.
        if (DateTime.Now < _cacheExpiry) return;

        _procCache.Clear();
        _pidMap.Clear();

        try
        {
            var procs = Process.GetProcesses();
            foreach (var p in procs)
            {
                // Processes whose name can't be read are left out, so their ports resolve to the
                // unknown label.
                try { _procCache[p.Id] = p.ProcessName; }
                catch (Exception) { /* 프로세스 접근 거부 시 건너뜀 */ }
                finally { p.Dispose(); }
            }
        }
        catch (Exception ex)
        {
            LogService.Warn($"프로세스 목록 갱신 실패: {ex.Message}");
        }

        // netstat 으로 포트-PID 매핑
        try
        {
            var psi = new ProcessStartInfo("netstat", "-ano")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc != null)
            {
                // Output is read fully before waiting, since ReadToEnd returns only when netstat
                // closes its output; the two-second wait then only bounds process exit.
                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(2000);

                foreach (var line in output.Split('\n'))
                {
                    // Rows are split on spaces and tabs; rows with fewer than five tokens are
                    // skipped, and the last token must parse as a PID, which drops header rows.
                    var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 5) continue;

                    if (!int.TryParse(parts[^1], out var pid)) continue;

                    var localPart = parts[1];
                    // The second token is the local endpoint; LastIndexOf keeps IPv6 working,
                    // since for [::]:445 the text after the last colon is 445. TryAdd keeps the
                    // first PID seen for a port, so later rows for the same local port don't
                    // overwrite it.
                    var colonIdx = localPart.LastIndexOf(':');
                    if (colonIdx >= 0 && int.TryParse(localPart[(colonIdx + 1)..], out var localPort))
                        _pidMap.TryAdd(localPort, pid);
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Warn($"netstat 실행 실패: {ex.Message}");
        }

        _cacheExpiry = DateTime.Now.AddSeconds(5);
    }

    private static string GetProcessNameForPort(int port)
    {
        var pid = GetPidForPort(port);
        // Yields the unknown label when the port has no PID, the PID is 0, or the PID was not in
        // the process snapshot.
        return pid > 0 && _procCache.TryGetValue(pid, out var name) ? name : "알 수 없음";
    }

    private static int GetPidForPort(int port)
    {
        return _pidMap.TryGetValue(port, out var pid) ? pid : -1;
    }
}
