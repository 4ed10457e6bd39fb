/*
 * Turns the text typed after the "ssh" prefix into launcher items and then carries out the chosen
 * one: listing saved hosts, staging an add, staging deletions, or connecting. GetItemsAsync only
 * builds items and tags each with a Data value, which is either a ("verb", payload) tuple or a
 * bare SshHostEntry. ExecuteAsync switches on that shape to edit the host list held by the shared
 * SettingsService, save it, and notify. Every connection goes through ConnectSsh, which checks the
 * host and user against UnsafeChars and then starts the first of wt.exe, putty.exe or a PowerShell
 * window running ssh that it can use.
 */
using System.Diagnostics;
using System.IO;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// SSH 퀵 커넥트.
/// ssh — 저장된 호스트 목록
/// ssh add user@host[:port]            — 호스트 추가
/// ssh add name user@host[:port]       — 이름 지정 추가
/// ssh connect name 또는 ssh name       — 연결 (Windows Terminal/PuTTY/ssh.exe)
/// ssh del name                        — 호스트 삭제
/// </summary>
public class SshHandler : IActionHandler
{
    /// <summary>
    /// Supplies SshHosts, which ExecuteAsync mutates and persists with Save; GetItemsAsync reads
    /// the same list on every query, so a change shows up on the next keystroke.
    /// </summary>
    private readonly SettingsService _settings;

    /// <summary>
    /// If Host or User contains any of these, ConnectSsh stops with an error notice; both values
    /// are spliced as they are into the argument strings built there, and a space would split one
    /// field into several arguments.
    /// </summary>
    private static readonly char[] UnsafeChars = ['"', '\'', ';', '&', '|', '$', '`', '<', '>', '(', ')', '{', '}', ' ', '^'];

    public SshHandler(SettingsService settings) => _settings = settings;

    public string Prefix => "ssh";

    public PluginMetadata Metadata => new(
        Id:          "SSH",
        Name:        "SSH",
        Description: "SSH 퀵 커넥트 — 호스트 저장 · 빠른 연결",
        Version:     "1.0",
        Author:      "Orbis Labs");

