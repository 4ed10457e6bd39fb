/*
 * Turns the query text into network diagnostic items and runs the chosen one in a console window.
 * GetItemsAsync looks at the first word. Blank shows fixed targets, local/lo lists adapters, and
 * the trace words and scan build tracert and subnet-sweep items. Anything else is treated as a
 * host, and one synchronous echo request is sent to show a live result. The trace and default
 * branches first consult the app's internal-mode setting through CheckInternalMode. ExecuteAsync
 * checks the target against a character whitelist and hands a command line to RunInTerminal;
 * "copy" items go to the clipboard instead.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 네트워크 진단 핸들러 (ping, tracert, 연결 확인).
/// prefix: ping
///
/// 입력 형식:
///   ping 8.8.8.8              → IP 파싱 → ping 실행
///   ping google.com           → 호스트명 → ping 실행
///   ping trace 8.8.8.8        → tracert 실행
///   ping local                → 로컬 네트워크 어댑터 정보 표시
/// </summary>
public class PingHandler : IActionHandler
{
    public string Prefix => "ping";

    public PluginMetadata Metadata => new(
        Id:   "Ping",
        Name: "Ping",
        Description: "ping·tracert 빠른 실행 — 네트워크 연결 확인·경로 추적",
        Version: "1.0",
        Author: "AX");

    /// <summary>
    /// Listed in this order on an empty query. Each row carries a ("ping", target) pair that
    /// ExecuteAsync turns into a terminal ping.
    /// </summary>
    private static readonly string[] QuickTargets = { "localhost", "8.8.8.8", "1.1.1.1", "google.com", "192.168.1.1" };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("ping / tracert 실행기",
                "예: ping 8.8.8.8  /  ping trace 192.168.1.1  /  ping local  /  ping scan 192.168.1",
                null, null, null, Symbol: "\uE968"));
            items.Add(new LauncherItem("── 빠른 대상 ──", "",
                null, null, null, Symbol: "\uE968"));

            foreach (var target in QuickTargets)
            {
                items.Add(new LauncherItem($"ping {target}", target,
                    null, ("ping", target), null,
                    Symbol: "\uE968"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // q is non-blank here, so Split yields at least one part and parts[0] exists. Only the
        // command word is lowercased; host text keeps its case.
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var cmd = parts[0].ToLowerInvariant();

        // 로컬 네트워크 정보
        if (cmd is "local" or "lo")
        {
            items.AddRange(BuildLocalNetworkItems());
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // tracert
        if (cmd is "trace" or "tracert" or "traceroute")
        {
            var host = parts.Length > 1 ? parts[1] : "";
            if (string.IsNullOrWhiteSpace(host))
            {
                items.Add(new LauncherItem("대상 주소 입력",
                    "예: ping trace 8.8.8.8",
                    null, null, null, Symbol: "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // 사내 모드 체크
            var hostBlock = CheckInternalMode(host);
            // A block row replaces all other items, so nothing runnable is offered for a blocked
            // host.
            if (hostBlock != null) { items.Add(hostBlock); return Task.FromResult<IEnumerable<LauncherItem>>(items); }

            // Both rows carry the same ("tracert", host) data and therefore run the same command.
            items.Add(new LauncherItem($"tracert {host}",
                "Enter → 터미널에서 tracert 실행",
                null, ("tracert", host), null,
                Symbol: "\uE968"));
            items.Add(new LauncherItem("터미널 실행",
                $"tracert {host}",
                null, ("tracert", host), null,
                Symbol: "\uE968"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // scan 서브넷 IP 스캔
        if (cmd is "scan")
        {
            var subnet = parts.Length > 1 ? parts[1] : "192.168.1";
            items.Add(new LauncherItem($"네트워크 스캔: {subnet}.1~254",
                "Enter → 터미널에서 ping 스캔 스크립트 실행",
                null, ("scan", subnet), null,
                Symbol: "\uE968"));
            items.Add(new LauncherItem("팁",
                "결과가 많을 수 있습니다 — 터미널에서 확인하세요",
                null, null, null, Symbol: "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ping (기본 동작)
        var pingTarget = parts[0];

        // 사내 모드 체크
        var pingBlock = CheckInternalMode(pingTarget);
        if (pingBlock != null) { items.Add(pingBlock); return Task.FromResult<IEnumerable<LauncherItem>>(items); }

        items.Add(new LauncherItem($"ping {pingTarget}",
            "Enter → 비동기 ping (4회) 실행",
            null, ("ping", pingTarget), null,
            Symbol: "\uE968"));

        items.Add(new LauncherItem($"tracert {pingTarget}",
            "Enter → 터미널에서 tracert 실행",
            null, ("tracert", pingTarget), null,
            Symbol: "\uE968"));

        items.Add(new LauncherItem($"ping 연속 {pingTarget}",
            "ping -t (무한 반복) — 터미널",
            null, ("ping_t", pingTarget), null,
            Symbol: "\uE968"));

        // 빠른 단발 결과 표시
        var quickResult = TryPingOnce(pingTarget);
        if (quickResult != null)
            items.Insert(0, quickResult);

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Anything but a two-element tuple of strings is ignored.
        if (item.Data is not System.Runtime.CompilerServices.ITuple tuple
            || tuple.Length != 2
            || tuple[0] is not string tag
            || tuple[1] is not string value) return Task.CompletedTask;

        if (tag != "copy" && !IsSafeTarget(value)) return Task.CompletedTask;

        switch (tag)
        {
            case "ping":
                RunInTerminal($"ping {value}");
                break;
            case "ping_t":
                RunInTerminal($"ping -t {value}");
                break;
            case "tracert":
                RunInTerminal($"tracert {value}");
                break;
            case "scan":
                // 서브넷 스캔 (1~254)
                var script = $@"1..254 | ForEach-Object {{ $ip = '{value}.$_'; if (Test-Connection $ip -Count 1 -Quiet -TimeoutSeconds 1) {{ Write-Host ""$ip is UP"" }} }}; Read-Host 'Press Enter'";
                // With usePs, RunInTerminal passes this whole string as the -Command of the
                // PowerShell it starts, and that one starts this inner PowerShell.
                RunInTerminal($"powershell -NoExit -Command \"{script}\"", usePs: true);
                break;
            case "copy":
                try
                {
                    // The clipboard is set through the UI dispatcher. Unlike the phrase handler, a
                    // failure here still produces a notification.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        System.Windows.Clipboard.SetText(value));
                    Services.NotificationService.Notify("Ping", "복사됨");
                }
                catch { Services.NotificationService.Notify("Ping", "복사 실패"); }
                break;
        }
        return Task.CompletedTask;
    }

    // ─── 헬퍼 ─────────────────────────────────────────────────────────────────

    private static bool IsSafeTarget(string value)
        => Regex.IsMatch(value, @"^[A-Za-z0-9.\-:%_]+$");

    /// <summary>
    /// Lists adapters that are up and not loopback. The header count includes adapters with no IPv4
    /// address, which get no row, so three adapters with one IPv6-only show 3개 above two rows.
    /// </summary>
    private static List<LauncherItem> BuildLocalNetworkItems()
    {
        var items = new List<LauncherItem>();
        try
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToList();

            items.Add(new LauncherItem($"로컬 네트워크 어댑터  {adapters.Count}개",
                "", null, null, null, Symbol: "\uE968"));

            foreach (var adapter in adapters)
            {
                var props = adapter.GetIPProperties();
                // Only the first IPv4 unicast address per adapter is shown, and only the first
                // gateway, or 없음 when there is none.
                var ipv4 = props.UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                var gateway = props.GatewayAddresses.FirstOrDefault()?.Address?.ToString() ?? "없음";

                if (ipv4 != null)
                {
                    var ip = ipv4.Address.ToString();
                    var mask = ipv4.IPv4Mask.ToString();
                    var title = $"{adapter.Name}  {ip}";
                    var sub = $"넷마스크 {mask}  ·  게이트웨이 {gateway}";
                    // The ("copy", ip) data lets choosing the row copy the address.
                    items.Add(new LauncherItem(title, sub,
                        null, ("copy", ip), null, Symbol: "\uE968"));
                }
            }

            // 외부 IP 표시
            var addSettings = (System.Windows.Application.Current as App)?.SettingsService?.Settings;
            // A missing App or settings object makes this comparison null rather than false. So
            // the hint row appears only when internal mode is explicitly off; it carries no data
            // and does nothing when chosen.
            if (addSettings?.InternalModeEnabled == false)
                items.Add(new LauncherItem("외부 IP 조회", "ping trace 8.8.8.8 으로 경로 확인",
                    null, null, null, Symbol: "\uE968"));
        }
        catch (Exception ex)
        {
            // Any exception while enumerating adds one error row after whatever adapter rows were
            // already added.
            items.Add(new LauncherItem("네트워크 정보 조회 오류", ex.Message,
                null, null, null, Symbol: "\uE783"));
        }
        return items;
    }

    private static LauncherItem? TryPingOnce(string host)
    {
        try
        {
            using var pinger = new Ping();
            // Ping.Send resolves host names itself. An unresolvable name or other failure throws,
            // and the catch below returns null.
            var reply = pinger.Send(host, 1000); // 1초 타임아웃
            if (reply.Status == IPStatus.Success)
            {
                var time = reply.RoundtripTime;
                var title = $"✓ 응답  {time}ms";
                // Options can be null, in which case the TTL is shown as 0.
                var sub = $"TTL {reply.Options?.Ttl ?? 0}  ·  {host}";
                return new LauncherItem(title, sub,
                    null, ("copy", $"{time}ms"), null, Symbol: "\uE968");
            }
            else
            {
                // The status enum name, such as TimedOut, is shown in the title.
                return new LauncherItem($"✗ 응답 없음 ({reply.Status})",
                    host, null, null, null, Symbol: "\uE783");
            }
        }
        catch { return null; }
    }

    private static void RunInTerminal(string cmd, bool usePs = false)
    {
        // Any failure to start a process is swallowed, so a missing executable leaves no visible
        // result.
        try
        {
            // Windows Terminal is used only when wt.exe is found on PATH and the command is not
            // PowerShell. It gets a full path, so shell execution is off, and cmd /K keeps the
            // window open after the command ends.
            var wt = FindExe("wt.exe");
            if (wt != null && !usePs)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = wt,
                    Arguments = $"cmd /K {cmd}",
                    UseShellExecute = false,
                });
            }
            else
            {
                // The fallback lets shell execution resolve cmd or powershell by name. /K or
                // -NoExit keeps the window open.
                Process.Start(new ProcessStartInfo
                {
                    FileName  = usePs ? "powershell" : "cmd",
                    Arguments = usePs ? $"-NoExit -Command \"{cmd}\"" : $"/K {cmd}",
                    UseShellExecute = true,
                });
            }
        }
        catch { }
    }

    private static string? FindExe(string name)
    {
        // PATH entries are tried in order and the first existing file wins. An empty entry
        // combines to the bare name, which File.Exists resolves against the current directory.
        var paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';');
        foreach (var p in paths)
        {
            var full = Path.Combine(p.Trim(), name);
            if (File.Exists(full)) return full;
        }
        return null;
    }

    private static LauncherItem? CheckInternalMode(string host)
    {
        var settings = (System.Windows.Application.Current as App)?.SettingsService?.Settings;
        // Blocking applies only when settings exist and internal mode is on; otherwise every host
        // is allowed.
        if (settings?.InternalModeEnabled != true) return null;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return null;
        if (IPAddress.TryParse(host, out _)) return null;
        return new LauncherItem("사내 모드 — 외부 도메인 차단",
            "사외 모드에서 외부 주소 ping 가능. 설정에서 변경하세요.",
            null, null, null, Symbol: "\uE783");
    }
}
