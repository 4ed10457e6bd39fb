/*
 * The "snap" prefix: moves the window that had focus before the launcher opened into one part of
 * its monitor's work area: a half (left, right, top, bottom), a quarter (tl, tr, bl, br), the
 * middle (center) or all of it (full).
 */
using System.Runtime.InteropServices;
using TortaRio.Services;

namespace TortaRio.Handlers;

public class SnapHandler : IActionHandler
{
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

    private const uint MONITOR_DEFAULTTONEAREST = 2, SWP_NOZORDER = 0x0004;
    private const int SW_RESTORE = 9;

    // layout, title, x, y, width, height as fractions of the work area
    private static readonly (string Name, string Title, double X, double Y, double W, double H)[] Layouts =
    [
        ("left",   "왼쪽 절반",   0,    0,    0.5, 1),
        ("right",  "오른쪽 절반", 0.5,  0,    0.5, 1),
        ("top",    "위쪽 절반",   0,    0,    1,   0.5),
        ("bottom", "아래쪽 절반", 0,    0.5,  1,   0.5),
        ("tl",     "왼쪽 위 1/4", 0,    0,    0.5, 0.5),
        ("tr",     "오른쪽 위 1/4", 0.5, 0,   0.5, 0.5),
        ("bl",     "왼쪽 아래 1/4", 0,  0.5,  0.5, 0.5),
        ("br",     "오른쪽 아래 1/4", 0.5, 0.5, 0.5, 0.5),
        ("center", "가운데",      0.15, 0.1,  0.7, 0.8),
        ("full",   "전체 화면",   0,    0,    1,   1),
    ];

    public string Prefix => "snap";

    public PluginMetadata Metadata => new("Snap", "창 분할 레이아웃", "1.0", "AX", "창을 화면의 특정 영역에 즉시 스냅");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = Layouts.Where(l => l.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase))
            .Select(l => new LauncherItem($"snap {l.Name}", l.Title, null, l, null, "\uE8A0"))
            .ToList();
        if (items.Count == 0)
            items.Add(new LauncherItem($"알 수 없는 레이아웃: {q}", "left · right · top · bottom · tl · tr · bl · br · center · full", null, null, null, "\uE783"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not ValueTuple<string, string, double, double, double, double> l) return Task.CompletedTask;
        var hwnd = WindowTracker.PreviousWindow;
        if (hwnd == IntPtr.Zero) return Task.CompletedTask;
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info);
        var w = info.rcWork.Right - info.rcWork.Left;
        var h = info.rcWork.Bottom - info.rcWork.Top;
        ShowWindow(hwnd, SW_RESTORE);
        SetWindowPos(hwnd, IntPtr.Zero, info.rcWork.Left + (int)(w * l.Item3), info.rcWork.Top + (int)(h * l.Item4),
            (int)(w * l.Item5), (int)(h * l.Item6), SWP_NOZORDER);
        SetForegroundWindow(hwnd);
        return Task.CompletedTask;
    }
}
