/*
 * Turns a launcher query into IPv4 subnet, mask or address-range result rows, each carrying a
 * ("copy", text) payload that ExecuteAsync puts on the clipboard. GetItemsAsync picks a mode in
 * fixed order: an empty query shows reference rows, a "range " prefix goes to BuildRangeItems, a
 * dotted value with contiguous leading one bits is read as a mask, and anything else must parse as
 * an address with an optional prefix for BuildSubnetItems. Addresses move between the parsers, the
 * builders and ToIp as big-endian uint values, so all masking is plain bit arithmetic.
 */
using System.Net;
using System.Net.Sockets;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// IP 서브넷 계산기 핸들러. prefix: "subnet"
///
/// 사용법:
///   subnet 192.168.1.0/24          → 서브넷 정보
///   subnet 10.0.0.5 24             → 서브넷 정보 (CIDR 표기 생략)
///   subnet 255.255.0.0             → 마스크 → CIDR 프리픽스
///   subnet range 192.168.1.10-50   → IP 범위
/// </summary>
public class SubnetHandler : IActionHandler
{
    public string Prefix => "subnet";
    public PluginMetadata Metadata => new("Subnet", "IP 서브넷 계산기 — CIDR · 네트워크 · 호스트 범위", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("서브넷 계산기", "예: subnet 192.168.1.0/24  또는  subnet 10.0.0.5 24", null, null, Symbol: "\uE968"));
            // 예시 제공
            foreach (var (_, hosts, cidr) in CidrRef.Take(6))
            {
                // Only the first six CidrRef entries (/24 through /29) are listed, and Enter
                // copies the whole label text, not just the prefix.
                items.Add(new LauncherItem(cidr, $"호스트: {hosts:N0}개", null, ("copy", cidr), Symbol: "\uE968"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // IP 범위 모드
        if (q.StartsWith("range ", StringComparison.OrdinalIgnoreCase))
        {
            var rangeStr = q[6..].Trim();
            items.AddRange(BuildRangeItems(rangeStr));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 마스크 계산 모드
        if (TryParseMask(q, out var prefixLen))
        {
            items.Add(new LauncherItem($"CIDR: /{prefixLen}", $"서브넷 마스크 {q} = /{prefixLen}", null, ("copy", $"/{prefixLen}"), Symbol: "\uE968"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        if (!TryParseCidr(q, out var ip, out var prefix))
        {
            items.Add(new LauncherItem("형식 오류", "예: 192.168.1.0/24", null, null, Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        items.AddRange(BuildSubnetItems(ip, prefix));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is ("copy", string text))
        {
            // The WPF clipboard is reached through the UI dispatcher because it must be used on
            // the application's STA thread. Any exception becomes a failure notice instead of
            // propagating.
            try { System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text)); NotificationService.Notify("Subnet", "클립보드에 복사했습니다."); }
            catch { NotificationService.Notify("Subnet", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    // ─── 빌더 ─────────────────────────────────────────────────────────────────

    private static IEnumerable<LauncherItem> BuildSubnetItems(uint ip, int prefix)
    {
        uint mask     = prefix == 0 ? 0u : (uint)(-1 << (32 - prefix));
        uint network  = ip & mask;
        uint broadcast = network | ~mask;
        uint firstHost = prefix < 31 ? network + 1 : network;
        uint lastHost  = prefix < 31 ? broadcast - 1 : broadcast;
        uint hostCount = prefix >= 31 ? (1u << (32 - prefix)) : broadcast - network - 1;

        string info = $"네트워크:   {ToIp(network)}/{prefix}\n" +
                      $"서브넷마스크: {ToIp(mask)}\n" +
                      $"첫 호스트:  {ToIp(firstHost)}\n" +
                      $"마지막 호스트: {ToIp(lastHost)}\n" +
                      $"브로드캐스트: {ToIp(broadcast)}\n" +
                      $"사용 가능 호스트: {hostCount:N0}개";

        // The first row copies the full multi-line summary, and the later rows copy single values.
        // Because network is computed from ip, the membership row below appears exactly when the
        // input is neither the network nor the broadcast address, so never for /31 or /32.
        yield return new LauncherItem($"{ToIp(network)}/{prefix}", $"호스트 {hostCount:N0}개  ·  전체 복사: Enter", null, ("copy", info), Symbol: "\uE968");
        yield return new LauncherItem("서브넷 마스크", ToIp(mask), null, ("copy", ToIp(mask)), Symbol: "\uE968");
        yield return new LauncherItem("네트워크 주소", ToIp(network), null, ("copy", ToIp(network)), Symbol: "\uE968");
        yield return new LauncherItem("브로드캐스트", ToIp(broadcast), null, ("copy", ToIp(broadcast)), Symbol: "\uE968");
        yield return new LauncherItem("첫 호스트", ToIp(firstHost), null, ("copy", ToIp(firstHost)), Symbol: "\uE968");
        yield return new LauncherItem("마지막 호스트", ToIp(lastHost), null, ("copy", ToIp(lastHost)), Symbol: "\uE968");
        yield return new LauncherItem("사용 가능 호스트", $"{hostCount:N0}개", null, ("copy", hostCount.ToString()), Symbol: "\uE968");

        // 주어진 IP가 이 서브넷에 포함되는지
        if ((ip & mask) == network && ip != network && ip != broadcast)
            yield return new LauncherItem($"입력 IP {ToIp(ip)}", "이 서브넷에 속함 ✓", null, null, Symbol: "\uE73E");

        // 이진 표기
        yield return new LauncherItem("이진 마스크", ToBinary(mask), null, ("copy", ToBinary(mask)), Symbol: "\uE8C4");
    }

    private static IEnumerable<LauncherItem> BuildRangeItems(string rangeStr)
    {
        // 192.168.1.10-50 또는 192.168.1.10-192.168.1.50
        var parts = rangeStr.Split('-', 2);
        // Split with a limit of 2 puts everything after the first dash into the second part. Input
        // without a dash yields one part and the format-error row.
        if (parts.Length != 2) { yield return new LauncherItem("형식 오류", "예: 192.168.1.10-50", null, null, Symbol: "\uE783"); yield break; }

        if (!TryParseIp(parts[0].Trim(), out uint startIp)) { yield return new LauncherItem("IP 형식 오류", parts[0], null, null, Symbol: "\uE783"); yield break; }

        uint endIp;
        // "50" only → 같은 서브넷
        if (uint.TryParse(parts[1].Trim(), out var lastOctet) && lastOctet <= 255)
            endIp = (startIp & 0xFFFFFF00) | lastOctet;
        else if (!TryParseIp(parts[1].Trim(), out endIp))
        { yield return new LauncherItem("IP 형식 오류", parts[1], null, null, Symbol: "\uE783"); yield break; }

        if (endIp < startIp) { yield return new LauncherItem("오류", "끝 IP가 시작 IP보다 작습니다", null, null, Symbol: "\uE783"); yield break; }

        // The count is inclusive: .10 to .50 gives 50 - 10 + 1 = 41.
        var count = endIp - startIp + 1;
        yield return new LauncherItem($"{ToIp(startIp)} — {ToIp(endIp)}", $"{count}개 IP", null, ("copy", $"{ToIp(startIp)} - {ToIp(endIp)} ({count}개)"), Symbol: "\uE968");
        yield return new LauncherItem("시작 IP", ToIp(startIp), null, ("copy", ToIp(startIp)), Symbol: "\uE968");
        yield return new LauncherItem("끝 IP", ToIp(endIp), null, ("copy", ToIp(endIp)), Symbol: "\uE968");
        yield return new LauncherItem("IP 수", $"{count:N0}개", null, ("copy", count.ToString()), Symbol: "\uE968");
    }

    // ─── 파싱 ─────────────────────────────────────────────────────────────────

    private static bool TryParseCidr(string s, out uint ip, out int prefix)
    {
        ip = 0; prefix = 24;
        // "192.168.1.0/24" 또는 "192.168.1.0 24"
        var slash = s.IndexOf('/');
        if (slash >= 0)
        {
            if (!TryParseIp(s[..slash].Trim(), out ip)) return false;
            if (!int.TryParse(s[(slash+1)..].Trim(), out prefix)) return false;
            // Out-of-range prefixes are clamped, not rejected: /40 becomes /32 and /-3 becomes /0.
            prefix = Math.Clamp(prefix, 0, 32);
            return true;
        }
        // 공백 구분: "192.168.1.0 24"
        var lastSpace = s.LastIndexOf(' ');
        if (lastSpace >= 0 && int.TryParse(s[(lastSpace+1)..].Trim(), out var parsedPrefix))
        {
            prefix = Math.Clamp(parsedPrefix, 0, 32);
            return TryParseIp(s[..lastSpace].Trim(), out ip);
        }
        // IP만 → /24 기본
        return TryParseIp(s.Trim(), out ip);
    }

    private static bool TryParseIp(string s, out uint ip)
    {
        ip = 0;
        if (!IPAddress.TryParse(s, out var addr)) return false;
        if (addr.AddressFamily != AddressFamily.InterNetwork) return false; // IPv4만
        var b = addr.GetAddressBytes();
        ip = (uint)((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]);
        return true;
    }

    /// <summary>서브넷 마스크 dotted-decimal를 CIDR 프리픽스로 변환.</summary>
    private static bool TryParseMask(string s, out int prefix)
    {
        prefix = 0;
        if (!TryParseIp(s, out uint mask)) return false;
        if (mask == 0) { prefix = 0; return true; }
        // 마스크는 비트가 연속으로 1이어야 한다
        var inv = ~mask;
        if ((inv & (inv + 1)) != 0) return false;
        prefix = 0;
        for (uint m = mask; (m & 0x80000000u) != 0; m <<= 1) prefix++;
        return true;
    }

    private static string ToIp(uint ip) => $"{ip >> 24}.{(ip >> 16) & 0xFF}.{(ip >> 8) & 0xFF}.{ip & 0xFF}";
    private static string ToBinary(uint val) => $"{Convert.ToString((int)(val >> 16), 2).PadLeft(16,'0')} {Convert.ToString((int)(val & 0xFFFF), 2).PadLeft(16,'0')}";

    // ─── 서브넷 참조 ──────────────────────────────────────────────────────────

    private static readonly (int, int, string)[] CidrRef =
    [
        (24,  254,   "/24  — 클래스 C (254 호스트)"),
        (25,  126,   "/25  — 128개 분할 (126 호스트)"),
        (26,  62,    "/26  — 64개 분할 (62 호스트)"),
        (27,  30,    "/27  — 32개 분할 (30 호스트)"),
        (28,  14,    "/28  — 16개 분할 (14 호스트)"),
        (29,  6,     "/29  — 8개 분할 (6 호스트)"),
        (30,  2,     "/30  — 포인트-투-포인트 (2 호스트)"),
        (23,  510,   "/23  — 512개 블록 (510 호스트)"),
        (22,  1022,  "/22  — 1024개 블록 (1022 호스트)"),
        (20,  4094,  "/20  — 4096개 블록 (4094 호스트)"),
        (16,  65534, "/16  — 클래스 B (65534 호스트)"),
        (8,   16777214, "/8   — 클래스 A (16M 호스트)"),
    ];
}
