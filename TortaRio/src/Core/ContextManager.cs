/*
 * Saves and restores named window layouts by walking top-level windows through Win32 calls.
 * CaptureProfile keeps visible, non-minimized, titled, non-shell windows whose process path is
 * readable. For each one it records the rectangle, show state and monitor index, then replaces any
 * same-named profile in settings and saves. RestoreProfileAsync matches each snapshot to a running
 * window by executable path, starting the executable and polling briefly when none exists. It then
 * reapplies the show state and, for normal windows, the position and size. Every method looks
 * profiles up by name ignoring case, and each change is persisted through SettingsService.Save.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using TortaRio.Models;
using TortaRio.Services;

namespace TortaRio.Core;

/// <summary>
/// 현재 창 레이아웃을 워크스페이스 프로파일로 저장하고 복원합니다.
/// P/Invoke를 사용하여 Win32 API로 창 위치/크기/상태를 제어합니다.
/// </summary>
public class ContextManager
{
    /// <summary>
    /// Holds the profile list and the monitor-mismatch policy. All profile changes here are written
    /// back through its Save.
    /// </summary>
    private readonly SettingsService _settings;

    public ContextManager(SettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>현재 열린 창 레이아웃을 캡처하여 프로파일로 저장합니다.</summary>
    public WorkspaceProfile CaptureProfile(string name)
    {
        var snapshots  = new List<WindowSnapshot>();
        // 모니터 핸들 → 인덱스 맵 (단일 EnumDisplayMonitors 패스, O(1) 조회)
        var monitorMap = BuildMonitorMap();

        // Returning true from the callback continues enumeration. Every filter below returns true,
        // so a window that fails a check is skipped without ending the capture.
        EnumWindows((hWnd, _) =>
        {
            if (!IsWindowVisible(hWnd))                    return true;
            // Minimized windows are left out of the profile entirely.
            if (IsIconic(hWnd))                            return true;
            var title = GetWindowTitle(hWnd);
            if (string.IsNullOrWhiteSpace(title))          return true;
            if (IsSystemWindow(hWnd))                      return true;

            // Windows whose owning process path cannot be read, for example because the process
            // has exited, are skipped. GetProcessPath returns empty in those cases.
            var exePath = GetProcessPath(hWnd);
            if (string.IsNullOrEmpty(exePath))             return true;

            // The rectangle is the window's current screen bounds. For example, Left 100 and Right
            // 900 give Width 800.
            GetWindowRect(hWnd, out RECT rect);

            var wp = new WINDOWPLACEMENT { length = (uint)Marshal.SizeOf<WINDOWPLACEMENT>() };
            GetWindowPlacement(hWnd, out wp);
            // Only placement values 1, 2 and 3 are mapped by name. Any other value is stored as
            // Normal.
            string showCmd = wp.showCmd switch
            {
                1 => "Normal",
                2 => "Minimized",
                3 => "Maximized",
                _ => "Normal"
            };

            // Stored as the position of the nearest monitor in EnumDisplayMonitors order. A handle
            // unknown to the map becomes 0.
            int monitorIndex = GetMonitorIndex(hWnd, monitorMap);

            snapshots.Add(new WindowSnapshot
            {
                Exe    = exePath,
                Title  = title,
                Rect   = new WindowRect
                {
                    X      = rect.Left,
                    Y      = rect.Top,
                    Width  = rect.Right  - rect.Left,
                    Height = rect.Bottom - rect.Top
                },
                ShowCmd = showCmd,
                Monitor = monitorIndex
            });
            return true;
        }, IntPtr.Zero);

        var profile = new WorkspaceProfile
        {
            Name       = name,
            Windows    = snapshots,
            CreatedAt  = DateTime.Now
        };

        // 동일 이름 프로파일 교체
        var existing = _settings.Settings.Profiles
            .FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // The old entry is removed and the new one appended, so a recaptured profile moves to the
        // end of the list and takes the casing of the new name.
        if (existing is not null) _settings.Settings.Profiles.Remove(existing);

        _settings.Settings.Profiles.Add(profile);
        _settings.Save();

        LogService.Info($"프로필 '{name}' 저장 완료: {snapshots.Count}개 창");
        return profile;
    }

    /// <summary>저장된 프로파일 창 레이아웃을 복원합니다.</summary>
    public async Task<RestoreResult> RestoreProfileAsync(string name, CancellationToken ct = default)
    {
        var profile = _settings.Settings.Profiles
            .FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // A missing name is the only case that returns Success false. Per-window problems are
        // reported in the message while Success stays true.
        if (profile is null)
            return new RestoreResult(false, $"프로필 '{name}'을 찾을 수 없습니다.");

        var results      = new List<string>();
        // Counted once per restore from the monitors present now, then compared against each
        // snapshot's saved index.
        var monitorCount = GetMonitorCount();

        foreach (var snapshot in profile.Windows)
        {
            // Cancellation is checked before each window, so windows already restored stay as they
            // are.
            ct.ThrowIfCancellationRequested();

            // Matches the first visible top-level window whose process path equals the saved
            // executable, falling back to the first hidden one. Titles play no part, so snapshots
            // of the same executable resolve to the same window.
            var hWnd = FindMatchingWindow(snapshot);
            // A program is started only when no window matches and its saved path exists as a
            // file. A cancellation during the wait is not treated as a start failure and is
            // rethrown.
            if (hWnd == IntPtr.Zero && File.Exists(snapshot.Exe))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(snapshot.Exe) { UseShellExecute = true });
                    hWnd = await WaitForWindowAsync(snapshot.Exe, TimeSpan.FromSeconds(3), ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    results.Add($"⚠ {snapshot.Title}: 실행 실패 ({ex.Message})");
                    LogService.Warn($"앱 실행 실패: {snapshot.Exe} - {ex.Message}");
                    continue;
                }
            }

            // Reached both when the executable was missing and when its window did not appear
            // within three seconds.
            if (hWnd == IntPtr.Zero)
            {
                results.Add($"⏭ {snapshot.Title}: 창 없음, 건너뜀");
                continue;
            }

            // Saved indexes start at 0, so an index at or above the current count refers to a
            // missing monitor, for example index 2 with two monitors. Only the policy value "skip"
            // drops the window; any other value restores it at its saved coordinates.
            if (snapshot.Monitor >= monitorCount)
            {
                var policy = _settings.Settings.MonitorMismatch;
                if (policy == "skip") { results.Add($"⏭ {snapshot.Title}: 모니터 불일치, 건너뜀"); continue; }
            }

            try
            {
                int sw = snapshot.ShowCmd switch
                {
                    "Maximized" => 3,
                    "Minimized" => 2,
                    _           => 9   // SW_RESTORE
                };
                ShowWindow(hWnd, sw);

                // Only normal windows get explicit bounds, and the flags keep their z-order and
                // avoid activating them. Maximized and minimized windows keep the placement that
                // ShowWindow gives them.
                if (snapshot.ShowCmd == "Normal")
                {
                    SetWindowPos(hWnd, IntPtr.Zero,
                        snapshot.Rect.X, snapshot.Rect.Y,
                        snapshot.Rect.Width, snapshot.Rect.Height,
                        SWP_NOZORDER | SWP_NOACTIVATE);
                }

                results.Add($"✓ {snapshot.Title}: 복원 완료");
            }
            catch (Exception ex)
            {
                results.Add($"⚠ {snapshot.Title}: 복원 실패 ({ex.Message})");
                LogService.Warn($"창 복원 실패 (권한 문제 가능): {snapshot.Exe}");
            }
        }

        // The log line joins results with commas, while the returned message puts each on its own
        // line.
        LogService.Info($"프로필 '{name}' 복원: {string.Join(", ", results)}");
        return new RestoreResult(true, string.Join("\n", results));
    }

    /// <summary>프로파일을 삭제합니다.</summary>
    public bool DeleteProfile(string name)
    {
        var profile = _settings.Settings.Profiles
            .FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Returns false instead of throwing when no profile has that name, and settings stay
        // untouched.
        if (profile is null) return false;

        _settings.Settings.Profiles.Remove(profile);
        _settings.Save();
        return true;
    }

    /// <summary>프로파일 이름을 변경합니다.</summary>
    public bool RenameProfile(string oldName, string newName)
    {
        var profile = _settings.Settings.Profiles
            .FirstOrDefault(p => p.Name.Equals(oldName, StringComparison.OrdinalIgnoreCase));
        if (profile is null) return false;
        if (_settings.Settings.Profiles.Any(p => !ReferenceEquals(p, profile) &&
                p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase))) return false;

        // Only the first profile matching oldName is renamed, and newName is stored exactly as
        // given.
        profile.Name = newName;
        _settings.Save();
        return true;
    }

    // ─── 창 매칭 ─────────────────────────────────────────────

    private static IntPtr FindMatchingWindow(WindowSnapshot snapshot)
    {
        var found = IntPtr.Zero;
        var hidden = IntPtr.Zero;
        EnumWindows((hWnd, _) =>
        {
            var exePath = GetProcessPath(hWnd);
            // Each enumerated window costs a process lookup. Paths compare ignoring case, and zero
            // is returned when nothing matches.
            if (string.Equals(exePath, snapshot.Exe, StringComparison.OrdinalIgnoreCase))
            {
                if (!IsWindowVisible(hWnd))
                {
                    if (hidden == IntPtr.Zero) hidden = hWnd;
                    return true;
                }
                found = hWnd;
                return false; // 중지
            }
            return true;
        }, IntPtr.Zero);

        return found != IntPtr.Zero ? found : hidden;
    }

    private static async Task<IntPtr> WaitForWindowAsync(string exePath, TimeSpan timeout, CancellationToken ct)
    {
        // Polls every 200 ms until the deadline, so a three-second timeout makes about fifteen
        // checks. Only a visible match ends it early; a hidden one is returned at the deadline.
        // Cancellation ends the wait by throwing, either at the check or inside Task.Delay.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // Only Exe is set because matching reads nothing else from the snapshot.
            var hWnd = FindMatchingWindow(new WindowSnapshot { Exe = exePath });
            if (hWnd != IntPtr.Zero && IsWindowVisible(hWnd)) return hWnd;
            await Task.Delay(200, ct);
        }
        return FindMatchingWindow(new WindowSnapshot { Exe = exePath });
    }

    // ─── Win32 유틸 ───────────────────────────────────────────

    private static string GetWindowTitle(IntPtr hWnd)
    {
        // Longer titles are cut to fit the 256-character buffer, which includes the terminating
        // null.
        var sb = new StringBuilder(256);
        GetWindowText(hWnd, sb, sb.Capacity);
        return sb.ToString();
    }

    private static string GetProcessPath(IntPtr hWnd)
    {
        try
        {
            GetWindowThreadProcessId(hWnd, out uint pid);
            // A zero process id means the window could not be tied to a process, and it is treated
            // like an unreadable path.
            if (pid == 0) return "";
            using var proc = Process.GetProcessById((int)pid);
            // Empty when the main module is null or reading it throws, which callers treat as a
            // window to skip.
            return proc.MainModule?.FileName ?? "";
        }
        catch (Exception)
        {
            // 프로세스 종료 경쟁 시 GetProcessById 실패는 정상 케이스
            // 호출부에서 exePath가 비어있으면 스냅샷 제외 — 로깅 불필요
            return "";
        }
    }

    private static bool IsSystemWindow(IntPtr hWnd)
    {
        var sb = new StringBuilder(256);
        GetClassName(hWnd, sb, sb.Capacity);
        // The window is dropped when its class name exactly matches one of these four shell class
        // names, with case-sensitive comparison.
        return sb.ToString() is "Shell_TrayWnd" or "Progman" or "WorkerW" or "DV2ControlHost";
    }

    // ─── 멀티모니터 ───────────────────────────────────────────

    /// <summary>모니터 목록을 한 번만 순회하여 핸들 → 모니터 인덱스 맵을 구성합니다.</summary>
    private static Dictionary<IntPtr, int> BuildMonitorMap()
    {
        var monitors = new List<IntPtr>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
            (IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprc, IntPtr dwData) =>
            {
                monitors.Add(hMonitor);
                return true;
            }, IntPtr.Zero);
        // Each monitor's index is its position in enumeration order, so the second monitor
        // reported gets 1. Building the map once lets every captured window look its monitor up
        // without re-enumerating.
        return monitors.Select((hm, idx) => (hm, idx)).ToDictionary(t => t.hm, t => t.idx);
    }

    /// <summary>창 핸들에서 모니터 인덱스를 O(1) 조회합니다. BuildMonitorMap() 결과를 재활용합니다.</summary>
    private static int GetMonitorIndex(IntPtr hWnd, Dictionary<IntPtr, int> map)
    {
        // The nearest-monitor flag always yields a handle, even for off-screen windows. A handle
        // missing from the map, for example after a display change since the map was built, falls
        // back to 0.
        var hMon = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);
        return map.TryGetValue(hMon, out int idx) ? idx : 0;
    }

    /// <summary>
    /// Uses a fresh enumeration because restore must compare against the monitors attached now.
    /// </summary>
    private static int GetMonitorCount()
    {
        int count = 0;
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
            (IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprc, IntPtr dwData) =>
            {
                count++;
                return true;
            }, IntPtr.Zero);
        return count;
    }

    // ─── Win32 P/Invoke ──────────────────────────────────────

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    /// <summary>
    /// The rectangle parameter is passed by ref to match the native pointer argument. Callbacks
    /// return true to keep enumerating.
    /// </summary>
    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int  GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] private static extern int  GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
                                                                      int X, int Y, int cx, int cy, uint uFlags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip,
                                                                              MonitorEnumProc lpfnEnum, IntPtr dwData);

    private const uint SWP_NOZORDER     = 0x0004;
    private const uint SWP_NOACTIVATE   = 0x0010;
    private const uint MONITOR_DEFAULTTONEAREST = 0x02;

    [StructLayout(LayoutKind.Sequential)] private struct RECT  { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int x, y; }
    /// <summary>
    /// Sequential layout follows the native field order that GetWindowPlacement fills. Only showCmd
    /// is read afterwards.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINDOWPLACEMENT
    {
        public uint  length;
        public uint  flags;
        public uint  showCmd;
        public POINT ptMinPosition;
        public POINT ptMaxPosition;
        public RECT  rcNormalPosition;
    }
}

/// <summary>워크스페이스 복원 결과</summary>
public record RestoreResult(bool Success, string Message);
