/*
 * Answers launcher queries with Wake-on-LAN items and carries out the chosen item. GetItemsAsync
 * only builds items and puts an (action, value) pair in each item's Data, and ExecuteAsync later
 * matches that pair to send a packet, change the host list or copy text. Saved hosts live in a
 * JSON file under the user's application-data folder. Display reads go through LoadHosts, which
 * hides read errors, while edits go through ReadHosts and SaveHosts, whose errors end up in a
 * notification.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// Wake-on-LAN 핸들러 (접두사: wol).
///
/// ■ 기능
///   wol → 저장된 호스트 목록 표시
///   wol AA:BB:CC:DD:EE:FF → 지정 MAC으로 WoL 매직 패킷 전송
///   wol save 이름 MAC → 호스트 저장
///   wol delete 이름 → 호스트 삭제
///
/// ■ 매직 패킷 구조
///   FF x 6 + MAC x 16 = 102 bytes, UDP port 9, 7 브로드캐스트
/// </summary>
public class WolHandler : IActionHandler
{
    public string Prefix => "wol";

    public PluginMetadata Metadata => new(
        Id:          "WoL",
        Name:        "WoL",
        Description: "Wake-on-LAN — 매직 패킷 전송 · 호스트 관리",
        Version:     "1.0",
        Author:      "Northwind");

    /// <summary>
    /// Resolves to %AppData%\TortaRio\wol_hosts.json, which SaveHosts creates on demand, folder
    /// included.
    /// </summary>
    private static readonly string StorePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "wol_hosts.json");

    /// <summary>
    /// The first space-separated word picks the subcommand, and anything else is tried as a MAC and
    /// then as a host-name search; items needing no action carry null Data.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();
        // Any read or JSON error gives an empty list here, so a corrupt file shows as "no hosts"
        // rather than failing the query.
        var hosts = LoadHosts();

        if (string.IsNullOrWhiteSpace(q))
        {
            // 호스트 목록 표시
            if (hosts.Count == 0)
            {
                items.Add(new LauncherItem("Wake-on-LAN", "예: wol AA:BB:CC:DD:EE:FF  /  wol save 이름 AA:BB:CC:...", null, null, null, "\uE823"));
            }
            else
            {
                items.Add(new LauncherItem($"저장된 호스트  {hosts.Count}개", "Enter → 매직 패킷 전송", null, null, null, "\uE823"));
                foreach (var h in hosts)
                    items.Add(MakeHostItem(h));
            }
            items.Add(new LauncherItem("wol save 이름 MAC", "호스트 저장", null, null, null, "\uE823"));
            items.Add(new LauncherItem("wol AA:BB:CC:…", "직접 전송", null, null, null, "\uE823"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Splitting on spaces with RemoveEmptyEntries lets repeated spaces between words do no
        // harm.
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sub = parts[0].ToLowerInvariant();

        switch (sub)
        {
            case "save" or "add":
                // wol save 이름 MAC
                if (parts.Length < 3)
                {
                    items.Add(new LauncherItem("형식 오류", "예: wol save PC-이름 AA:BB:CC:DD:EE:FF", null, null, null, "\uE783"));
                    break;
                }
                var saveName = parts[1];
                var saveMac  = parts[2];
                // The MAC is only checked here and is saved exactly as typed; separators are
                // stripped again each time a packet is sent.
                if (!TryParseMac(saveMac, out _))
                {
                    items.Add(new LauncherItem("MAC 형식 오류", $"'{saveMac}'은 유효한 MAC 주소가 아닙니다", null, null, null, "\uE783"));
                    break;
                }
                // Name and MAC travel as one "name|mac" string, which ExecuteAsync splits at the
                // first '|'.
                items.Add(new LauncherItem($"저장: {saveName}  ({saveMac})", "Enter → 저장",
                    null, ("save", $"{saveName}|{saveMac}"), null, "\uE823"));
                break;

            case "delete" or "del" or "remove":
                // The words after the subcommand are joined with single spaces and must equal a
                // saved name as a whole, case-insensitively, so a partial name finds nothing.
                var target = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : "";
                var found = hosts.FirstOrDefault(h => h.Name.Equals(target, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    items.Add(new LauncherItem("없는 항목", $"'{target}'을 찾을 수 없습니다", null, null, null, "\uE783"));
                    break;
                }
                items.Add(new LauncherItem($"삭제: {found.Name}", found.Mac, null, ("delete", found.Name), null, "\uE74D"));
                break;

            // If the whole query parses as a MAC, a send item is built; otherwise the query is
            // matched as a case-insensitive substring of saved names, so "pc" lists both "PC-1"
            // and "mypc".
            default:
                // 직접 MAC 입력
                if (TryParseMac(q, out _))
                {
                    items.Add(new LauncherItem($"매직 패킷 전송: {q}", "Enter → 브로드캐스트 전송 (255.255.255.255:9)", null, ("send", q), null, "\uE823"));
                }
                else
                {
                    // 호스트 이름 검색
                    var matched = hosts.Where(h => h.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (matched.Count == 0)
                    {
                        items.Add(new LauncherItem("결과 없음", $"'{q}' 항목 없음. MAC 형식: AA:BB:CC:DD:EE:FF", null, null, null, "\uE946"));
                    }
                    else
                    {
                        foreach (var host in matched)
                            items.Add(MakeHostItem(host));
                    }
                }
                break;
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// Data that is not one of the handled pairs, including null, does nothing.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        switch (item.Data)
        {
            case ("send", string m):
                SendMagicPacket(m);
                break;
            // Stored-host items carry the MAC string as saved, so it is parsed again at send time.
            case ("wake", string m):
                SendMagicPacket(m);
                break;
            case ("save", string pair):
            {
                // Only the first '|' splits the pair, so everything after it becomes the MAC.
                var idx = pair.IndexOf('|');
                var name = pair[..idx];
                var macVal = pair[(idx + 1)..];
                try
                {
                    var list = ReadHosts();
                    // Removing any case-insensitive match first keeps one entry per name, and the
                    // new entry goes to the end of the list.
                    list.RemoveAll(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    list.Add(new WolHost { Name = name, Mac = macVal });
                    SaveHosts(list);
                    NotificationService.Notify("WoL", $"'{name}' ({macVal}) 저장됨");
                }
                catch (Exception ex)
                {
                    NotificationService.Notify("WoL", $"저장 실패: {ex.Message}");
                }
                break;
            }
            case ("delete", string nm):
            {
                try
                {
                    var list = ReadHosts();
                    list.RemoveAll(h => h.Name.Equals(nm, StringComparison.OrdinalIgnoreCase));
                    SaveHosts(list);
                    NotificationService.Notify("WoL", $"'{nm}' 삭제됨");
                }
                catch (Exception ex)
                {
                    NotificationService.Notify("WoL", $"삭제 실패: {ex.Message}");
                }
                break;
            }
            case ("copy", string text):
            {
                try
                {
                    // The clipboard is set through the UI dispatcher, since WPF clipboard calls
                    // need the STA UI thread.
                    Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text));
                    NotificationService.Notify("WoL", "클립보드에 복사했습니다.");
                }
                catch { NotificationService.Notify("WoL", "클립보드에 복사하지 못했습니다."); }
                break;
            }
        }

        return Task.CompletedTask;
    }

    // ── 유틸 ─────────────────────────────────────────────────────────────────

    private static void SendMagicPacket(string mac)
    {
        // An unparsable MAC only raises a notification and sends nothing.
        if (!TryParseMac(mac, out var bytes))
        {
            NotificationService.Notify("WoL", $"MAC 형식 오류: {mac}");
            return;
        }

        // 매직 패킷: FF*6 + MAC*16
        var packet = new byte[6 + 6 * 16];
        // The 102-byte packet starts with six 0xFF bytes, and copy i writes the MAC at offset i*6,
        // so copy 1 fills bytes 6–11 and copy 16 fills bytes 96–101.
        for (int i = 0; i < 6; i++) packet[i] = 0xFF;
        for (int i = 1; i <= 16; i++)
            Array.Copy(bytes, 0, packet, i * 6, 6);

        try
        {
            // The client is bound to no address and is disposed at the end of the block.
            using var udp = new System.Net.Sockets.UdpClient();
            udp.EnableBroadcast = true;
            // The same packet goes to port 9 and then port 7; if the first send throws, the second
            // is skipped and the error text is shown.
            udp.Send(packet, packet.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 9));
            udp.Send(packet, packet.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 7));
            NotificationService.Notify("WoL", $"매직 패킷 전송됨 → {mac}");
        }
        catch (Exception ex)
        {
            NotificationService.Notify("WoL", $"전송 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Colons, hyphens and dots are all removed, so "AA:BB:CC:DD:EE:FF", "AA-BB-CC-DD-EE-FF" and
    /// "AABB.CCDD.EEFF" all reduce to 12 hex digits. Any other length, or a non-hex pair that makes
    /// Convert.ToByte throw, returns false and leaves bytes empty.
    /// </summary>
    private static bool TryParseMac(string s, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        s = s.Trim().Replace(":", "").Replace("-", "").Replace(".", "");
        if (s.Length != 12) return false;
        try
        {
            bytes = Enumerable.Range(0, 6)
                .Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16))
                .ToArray();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Host items carry the "wake" action, so Enter sends straight to the saved MAC.
    /// </summary>
    private static LauncherItem MakeHostItem(WolHost h) =>
        new(h.Name, h.Mac, null, ("wake", h.Mac), null, "\uE823");

    private static List<WolHost> LoadHosts()
    {
        try
        {
            return ReadHosts();
        }
        catch { return new(); }
    }

    /// <summary>
    /// A missing file or a JSON literal null gives an empty list; other I/O or parse errors reach
    /// the caller.
    /// </summary>
    private static List<WolHost> ReadHosts()
    {
        if (!System.IO.File.Exists(StorePath)) return new();
        var json = System.IO.File.ReadAllText(StorePath);
        return JsonSerializer.Deserialize<List<WolHost>>(json) ?? new();
    }

    private static void SaveHosts(List<WolHost> hosts)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StorePath)!);
        // The whole list is rewritten each time, with indentation.
        System.IO.File.WriteAllText(StorePath, JsonSerializer.Serialize(hosts, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// The JSON keys are lower-case "name" and "mac", no matter how the properties are named.
    /// </summary>
    private class WolHost
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("mac")]  public string Mac  { get; set; } = "";
    }
}
