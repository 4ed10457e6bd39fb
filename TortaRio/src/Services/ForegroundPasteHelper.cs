using System.Runtime.InteropServices;

namespace TortaRio.Services;

internal static class ForegroundPasteHelper
{
    private const int SW_RESTORE = 9;
    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_V = 0x56;

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint hWnd);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, [MarshalAs(UnmanagedType.Bool)] bool fAttach);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern uint SendInput(uint nInputs, [MarshalAs(UnmanagedType.LPArray)] INPUT[] pInputs, int cbSize);

    public static async Task<bool> RestoreWindowAsync(
        nint hwnd,
        CancellationToken ct,
        int initialDelayMs = 220,
        int settleDelayMs = 60,
        int maxAttempts = 4)
    {
        if (hwnd == nint.Zero || !IsWindow(hwnd))
            return false;

        await Task.Delay(initialDelayMs, ct);

        if (IsIconic(hwnd))
            ShowWindow(hwnd, SW_RESTORE);

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var currentThreadId = GetCurrentThreadId();
            var windowThreadId = GetWindowThreadProcessId(hwnd, out _);
            var foreground = GetForegroundWindow();
            var foregroundThreadId = foreground != nint.Zero
                ? GetWindowThreadProcessId(foreground, out _)
                : 0;

            var attachedTarget = false;
            var attachedForeground = false;
            try
            {
                if (windowThreadId != 0 && windowThreadId != currentThreadId)
                {
                    AttachThreadInput(currentThreadId, windowThreadId, true);
                    attachedTarget = true;
                }

                if (foregroundThreadId != 0
                    && foregroundThreadId != currentThreadId
                    && foregroundThreadId != windowThreadId)
                {
                    AttachThreadInput(currentThreadId, foregroundThreadId, true);
                    attachedForeground = true;
                }

                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
            }
            finally
            {
                if (attachedForeground)
                    AttachThreadInput(currentThreadId, foregroundThreadId, false);
                if (attachedTarget)
                    AttachThreadInput(currentThreadId, windowThreadId, false);
            }

            await Task.Delay(settleDelayMs, ct);
            if (GetForegroundWindow() == hwnd)
                return true;
        }

        return GetForegroundWindow() == hwnd;
    }

    public static async Task<bool> PasteClipboardAsync(
        nint hwnd,
        CancellationToken ct,
        int initialDelayMs = 220)
    {
        if (!await RestoreWindowAsync(hwnd, ct, initialDelayMs))
            return false;

        await Task.Delay(40, ct);
        SendCtrlV();
        return true;
    }

    private static void SendCtrlV()
    {
        var inputs = new INPUT[]
        {
            KeyDown(VK_CONTROL),
            KeyDown(VK_V),
            KeyUp(VK_V),
            KeyUp(VK_CONTROL),
        };

        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    private static INPUT KeyDown(ushort vk) => new()
    {
        Type = INPUT_KEYBOARD,
        Ki = new KEYBDINPUT { wVk = vk },
    };

    private static INPUT KeyUp(ushort vk) => new()
    {
        Type = INPUT_KEYBOARD,
        Ki = new KEYBDINPUT { wVk = vk, dwFlags = KEYEVENTF_KEYUP },
    };

    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct INPUT
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(8)] public KEYBDINPUT Ki;
    }

    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }
}
