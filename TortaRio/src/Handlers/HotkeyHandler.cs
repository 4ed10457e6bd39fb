/*
 * Lists the user's custom global hotkeys from settings in the launcher and runs the target of the
 * one that is chosen. GetItemsAsync filters the CustomHotkeys list by the query and puts each
 * HotkeyAssignment into its item's Data. ExecuteAsync passes that assignment to
 * ExecuteHotkeyTarget, which starts a process according to the Type. A "__open_settings__" string
 * in Data instead opens the settings window through the App.
 */
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;
using System.Diagnostics;
using System.IO;

using System.Windows;
using System.Windows.Threading;
// ProcessStartInfo는 System.Diagnostics에만 존재
namespace TortaRio.Handlers;

/// <summary>
/// 전용 핫키 핸들러 — 사용자가 등록한 항목(앱·URL·폴더·명령)의 전용 글로벌 단축키를 관리합니다.
/// 런처에서 핫키를 검색해서 바로 실행하거나, 등록 단축키를 미리 확인합니다.
/// </summary>
public class HotkeyHandler : IActionHandler
{
    private readonly SettingsService _settings;

    public HotkeyHandler(SettingsService? settings = null)
    {
        // The settings service may be null. GetItemsAsync then treats the hotkey list as empty.
        _settings = settings!;
    }

    public string Prefix => "hotkey";
    public PluginMetadata Metadata => new("HotkeyManager", "전용 핫키 목록 관리", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var items = new List<LauncherItem>();
        var hotkeys = _settings?.Settings.CustomHotkeys ?? new List<HotkeyAssignment>();

        if (hotkeys.Count == 0)
        {
            items.Add(new LauncherItem(
                "등록된 전용 핫키 없음",
                "설정 → 전용 핫키 탭에서 항목별 글로벌 단축키를 등록하세요",
                Symbol: "\uE713",
                Data: "__open_settings__"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // An empty filter keeps every hotkey. Otherwise a hotkey is kept when the text is a
        // case-insensitive substring of its label, its key combination or its target.
        var filter = query.Trim().ToLowerInvariant();
        foreach (var h in hotkeys)
        {
            if (string.IsNullOrEmpty(filter) ||
                h.Label.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                h.Hotkey.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                h.Target.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                var icon = h.Type switch
                {
                    "url"     => "\uE774",
                    "folder"  => "\uE8B7",
                    "command" => "\uE756",
                    _         => "\uECAA"
                };
                // Without a label, the target's file name is shown instead. For example,
                // "C:\Tools\app.exe" displays as "app".
                var displayName = string.IsNullOrWhiteSpace(h.Label)
                    ? Path.GetFileNameWithoutExtension(h.Target)
                    : h.Label;
                items.Add(new LauncherItem(
                    $"[{h.Hotkey}]  {displayName}",
                    h.Target,
                    Symbol: icon,
                    Data: h));
            }
        }

        // The settings shortcut is always added last, even when the filter matched nothing.
        items.Add(new LauncherItem(
            "전용 핫키 설정 열기",
            "설정 → 전용 핫키 탭에서 핫키를 추가하거나 제거합니다",
            Symbol: "\uE713",
            Data: "__open_settings__"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string s && s == "__open_settings__")
        {
            // The App cast is null-checked, so if the application is not an App, nothing opens.
            Application.Current.Dispatcher.Invoke(() =>
                (Application.Current as App)?.OpenSettingsFromChat());
            return Task.CompletedTask;
        }

        if (item.Data is not HotkeyAssignment hotkey)
            return Task.CompletedTask;

        ExecuteHotkeyTarget(hotkey.Target, hotkey.Type);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Failures are caught and logged, not thrown, so a bad target does not reach the caller.
    /// </summary>
    internal static void ExecuteHotkeyTarget(string target, string type)
    {
        try
        {
            switch (type)
            {
                case "url":
                    // Shell execution lets the default handler open the URL.
                    Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
                    break;
                case "folder":
                    Process.Start("explorer.exe", target);
                    break;
                case "command":
                    // The target is split at the first space into program and arguments. For
                    // example, "code C:\proj" runs "code" with "C:\proj". An empty target leaves
                    // no parts, and the resulting exception is logged below.
                    var parts = target.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    var exe = parts[0];
                    var args = parts.Length > 1 ? parts[1] : "";
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exe,
                        Arguments = args,
                        UseShellExecute = true
                    });
                    break;
                default:
                    // Any other type, including apps, is opened through the shell, so documents
                    // open with their associated program.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = target,
                        UseShellExecute = true
                    });
                    break;
            }
            // Only reached when the start call returned without throwing.
            LogService.Info($"전용 핫키 실행: {target} ({type})");
        }
        catch (Exception ex)
        {
            LogService.Error($"전용 핫키 실행 오류: {target} — {ex.Message}");
        }
    }
}
