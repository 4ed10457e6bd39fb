/*
 * Lists the visible, titled top-level windows of other processes and switches focus to the one
 * chosen. GetItemsAsync takes a fresh snapshot through EnumWindows on every call, filters it by
 * title or process name, and stores each window handle as the row's Data. ExecuteAsync restores
 * that handle if it is minimised, then brings it to the foreground. No state is kept between
 * calls.
 */
using System.Runtime.InteropServices;
using System.Text;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// <c>win</c> 프리픽스 — 현재 열린 창 목록을 표시하고 선택한 창으로 포커스를 이동합니다.
/// "win" 입력 시 전체 창 목록, "win {검색어}" 입력 시 제목 기반 필터.
/// </summary>
public class WindowSwitchHandler : IActionHandler
{
    public string Prefix => "win";

    public PluginMetadata Metadata => new(
        Name: "WindowSwitch",
        Description: "윈도우 포커스 스위처 — win",
        Version: "1.0",
        Author: "Contoso");

    #region Win32 P/Invoke

    /// <summary>
    /// EnumWindows calls this once per top-level window; returning true continues the enumeration
    /// and false stops it.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    /// <summary>
    /// The ShowWindow command that returns a minimised window to its previous size and position.
    /// </summary>
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int GetWindowText(nint hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    #endregion

    private record WindowInfo(
        nint Handle,
        string Title,
        string ProcessName,
        bool IsMinimized);

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var windows = GetOpenWindows();

        // The filter ignores case. When the process lookup failed, the name is empty and a window
        // can then match only by its title.
        if (!string.IsNullOrWhiteSpace(q))
        {
            // 제목 또는 프로세스명에 검색어 포함
            windows = windows.Where(w =>
                w.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                w.ProcessName.Contains(q, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Rows returned here carry no handle, so executing them does nothing.
        if (!windows.Any())
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(
            [
                new LauncherItem(
                    string.IsNullOrWhiteSpace(q) ? "열린 창이 없습니다" : $"'{q}'에 해당하는 창 없음",
                    "win 뒤에 프로세스명 또는 창 제목 입력",
                    Symbol: "\uE946")
            ]);
        }

        // Only the first 15 windows become rows, while the header reports the full match count.
        // Titles over 60 characters are cut to 57 plus an ellipsis, so a 70-character title shows
        // as 58.
        var items = windows.Take(15).Select(w => new LauncherItem(
            Title: w.Title.Length > 60 ? w.Title[..57] + "…" : w.Title,
            Subtitle: $"{w.ProcessName}  ·  {(w.IsMinimized ? "[최소화됨]  ·  " : "")}Enter → 전환",
            Icon: null,
            Data: w.Handle,
            Symbol: "\uE7F4"
        )).ToList();

        // 안내 항목 추가
        items.Insert(0, new LauncherItem(
            $"열린 창 {windows.Count}개",
            "Enter → 해당 창으로 즉시 전환",
            Symbol: "\uE946"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // The handle arrives boxed as nint, so header and empty rows fail this pattern. The window
        // is restored first because SetForegroundWindow alone leaves a minimised window minimised.
        if (item.Data is nint hWnd && hWnd != nint.Zero)
        {
            if (IsIconic(hWnd))
                ShowWindow(hWnd, SW_RESTORE);

            SetForegroundWindow(hWnd);
        }

        return Task.CompletedTask;
    }

    // ─── Win32 EnumWindows ──────────────────────────────────────────────────

    private static List<WindowInfo> GetOpenWindows()
    {
        var result = new List<WindowInfo>();
        // The desktop shell window is skipped by comparing handles.
        var shellWnd = GetShellWindow();
        // Compared with each window's owner below to leave the launcher's own windows out.
        var currentName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

        EnumWindows((hWnd, _) =>
        {
            if (hWnd == shellWnd) return true;
            if (!IsWindowVisible(hWnd)) return true;

            var len = GetWindowTextLength(hWnd);
            if (len == 0) return true; // 제목 없는 창 제외

            // The capacity is the length plus one for the terminating null that GetWindowText
            // writes, and passing it as nMaxCount keeps the text within the buffer.
            var sb = new StringBuilder(len + 1);
            GetWindowText(hWnd, sb, sb.Capacity);
            var title = sb.ToString();

            // 창을 소유한 프로세스명 조회
            string processName = "";
            try
            {
                // When the process has exited or cannot be opened, GetProcessById throws and the
                // name stays empty. The window is then still listed, because no exclusion below
                // matches an empty name.
                GetWindowThreadProcessId(hWnd, out var pid);
                processName = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName;
            }
            catch { }

            // 런처 자신 제외
            if (processName == currentName) return true;

            // 작업 표시줄, 시스템 창 제외
            if (processName is "ApplicationFrameHost" or "ShellExperienceHost" or "SearchHost"
                               or "StartMenuExperienceHost" or "TextInputHost")
                return true;

            // IsIconic is sampled now so the subtitle can mark minimised windows. Every path
            // returns true, so enumeration always covers all windows.
            result.Add(new WindowInfo(hWnd, title, processName, IsIconic(hWnd)));
            return true;
        }, nint.Zero);

        return result;
    }
}
