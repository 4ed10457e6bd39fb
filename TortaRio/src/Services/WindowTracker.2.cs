/*
 * Keeps the last non-zero foreground window handle seen by Capture; a zero result leaves the
 * earlier handle in place.
 */
using System.Runtime.InteropServices;

namespace TortaRio.Services;

/// <summary>정적 이전 윈도우 추적기.</summary>
internal static class WindowTracker
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    public static nint PreviousWindow { get; private set; } = nint.Zero;

    public static void Capture()
    {
        var fg = GetForegroundWindow();
        if (fg == nint.Zero) return;
        PreviousWindow = fg;    // 자기창 포함 항상 갱신
    }
}