    /// <summary>
    /// An empty query lists every saved host plus an add hint. Otherwise the first word selects add
    /// or del/delete/rm, and anything else falls through to a search whose no-match case offers a
    /// direct connection. Nothing is saved here; items only describe what ExecuteAsync will do.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q     = query.Trim();
        var hosts = _settings.Settings.SshHosts;
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            if (hosts.Count == 0)
            {
                items.Add(new LauncherItem("SSH 호스트 없음", "ssh add user@host  또는  ssh add 이름 user@host:22", null, null, null, Symbol: "\uE968"));
            }
            else
            {
                foreach (var h in hosts)
                    items.Add(MakeHostItem(h));
            }
            // The add hint is appended in both branches, so an empty query always yields at least
            // two items.
            items.Add(new LauncherItem("ssh add user@host", "새 호스트 추가", null, null, null, Symbol: "\uE710"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        var parts = q.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var verb  = parts[0].ToLowerInvariant();

        // "ssh add ..." — 호스트 추가
        if (verb == "add")
        {
            // ssh add user@host[:port]  또는  ssh add name user@host[:port]
            SshHostEntry? entry = null;
            // Two pieces mean no name was given, so the host doubles as the name: "add root@srv"
            // gives Name "srv", User "root", Port 22. A bare "add" leaves entry null and shows the
            // format hint.
            if (parts.Length == 2)
            {
                // add user@host
                entry = ParseUserHost(parts[1]);
                if (entry != null) entry.Name = entry.Host;
            }
            else if (parts.Length == 3)
            {
                // add name user@host
                entry = ParseUserHost(parts[2]);
                if (entry != null) entry.Name = parts[1];
            }
            if (entry != null)
            {
                // The parsed entry travels in Data as ("add", entry) and is stored only when this
                // item is executed.
                items.Add(new LauncherItem(
                    $"추가: {entry.Name}",
                    $"{entry.User}@{entry.Host}:{entry.Port}",
                    null, ("add", entry), null, Symbol: "\uE710"));
            }
            else
            {
                items.Add(new LauncherItem("형식: ssh add user@host[:port]", "또는: ssh add 이름 user@host:22", null, null, null, Symbol: "\uE783"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // "ssh del name"
        if (verb == "del" || verb == "delete" || verb == "rm")
        {
            // With no name given, nameQuery is empty, and every name contains the empty string, so
            // all saved hosts are offered for deletion.
            var nameQuery = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
            var matched   = hosts.Where(h => h.Name.Contains(nameQuery, StringComparison.OrdinalIgnoreCase) ||
                                             h.Host.Contains(nameQuery, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matched.Count == 0)
                items.Add(new LauncherItem("삭제 대상 없음", nameQuery, null, null, null, Symbol: "\uE783"));
            else
                foreach (var h in matched)
                    items.Add(new LauncherItem($"삭제: {h.Name}", $"{h.User}@{h.Host}:{h.Port}", null, ("del", h.Id), null, Symbol: "\uE74D"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 호스트 검색 또는 user@host 직접 연결
        var found = hosts.Where(h =>
            h.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            h.Host.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            h.User.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            h.Note.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        // A saved match takes priority over parsing: typing "srv" while a host named "srv1" exists
        // lists that host instead of offering a direct connect.
        if (found.Count > 0)
        {
            foreach (var h in found)
                items.Add(MakeHostItem(h));
        }
        else
        {
            // user@host 직접 입력 → 즉시 연결 옵션
            var directEntry = ParseUserHost(q);
            if (directEntry != null)
            {
                items.Add(new LauncherItem(
                    $"연결: {directEntry.User}@{directEntry.Host}:{directEntry.Port}",
                    "Enter → Windows Terminal로 연결",
                    null, ("connect", directEntry), null, Symbol: "\uE968"));
                // 저장 후 연결도 제공
                items.Add(new LauncherItem("저장 후 연결", $"이름: {directEntry.Host}",
                    null, ("add_connect", directEntry), null, Symbol: "\uE710"));
            }
            else
            {
                items.Add(new LauncherItem("호스트를 찾을 수 없음", q, null, null, null, Symbol: "\uE783"));
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// Dispatches on the shape of item.Data set by GetItemsAsync and MakeHostItem; the hint items
    /// have null Data, match no case and do nothing.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        switch (item.Data)
        {
            case ("connect", SshHostEntry e):
                ConnectSsh(e);
                break;
            // Any saved entry with the same host, user and port (host and user compared ignoring
            // case) is removed first, so re-adding replaces the old name rather than listing the
            // pair twice; a different port counts as a separate host.
            case ("add", SshHostEntry entry):
            {
                // 전체 목록에서 중복 제거 후 다시 추가 (이름 포함)
                _settings.Settings.SshHosts.RemoveAll(h =>
                    h.Host.Equals(entry.Host, StringComparison.OrdinalIgnoreCase) &&
                    h.User.Equals(entry.User, StringComparison.OrdinalIgnoreCase) &&
                    h.Port == entry.Port);
                _settings.Settings.SshHosts.Add(entry);
                _settings.Save();
                NotificationService.Notify("SSH", $"'{entry.Name}' 호스트를 저장했습니다.");
                break;
            }
            // Unlike add, an existing match is kept and the new entry is dropped. The connection
            // goes ahead either way, and Save runs only when the list changed.
            case ("add_connect", SshHostEntry entry):
            {
                if (string.IsNullOrEmpty(entry.Name)) entry.Name = entry.Host;
                if (!_settings.Settings.SshHosts.Any(h =>
                        h.Host.Equals(entry.Host, StringComparison.OrdinalIgnoreCase) &&
                        h.User.Equals(entry.User, StringComparison.OrdinalIgnoreCase) &&
                        h.Port == entry.Port))
                {
                    _settings.Settings.SshHosts.Add(entry);
                    _settings.Save();
                }
                ConnectSsh(entry);
                break;
            }
            case ("del", string id):
            {
                var removed = _settings.Settings.SshHosts.RemoveAll(h => h.Id == id);
                // RemoveAll returns how many entries went; when the Id is no longer present, Save
                // and the notice are skipped.
                if (removed > 0)
                {
                    _settings.Save();
                    NotificationService.Notify("SSH", "호스트를 삭제했습니다.");
                }
                break;
            }
            // Saved-host items from MakeHostItem carry the bare entry rather than a tuple and
            // arrive here.
            case SshHostEntry directEntry:
                ConnectSsh(directEntry);
                break;
        }
        return Task.CompletedTask;
    }

    // ── 아이템 생성 ──────────────────────────────────────────────────────

    private static LauncherItem MakeHostItem(SshHostEntry h)
    {
        // Port 22 is left out of the subtitle, so a default host shows "root@srv" while another
        // shows "root@srv:2222"; the note is appended after a separator only when present.
        var portSuffix = h.Port != 22 ? $":{h.Port}" : "";
        var note = string.IsNullOrEmpty(h.Note) ? "" : $"  ·  {h.Note}";
        return new LauncherItem(h.Name, $"{h.User}@{h.Host}{portSuffix}{note}",
            null, h, null, Symbol: "\uE968");
    }

    /// <summary>
    /// Null and empty pass the check; otherwise containing any UnsafeChars member fails it.
    /// </summary>
    private static bool IsSafeArg(string? s) =>
        string.IsNullOrEmpty(s) || s.IndexOfAny(UnsafeChars) < 0;

    /// <summary>
    /// Tries launchers in a fixed order and returns after the first one it finds and starts. A
    /// Process.Start exception goes to the catch and becomes a notification; it does not fall
    /// through to the next launcher.
    /// </summary>
    private static void ConnectSsh(SshHostEntry h)
    {
        if (!IsSafeArg(h.Host) || !IsSafeArg(h.User))
        {
            NotificationService.Notify("SSH 오류", "호스트 또는 사용자 이름에 허용되지 않는 문자가 있습니다.");
            return;
        }

        try
        {
            // 1순위: Windows Terminal (wt.exe) + ssh
            var wt = FindExecutable("wt.exe");
            if (!string.IsNullOrEmpty(wt))
            {
                // wt.exe receives "ssh user@host -p 2222"; -p is added only for a non-default
                // port, and "user@" only when User is set.
                var portArg = h.Port != 22 ? $" -p {h.Port}" : "";
                var target  = string.IsNullOrEmpty(h.User) ? h.Host : $"{h.User}@{h.Host}";
                Process.Start(new ProcessStartInfo
                {
                    FileName        = wt,
                    Arguments       = $"ssh {target}{portArg}",
                    UseShellExecute = true,
                });
                return;
            }

            // 2순위: PuTTY
            var putty = FindExecutable("putty.exe");
            if (!string.IsNullOrEmpty(putty))
            {
                var target = string.IsNullOrEmpty(h.User) ? h.Host : $"{h.User}@{h.Host}";
                Process.Start(new ProcessStartInfo
                {
                    FileName        = putty,
                    Arguments       = $"-ssh {target} -P {h.Port}",
                    UseShellExecute = true,
                });
                return;
            }

            // 3순위: ssh.exe 직접
            var portFlag = h.Port != 22 ? $" -p {h.Port}" : "";
            // Last fallback, with no lookup: PowerShell starts with -NoExit so the window stays
            // open after ssh ends, and the ssh command is wrapped in double quotes inside
            // -Command.
            var sshCmd = string.IsNullOrEmpty(h.User)
                ? $"ssh {h.Host}{portFlag}"
                : $"ssh {h.User}@{h.Host}{portFlag}";

            Process.Start(new ProcessStartInfo
            {
                FileName        = "powershell.exe",
                Arguments       = $"-NoExit -Command \"{sshCmd}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            NotificationService.Notify("SSH 오류", ex.Message);
        }
    }

    /// <summary>
    /// Returns the first existing path, searching the PATH directories in order, then WindowsApps
    /// under local app data, then the top level of both Program Files folders. An empty string,
    /// never null, means not found, and that is what the callers test.
    /// </summary>
    private static string FindExecutable(string exe)
    {
        // PATH is split on ';' and each entry is trimmed, so blank or padded entries do not
        // disturb the search.
        var paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var dir in paths)
        {
            var full = Path.Combine(dir.Trim(), exe);
            if (File.Exists(full)) return full;
        }
        // WindowsApps alias
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var windowsApps = Path.Combine(local, "Microsoft\\WindowsApps", exe);
        if (File.Exists(windowsApps)) return windowsApps;
        // Program Files 경로
        string[] extras = [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), exe),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), exe),
        ];
        return extras.FirstOrDefault(File.Exists) ?? "";
    }

    /// <summary>
    /// "host", "user@host", "user@host:2222" 형식 파싱.
    /// </summary>
    private static SshHostEntry? ParseUserHost(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        string user = "";
        string rest = s;

        var atIdx = s.IndexOf('@');
        if (atIdx >= 0)
        {
            user = s[..atIdx];
            rest = s[(atIdx + 1)..];
        }

        int port = 22;
        var colonIdx = rest.LastIndexOf(':');
        if (colonIdx >= 0)
        {
            // Any text int.TryParse accepts becomes the port; no range limit is applied here.
            if (int.TryParse(rest[(colonIdx + 1)..], out var p))
            {
                port = p;
                rest = rest[..colonIdx];
            }
        }

        if (string.IsNullOrEmpty(rest)) return null;

        return new SshHostEntry
        {
            Id   = Guid.NewGuid().ToString(),
            Name = rest,
            Host = rest,
            Port = port,
            User = user,
        };
    }
}
