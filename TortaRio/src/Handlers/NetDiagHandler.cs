/*
 * Answers the "net" launcher prefix with network diagnostics. GetItemsAsync lowercases the query,
 * dispatches on its leading word and builds LauncherItem rows whose Data is a two-element (action,
 * argument) tuple. ExecuteAsync later reads that tuple to copy text to the clipboard, rerun a ping
 * or dump adapter details, posting a notification each time. Adapter rows come from
 * GetLocalAdapters, the full text dump comes from BuildAdapterInfoText, and ping rows come from
 * PingAsync, which both methods share. Ping and DNS targets first pass IsAllowedInInternalMode,
 * which reads the application settings on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 네트워크 진단 핸들러 — prefix "net"
///
/// 지원 명령:
///   net ping &lt;호스트&gt;   — 핑 테스트 (4회)
///   net dns  &lt;도메인&gt;  — DNS 조회
///   net ip              — 로컬 IP 정보
///   net adapter          — 네트워크 어댑터 상태
///
/// Enter 동작:
///   주소/IP 항목 선택 시 → 클립보드에 복사
/// </summary>
public class NetDiagHandler : IActionHandler
{
    public string Prefix => "net";

    public PluginMetadata Metadata => new(
        Id:          "NetDiag",
        Name:        "NetDiag",
        Description: "네트워크 진단 — IP · ping · DNS 조회 · 어댑터 상태",
        Version:     "1.0",
        Author:      "AX");

    // ─── 쿼리 파싱 ────────────────────────────────────────────────────

    public async Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Matching uses this lowercased copy, but the ping host and DNS domain are cut from the
        // original query so their case is kept.
        var q     = query.Trim().ToLowerInvariant();
        var items = new List<LauncherItem>();

        // 빈 명령 → 로컬 IP와 사용 가능한 명령 목록 표시
        if (string.IsNullOrWhiteSpace(q))
        {
            // With an empty query every active IPv4 address gets a copyable row, followed by
            // command hints. The ping and dns hints carry no Data, so Enter on them does nothing
            // in ExecuteAsync.
            var adapters = GetLocalAdapters();
            foreach (var (adapter, ip, mac) in adapters)
            {
                items.Add(new LauncherItem(
                    Title:    ip,
                    Subtitle: adapter + "  ·  MAC: " + mac,
                    Symbol:     "\uE968",
                    Data:     ("copy", ip)));
            }

            items.Add(new LauncherItem("net ping <호스트>", "핑 테스트", Symbol: "\uE8F2"));
            items.Add(new LauncherItem("net dns <도메인>", "DNS A 레코드 조회", Symbol: "\uE968"));
            items.Add(new LauncherItem("net ip", "로컬 IP 전체 정보", Symbol: "\uE968", Data: ("ip_info", "")));
            items.Add(new LauncherItem("net adapter", "어댑터 세부 정보", Symbol: "\uE968", Data: ("adapter_info", "")));
            return items;
        }

        // net ping <host>
        if (q.StartsWith("ping "))
        {
            var host = query.Trim()["ping ".Length..].Trim();
            if (string.IsNullOrEmpty(host))
            {
                items.Add(new LauncherItem("호스트를 입력하세요", "예: net ping 192.168.1.1", Symbol: "\uE783"));
                return items;
            }

            // 사내 모드 체크
            if (!IsAllowedInInternalMode(host))
            {
                items.Add(new LauncherItem(
                    Title:    "사내 모드 — 외부 호스트 차단",
                    Subtitle: "사외 모드에서만 외부 IP/도메인에 핑 가능합니다",
                    Symbol:     "\uE785"));
                return items;
            }

            // This placeholder row is what gets returned if the ping is cancelled. When the ping
            // completes, it is replaced by PingAsync's summary and per-reply rows.
            items.Add(new LauncherItem("Ping: " + host, "테스트 중...", Symbol: "\uE8F2", Data: ("ping", host)));

            // 실시간으로 ping 실행 후 결과 채움
            try
            {
                var results = await PingAsync(host, ct);
                items.Clear();
                foreach (var r in results) items.Add(r);
            }
            catch (OperationCanceledException) { }

            return items;
        }

        // net dns <domain>
        if (q.StartsWith("dns "))
        {
            var domain = query.Trim()["dns ".Length..].Trim();
            if (string.IsNullOrEmpty(domain))
            {
                items.Add(new LauncherItem("도메인을 입력하세요", "예: net dns example.com", Symbol: "\uE783"));
                return items;
            }

            // 사내 모드 체크
            if (!IsAllowedInInternalMode(domain))
            {
                items.Add(new LauncherItem(
                    Title: "사내 모드 — 외부 도메인 차단",
                    Subtitle: "사외 모드에서만 외부 도메인 DNS 조회 가능합니다",
                    Symbol: "\uE785"));
                return items;
            }

            try
            {
                // The token is passed through, so a cancelled lookup lands in the catch below and
                // shows as a failure row with the exception message.
                var entry  = await System.Net.Dns.GetHostAddressesAsync(domain, ct);
                if (entry.Length == 0)
                {
                    items.Add(new LauncherItem(domain, "DNS 조회 결과 없음", Symbol: "\uE783"));
                }
                else
                {
                    // The summary row copies all addresses one per line, while its subtitle joins
                    // them with commas. Each address then gets its own row labelled IPv4 or IPv6.
                    items.Add(new LauncherItem(
                        Title:    $"{domain} — {entry.Length}개 레코드",
                        Subtitle: string.Join(", ", entry.Select(ip => ip.ToString())),
                        Symbol:     "\uE968",
                        Data:     ("copy", string.Join("\n", entry.Select(ip => ip.ToString())))));

                    foreach (var ip in entry)
                    {
                        var type = ip.AddressFamily == AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4";
                        items.Add(new LauncherItem(ip.ToString(), type,
                            Symbol: "\uE968", Data: ("copy", ip.ToString())));
                    }
                }
            }
            catch (Exception ex)
            {
                items.Add(new LauncherItem("DNS 조회 실패", ex.Message, Symbol: "\uE783"));
            }

            return items;
        }

        // net ip
        if (q == "ip")
        {
            // Only the exact word "ip" lands here. The header row's ip_info action copies the full
            // BuildAdapterInfoText dump, not just the listed addresses.
            items.Add(new LauncherItem("로컬 IP 정보", "어댑터별 IP 주소", Symbol: "\uE968", Data: ("ip_info", "")));
            var adapters = GetLocalAdapters();
            foreach (var (adapter, ip, mac) in adapters)
            {
                items.Add(new LauncherItem(ip, adapter + "  ·  MAC: " + mac,
                    Symbol: "\uE968", Data: ("copy", ip)));
            }
            return items;
        }

        // net adapter
        if (q.StartsWith("adapter"))
        {
            // Because the test is StartsWith, "adapters" or any longer word beginning with
            // "adapter" also lands here. Each adapter row copies "name: ip (mac)".
            items.Add(new LauncherItem("어댑터 전체 정보 (클립보드 복사)", "활성 어댑터, IP, MAC, 속도",
                Symbol: "\uE968", Data: ("adapter_info", "")));

            var adapters = GetLocalAdapters();
            foreach (var (adapter, ip, mac) in adapters)
            {
                items.Add(new LauncherItem(adapter, "IP: " + ip + "  ·  MAC: " + mac,
                    Symbol: "\uE968", Data: ("copy", $"{adapter}: {ip} ({mac})")));
            }
            return items;
        }

        // 아무 매칭 없으면 기본 목록 표시
        var defaultAdapters = GetLocalAdapters();
        // Unrecognised commands fall back to the adapter list without command hints. This includes
        // a bare "ping" or "dns", whose trailing space was trimmed away before matching.
        foreach (var (adapter, ip, mac) in defaultAdapters)
        {
            items.Add(new LauncherItem(ip, adapter + "  ·  MAC: " + mac, Symbol: "\uE968", Data: ("copy", ip)));
        }

        return items;
    }

    // ─── 실행 ─────────────────────────────────────────────────────────

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Value tuples implement ITuple, so this accepts the (action, argument) pairs built in
        // GetItemsAsync and PingAsync. Anything else, including null Data, is ignored.
        if (item.Data is not ITuple t || t.Length != 2)
            return;

        if (t[0] is not string action)
            return;

        switch (action)
        {
            case "copy" when t[1] is string text:
                TryCopyToClipboard(text);
                Services.NotificationService.Notify("NetDiag", "클립보드에 복사했습니다.");
                break;

            // Enter on the pending ping row runs PingAsync again and copies every result row as
            // "title  subtitle" lines. It then shows the first row's title, which is the summary,
            // or the host if the list is empty.
            case "ping" when t[1] is string host:
            {
                var results = await PingAsync(host, ct);
                TryCopyToClipboard(string.Join("\n", results.Select(i => i.Title + "  " + i.Subtitle)));
                Services.NotificationService.Notify("Ping", results.FirstOrDefault()?.Title ?? host);
                break;
            }

            // Both actions copy the same multi-adapter text; the tuple's second element is not
            // read.
            case "ip_info":
            case "adapter_info":
            {
                TryCopyToClipboard(BuildAdapterInfoText());
                Services.NotificationService.Notify("NetDiag", "어댑터 정보를 클립보드에 복사했습니다.");
                break;
            }
        }
    }

    // ─── 로컬 어댑터 조회 ────────────────────────────────────────────

    private static List<(string Name, string Ip, string Mac)> GetLocalAdapters()
    {
        // One entry is produced per IPv4 unicast address, so an adapter with two IPv4 addresses
        // appears twice with the same name and MAC. Adapters that are down or loopback are
        // skipped.
        var result = new List<(string, string, string)>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                var ipProps = nic.GetIPProperties();
                foreach (var ipv4 in ipProps.UnicastAddresses)
                {
                    if (ipv4.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                    // Each MAC byte becomes two hex digits, with the dashes swapped for colons:
                    // bytes 00 1A 2B 3C 4D 5E give "00-1A-2B-3C-4D-5E" and then
                    // "00:1A:2B:3C:4D:5E". An adapter with no physical address gives an empty
                    // string.
                    var mac = BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes()).Replace('-', ':');
                    result.Add((nic.Name, ipv4.Address.ToString(), mac));
                }
            }
        }
        catch { /* 무시 */ }
        // Any exception while enumerating ends the scan silently, so the caller may get a partial
        // or empty list.
        return result;
    }

    /// <summary>
    /// Unlike GetLocalAdapters, this covers each up, non-loopback adapter with every unicast
    /// address and its prefix length, IPv6 included, plus gateways and link speed.
    /// </summary>
    private static string BuildAdapterInfoText()
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                var ipProps = nic.GetIPProperties();
                var mac     = BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes()).Replace('-', ':');
                // Speed is in bits per second, so 1_000_000_000 becomes "1000 Mbps"; zero or
                // negative values show "-".
                var speed   = nic.Speed > 0 ? $"{nic.Speed / 1_000_000} Mbps" : "-";

                sb.AppendLine($"[{nic.Name}]");
                sb.AppendLine($"  속도: {speed}");
                sb.AppendLine($"  MAC:  {mac}");

                foreach (var addr in ipProps.UnicastAddresses)
                    sb.AppendLine($"  IP:   {addr.Address} / {addr.PrefixLength}");

                foreach (var gw in ipProps.GatewayAddresses)
                    sb.AppendLine($"  GW:   {gw.Address}");

                sb.AppendLine();
            }
        }
        catch { /* 무시 */ }
        // Trim drops the blank line appended after the last adapter. An exception mid-scan returns
        // whatever was written so far.
        return sb.ToString().Trim();
    }

    // ─── 핑 테스트 ───────────────────────────────────────────────────

    private static async Task<List<LauncherItem>> PingAsync(string host, CancellationToken ct)
    {
        var items   = new List<LauncherItem>();
        // Each of the four attempts adds exactly one entry here, either a reply or a failure,
        // which the loss arithmetic below relies on.
        var results = new List<(bool Success, long Rtt, string Status)>();

        try
        {
            using var pinger = new Ping();
            for (int i = 0; i < 4; i++)
            {
                // Cancellation is checked before each attempt and during the 200 ms gaps, both
                // outside the inner try, so it reaches the rethrow below. SendPingAsync itself
                // gets no token and waits up to 1.5 s.
                ct.ThrowIfCancellationRequested();
                try
                {
                    var reply = await pinger.SendPingAsync(host, timeout: 1_500);
                    // Non-success replies keep their own IPStatus name as the status text; only
                    // thrown exceptions are labelled "Timeout".
                    results.Add((
                        reply.Status == IPStatus.Success,
                        reply.RoundtripTime,
                        reply.Status.ToString()));
                }
                catch (Exception ex) when (ex is not PingException { InnerException: SocketException })
                {
                    // Every exception except a PingException wrapping a SocketException is
                    // recorded as a timeout. That one case escapes to the outer catch, and the
                    // whole result collapses to a single failure row.
                    results.Add((false, -1, "Timeout"));
                }

                if (i < 3)
                    await Task.Delay(200, ct);
            }

            var success = results.Count(r => r.Success);
            // DefaultIfEmpty(0) keeps Average from throwing when nothing succeeded, giving 0ms.
            // For example, RTTs 10, 12 and 14 with one failure give avg 12 and loss (4-3)*25 =
            // 25%.
            var avg     = results.Where(r => r.Success).Select(r => r.Rtt).DefaultIfEmpty(0).Average();
            var loss    = (4 - success) * 25;

            // The summary icon has three states: all four replies, none, or a mix.
            items.Add(new LauncherItem(
                Title:    $"Ping {host}  {avg:F0}ms",
                Subtitle: $"패킷 손실: {loss}%  ({success}/4 성공)",
                Symbol:     success == 4 ? "\uE73E" : success == 0 ? "\uE783" : "\uE7BA",
                Data:     ("copy", $"Ping {host}: {avg:F0}ms, 손실 {loss}%")));

            for (int i = 0; i < results.Count; i++)
            {
                var (ok, rtt, status) = results[i];
                items.Add(new LauncherItem(
                    Title:    ok ? $"응답  {rtt}ms" : "시간 초과",
                    Subtitle: $"#{i + 1}  {status}",
                    Symbol:     ok ? "\uE73E" : "\uE783",
                    Data:     ("copy", ok ? $"{rtt}ms" : "timeout")));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            items.Add(new LauncherItem("핑 실패", ex.Message, Symbol: "\uE783"));
        }

        return items;
    }

    /// <summary>사내 모드에서는 외부 IP/도메인 접근을 차단.</summary>
    private static bool IsAllowedInInternalMode(string host)
    {
        // Settings are read on each call. Every host is allowed when the current application is
        // not an App, has no settings, or has internal mode off.
        var settings = (System.Windows.Application.Current as App)?.SettingsService?.Settings;
        if (settings == null || !settings.InternalModeEnabled)
            return true;

        // 로컬/사내 주소만 허용
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return true;
        // In internal mode any host name other than localhost is rejected, as are IPv6 literals.
        // As a result, DNS lookups only go through for localhost or IPv4 literals.
        if (!IPAddress.TryParse(host, out var addr) || addr.AddressFamily != AddressFamily.InterNetwork)
            return false;
        var b = addr.GetAddressBytes();
        return b[0] == 127
            || (b[0] == 192 && b[1] == 168)
            || b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31);
    }

    private static void TryCopyToClipboard(string text)
    {
        // The clipboard call is marshalled onto the application's dispatcher thread. Any failure,
        // including having no current application, is swallowed, so callers still post their
        // success notification.
        try { System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text)); }
        catch { /* 무시 */ }
    }
}
