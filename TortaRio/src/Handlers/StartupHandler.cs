/*
 * Lists programs set to start with Windows. On every query it reads the Run and RunOnce registry
 * keys under the current-user and local-machine hives, plus the .lnk shortcuts in both startup
 * folders. GetItemsAsync gathers everything through CollectAllEntries, then shows a grouped
 * summary, folder-open items, a keyword search or a plain filter. Entry items carry ("copy",
 * command) and folder items carry ("open_folder", path); ExecuteAsync either copies the command to
 * the clipboard or opens the folder, and the shown code only reads the registry and folders.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 시작 프로그램 조회 핸들러.
/// startup — 목록 (레지스트리 Run + 시작 폴더)
/// startup folder — 시작 폴더 열기
/// startup search {검색어} — 검색
/// </summary>
public class StartupHandler : IActionHandler
{
    public string Prefix => "startup";

    public PluginMetadata Metadata => new(
        Id:   "Startup",
        Name: "Startup",
        Description: "시작 프로그램 조회 — 레지스트리 · 폴더 · 필터",
        Version: "1.0",
        Author: "Orbis Labs");

    /// <summary>
    /// Subkeys read under HKEY_CURRENT_USER; the second value becomes the Scope label that groups
    /// and orders the summary.
    /// </summary>
    private static readonly (string Key, string Scope)[] RegKeys =
    [
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",    "현재 사용자"),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "현재 사용자 (1회)"),
        (@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "현재 사용자 (32bit)"),
    ];

    /// <summary>
    /// The same subkeys read under HKEY_LOCAL_MACHINE, with their own labels, so entries from the
    /// two hives fall into separate groups.
    /// </summary>
    private static readonly (string Key, string Scope)[] RegKeysHKLM =
    [
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",    "모든 사용자"),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "모든 사용자 (1회)"),
        (@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "모든 사용자 (32bit)"),
    ];

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q     = query.Trim();
        var items = new List<LauncherItem>();
        // Collected before the query is examined, so even the "folder" command reads every
        // registry key and folder.
        var all   = CollectAllEntries();

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem($"시작 프로그램  {all.Count}개", "레지스트리 + 시작 폴더",
                null, null, null, Symbol: "\uE7FC"));
            // The empty path in this item's Data makes ExecuteAsync fall back to the current
            // user's startup folder.
            items.Add(new LauncherItem("startup folder", "시작 폴더 열기",
                null, ("open_folder", ""), null, Symbol: "\uE7FC"));

            // Groups are ordered by the Scope text itself. Each group shows at most 10 entries,
            // although its header counts all of them, so the rest are reachable only through
            // search or the filter.
            foreach (var grp in all.GroupBy(e => e.Scope).OrderBy(g => g.Key))
            {
                items.Add(new LauncherItem($"── {grp.Key} ({grp.Count()}개) ──", "",
                    null, null, null, Symbol: "\uE7FC"));
                foreach (var e in grp.Take(10))
                    items.Add(MakeEntryItem(e));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Splits into at most two pieces, so the keyword keeps its inner spaces: "search microsoft
        // teams" looks for "microsoft teams".
        var parts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var verb  = parts[0].ToLowerInvariant();

        if (verb == "folder")
        {
            items.Add(new LauncherItem("시작 폴더 열기 (현재 사용자)",
                GetStartupFolderUser(), null, ("open_folder", GetStartupFolderUser()), null, Symbol: "\uE7FC"));
            items.Add(new LauncherItem("시작 폴더 열기 (모든 사용자)",
                GetStartupFolderCommon(), null, ("open_folder", GetStartupFolderCommon()), null, Symbol: "\uE7FC"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // "search ..." or "find ..."
        if (verb == "search" || verb == "find")
        {
            var keyword = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
            if (string.IsNullOrWhiteSpace(keyword))
            {
                items.Add(new LauncherItem("검색어 입력", "예: startup search teams", null, null, null, Symbol: "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            // Search matches the name or the full command text, ignoring case, and unlike the
            // plain filter it returns every hit.
            var found = all.Where(e => e.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                                       e.Command.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count == 0)
                items.Add(new LauncherItem("결과 없음", $"'{keyword}' 항목 없음", null, null, null, Symbol: "\uE946"));
            else
                foreach (var e in found) items.Add(MakeEntryItem(e));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 일반 필터
        var filter = q.ToLowerInvariant();
        // Text that is not a known verb is used whole as the filter, and at most 15 results are
        // shown.
        var matched = all.Where(e =>
            e.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
            e.Command.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        if (matched.Count == 0)
        {
            items.Add(new LauncherItem("결과 없음", $"'{q}' 항목 없음", null, null, null, Symbol: "\uE946"));
        }
        else
        {
            foreach (var e in matched.Take(15))
                items.Add(MakeEntryItem(e));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is ("copy", string cmd))
        {
            try
            {
                // Invoke runs the copy on the WPF dispatcher thread, which Clipboard needs as an
                // STA thread; any failure is reported as a notice instead of being thrown.
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(cmd));
                Services.NotificationService.Notify("Startup", "클립보드에 복사했습니다.");
            }
            catch { Services.NotificationService.Notify("Startup", "클립보드에 복사하지 못했습니다."); }
        }
        else if (item.Data is ("open_folder", string path))
        {
            // An empty path, from the summary's folder item, falls back to the current user's
            // startup folder.
            var folder = string.IsNullOrEmpty(path) ? GetStartupFolderUser() : path;
            try
            {
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Services.NotificationService.Notify("Startup", $"폴더 열기 실패: {ex.Message}");
            }
        }
        return Task.CompletedTask;
    }

    // ── 데이터 수집 ──────────────────────────────────────────────────

    private record StartupEntry(string Name, string Command, string Scope, string Source);

    /// <summary>
    /// Collects current-user keys first, then machine keys, then the user and common folders; a key
    /// or folder that is missing adds nothing.
    /// </summary>
    private static List<StartupEntry> CollectAllEntries()
    {
        var entries = new List<StartupEntry>();

        // HKCU 레지스트리
        foreach (var (key, scope) in RegKeys)
            entries.AddRange(ReadRegistryRun(Microsoft.Win32.Registry.CurrentUser, key, scope));

        // HKLM 레지스트리
        foreach (var (key, scope) in RegKeysHKLM)
            entries.AddRange(ReadRegistryRun(Microsoft.Win32.Registry.LocalMachine, key, scope));

        // 시작 폴더 (현재 사용자 · 모든 사용자)
        entries.AddRange(ReadStartupFolder(GetStartupFolderUser(), "현재 사용자 (폴더)"));
        entries.AddRange(ReadStartupFolder(GetStartupFolderCommon(), "모든 사용자 (폴더)"));

        return entries;
    }

    /// <summary>
    /// Because this is an iterator, the key is opened only when AddRange enumerates it. An
    /// exception while opening yields no entries, each value name becomes one entry, and a null
    /// value becomes an empty command.
    /// </summary>
    private static IEnumerable<StartupEntry> ReadRegistryRun(Microsoft.Win32.RegistryKey hive, string path, string scope)
    {
        Microsoft.Win32.RegistryKey? key;
        try { key = hive.OpenSubKey(path); }
        catch { yield break; }

        if (key is null) yield break;

        // The key is disposed when enumeration ends or the caller stops early.
        using (key)
        {
            foreach (var name in key.GetValueNames())
            {
                var val = key.GetValue(name)?.ToString() ?? "";
                yield return new StartupEntry(name, val, scope, path);
            }
        }
    }

    /// <summary>
    /// Only *.lnk files directly in the folder are listed, and the command recorded for each is the
    /// shortcut file's own path.
    /// </summary>
    private static IEnumerable<StartupEntry> ReadStartupFolder(string folderPath, string scope)
    {
        if (!Directory.Exists(folderPath)) yield break;
        foreach (var f in Directory.EnumerateFiles(folderPath, "*.lnk"))
            yield return new StartupEntry(Path.GetFileNameWithoutExtension(f), f, scope, folderPath);
    }

    private static string GetStartupFolderUser() =>
        Environment.GetFolderPath(Environment.SpecialFolder.Startup);

    private static string GetStartupFolderCommon() =>
        Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);

    private static LauncherItem MakeEntryItem(StartupEntry e)
    {
        // The subtitle cuts the command to 70 characters plus an ellipsis, while the copy action
        // keeps the full text.
        var shortCmd = e.Command.Length > 70 ? e.Command[..70] + "…" : e.Command;
        return new LauncherItem(
            e.Name,
            $"{e.Scope}  ·  {shortCmd}",
            null,
            ("copy", e.Command),
            null,
            Symbol: "\uE7FC");
    }
}
