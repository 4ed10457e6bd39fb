/*
 * Implements the launcher's "dns" command. GetItemsAsync turns the typed text into suggestion
 * items whose Data carries a ("query", "host|TYPE") tuple. ExecuteAsync splits that payload and
 * sends it through QueryDnsAsync, which resolves A and AAAA with Dns, PTR with a reverse lookup,
 * and every other type by running nslookup and scraping its output. Results are joined one per
 * line, copied to the clipboard on the UI thread, and reported through NotificationService.
 * IsInternalHost gates lookups whenever internal mode is not explicitly switched off.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// DNS 레코드 조회 위젯.
/// 사용법: dns example.com
///         dns example.com mx
///         dns 8.8.8.8
///         dns localhost
/// </summary>
public class DnsQueryHandler : IActionHandler
{
    public string Prefix => "dns";

    public PluginMetadata Metadata => new(
        "DNS", "DNS 레코드 조회 — A · AAAA · MX · TXT · NS · PTR",
        "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Empty input shows usage hints; these items carry no Data, so ExecuteAsync ignores them.
        var input = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(input))
        {
            items.Add(new LauncherItem("DNS 레코드 조회", "예: dns google.com  /  dns google.com mx  /  dns 8.8.8.8",
                null, null, null, "\uE968"));
            items.Add(new LauncherItem("dns localhost", "로컬 A 레코드", null, null, null, "\uE968"));
            items.Add(new LauncherItem("dns example.com mx", "MX 레코드", null, null, null, "\uE968"));
            items.Add(new LauncherItem("dns example.com txt", "TXT 레코드", null, null, null, "\uE968"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        var parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var host  = parts[0];
        // Only the first two words count, and the type is upper-cased so it matches the switch in
        // QueryDnsAsync. For example, "dns example.com mx" gives host "example.com" and type "MX".
        var type  = parts.Length > 1 ? parts[1].ToUpperInvariant() : "A";

        // 사내 모드: 사내 호스트만 허용
        var settings = (System.Windows.Application.Current as App)?.SettingsService?.Settings;
        // "is not false" also restricts lookups when the app or its settings are unavailable
        // (null), so only an explicit false lifts the internal-host rule.
        if (settings?.InternalModeEnabled is not false && !IsInternalHost(host))
        {
            items.Add(new LauncherItem("사내 모드 제한",
                $"'{host}'은 외부 호스트입니다. 설정에서 사외 모드를 활성화하세요.",
                null, null, null, "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // The payload joins host and type with '|', which ExecuteAsync splits on the first '|'.
        items.Add(new LauncherItem($"{host}  [{type}]", "Enter를 눌러 조회 실행",
            null, ("query", $"{host}|{type}"), null, "\uE968"));

        // 레코드 타입 선택 서브 아이템
        if (parts.Length == 1)
        {
            // Shortcut rows are offered only when no type was typed. PTR and CNAME are not listed
            // but can still be typed by hand.
            foreach (var rt in new[] { "A", "AAAA", "MX", "TXT", "NS" })
            {
                items.Add(new LauncherItem($"dns {host} {rt}", $"{rt} 레코드 조회",
                    null, ("query", $"{host}|{rt}"), null, "\uE968"));
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is ("copy", string text))
        {
            try
            {
                // The WPF clipboard is touched through the dispatcher so it runs on the UI thread;
                // any failure in this branch is silently ignored.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("DNS", "클립보드에 복사했습니다.");
            }
            catch { }
            return;
        }

        if (item.Data is not ("query", string payload)) return;

        // For example, "example.com|MX" gives sep 11, host "example.com" and type "MX".
        var sep  = payload.IndexOf('|');
        var host = payload[..sep];
        var type = payload[(sep + 1)..];

        NotificationService.Notify("DNS", $"{host} [{type}] 조회 중…");

        try
        {
            var results = await QueryDnsAsync(host, type, ct);
            // An empty list is reported as "no records" and leaves the clipboard unchanged.
            if (results.Count == 0)
            {
                NotificationService.Notify("DNS", $"{host} [{type}] — 레코드 없음");
                return;
            }

            var summary = string.Join("\n", results);
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                System.Windows.Clipboard.SetText(summary));
            NotificationService.Notify("DNS", $"{results.Count}개 레코드 조회됨  · 클립보드 복사");
        }
        catch (OperationCanceledException)
        {
            NotificationService.Notify("DNS", "조회 취소됨");
        }
        catch (Exception ex)
        {
            NotificationService.Notify("DNS", $"오류: {ex.Message}");
        }
    }

    private static async Task<List<string>> QueryDnsAsync(string host, string type, CancellationToken ct)
    {
        // A and AAAA share one resolver that differs only by address family. Any unrecognised type
        // string is passed to nslookup as -type.
        return type switch
        {
            "A"     => await QueryAAsync(host, type, ct),
            "AAAA"  => await QueryAAsync(host, type, ct),
            "PTR"   => await QueryPtrAsync(host, ct),
            _       => await QueryViaNslookupAsync(host, type, ct)
        };
    }

    private static async Task<List<string>> QueryAAsync(string host, string type, CancellationToken ct)
    {
        var family = type == "AAAA" ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
        // Returns every address of the requested family; a failed lookup throws and is reported by
        // ExecuteAsync's generic catch.
        var addrs  = await Dns.GetHostAddressesAsync(host, family, ct);
        return addrs.Select(a => a.ToString()).ToList();
    }

    private static async Task<List<string>> QueryPtrAsync(string ip, CancellationToken ct)
    {
        // Input that is not an IP literal comes back as a one-line message, which ExecuteAsync
        // counts and copies like a result.
        if (!IPAddress.TryParse(ip, out var addr))
            return new() { $"'{ip}'은 유효한 IP 주소가 아닙니다" };
        try
        {
            var entry = await Dns.GetHostEntryAsync(ip, ct);
            return new() { entry.HostName };
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData)
        {
            return new();
        }
    }

    private static async Task<List<string>> QueryViaNslookupAsync(string host, string type, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName               = "nslookup",
            UseShellExecute        = false,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow         = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };
        // ArgumentList passes each value as its own argument, so the host is not re-split by
        // spaces.
        psi.ArgumentList.Add($"-type={type}");
        psi.ArgumentList.Add(host);

        using var proc = new Process { StartInfo = psi };
        proc.Start();
        // Standard output is read to the end before waiting for exit, so a full pipe buffer cannot
        // stall the child. Standard error is redirected but never read.
        var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);

        return ParseNslookupOutput(stdout, type);
    }

    private static List<string> ParseNslookupOutput(string output, string type)
    {
        var results = new List<string>();
        // Splitting on '\n' alone leaves '\r' on Windows line ends; the Trim below removes it.
        var lines   = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // nslookup 출력 파싱 — 응답 섹션이 시작된 줄부터 읽음
        var inAnswer = false;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (!inAnswer)
            {
                // Lines before the first marker, such as the responding server's own Address line,
                // are skipped. Once a marker is seen, every later line is examined.
                if (line.StartsWith("Non-authoritative", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("Name:", StringComparison.OrdinalIgnoreCase) ||
                    (type == "MX" && line.Contains("mail exchanger")) ||
                    (type == "TXT" && line.Contains("text =")) ||
                    (type == "NS"  && line.Contains("nameserver")))
                    inAnswer = true;
                else
                    continue;
            }

            if (string.IsNullOrWhiteSpace(line)) continue;

            if (type == "MX" && line.Contains("mail exchanger"))
            {
                var idx = line.IndexOf('=');
                if (idx >= 0) results.Add(line[(idx + 1)..].Trim());
            }
            else if (type == "TXT" && line.Contains("text ="))
            {
                var idx = line.IndexOf("text =", StringComparison.OrdinalIgnoreCase);
                // 6 is the length of "text =". For example, `text = "v=spf1 -all"` yields v=spf1
                // -all.
                if (idx >= 0) results.Add(line[(idx + 6)..].Trim().Trim('"'));
            }
            else if (type == "NS" && line.Contains("nameserver"))
            {
                var idx = line.IndexOf('=');
                if (idx >= 0) results.Add(line[(idx + 1)..].Trim());
            }
            else if (type == "CNAME" && line.Contains("canonical name"))
            {
                var idx = line.IndexOf('=');
                if (idx >= 0) results.Add(line[(idx + 1)..].Trim());
            }
            else if (line.StartsWith("Address:", StringComparison.OrdinalIgnoreCase))
            {
                var idx = line.IndexOf(':');
                if (idx >= 0) results.Add(line[(idx + 1)..].Trim());
            }
        }

        return results;
    }

    private static bool IsInternalHost(string host)
    {
        if (host == "localhost" || host == "127.0.0.1") return true;
        if (IPAddress.TryParse(host, out var ip))
        {
            var ipText = ip.ToString();
            return ipText.StartsWith("192.168.") || ipText.StartsWith("10.") ||
                   System.Text.RegularExpressions.Regex.IsMatch(ipText, @"^172\.(1[6-9]|2\d|3[01])\.");
        }
        // Host names other than "localhost" count as external.
        return false;
    }
}
