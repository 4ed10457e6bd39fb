/*
 * Remembers the window that had focus just before the launcher is shown, so focus can later be
 * returned to it.
 */
using System.Runtime.InteropServices;

namespace TortaRio.Services;

/// <summary>
/// 포그라운드 윈도우를 추적하여 런처 호출 전 창으로 포커스를 복원합니다.
/// 텍스트 선택 액션 실행 후 원래 창으로 돌아가는 용도.
/// </summary>
internal static class WindowTracker
{
    /// <summary>런처 호출 직전의 포그라운드 윈도우 핸들.</summary>
    public static nint PreviousWindow { get; private set; } = nint.Zero;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>현재 포그라운드 윈도우를 저장합니다. 런처 표시 직전에 호출.</summary>
    public static void Capture()
    {
        var hwnd = GetForegroundWindow();
        // A zero handle is ignored, keeping the last valid capture.
        if (hwnd != nint.Zero) PreviousWindow = hwnd;
    }
}
