/*
 * The global keyboard hook that App starts. A low-level hook (WH_KEYBOARD_LL) sees every key-down;
 * KeyFilter sees it first and may swallow it, then a press of the launcher hotkey or the capture
 * hotkey, with exactly its modifiers held, raises the matching event and is swallowed too.
 * SuspendHotkey lets the settings window record a new hotkey without opening the launcher.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using TortaRio.Services;

namespace TortaRio.Core;

public class InputListener : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    // Kept in a field so the delegate that Windows calls is never collected.
    private readonly LowLevelKeyboardProc _proc;
    private IntPtr _hook;
    private HotkeyDefinition? _hotkey;
    private HotkeyDefinition? _captureHotkey;

    public event EventHandler? HotkeyTriggered;
    public event EventHandler? CaptureHotkeyTriggered;
    public event EventHandler? HookFailed;

    /// <summary>Sees the virtual-key code of every key-down before the hotkeys; true swallows the key.</summary>
    public Func<int, bool>? KeyFilter { get; set; }

    /// <summary>While true the hotkeys raise nothing and pass through.</summary>
    public bool SuspendHotkey { get; set; }

    public InputListener() => _proc = HookProc;

    /// <summary>A text that HotkeyParser cannot read leaves the launcher hotkey unset.</summary>
    public void UpdateHotkey(string hotkey) =>
        _hotkey = HotkeyParser.TryParse(hotkey, out var def) ? def : null;

    public void UpdateCaptureHotkey(string hotkey, bool enabled) =>
        _captureHotkey = enabled && HotkeyParser.TryParse(hotkey, out var def) ? def : null;

    public void Start()
    {
        if (_hook != IntPtr.Zero) return;
        using var module = Process.GetCurrentProcess().MainModule;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
        if (_hook == IntPtr.Zero)
        {
            LogService.Error($"키보드 훅 설치 실패 (Win32 {Marshal.GetLastWin32Error()})");
            HookFailed?.Invoke(this, EventArgs.Empty);
        }
    }

    private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))
        {
            var vk = Marshal.ReadInt32(lParam);   // KBDLLHOOKSTRUCT.vkCode
            if (KeyFilter?.Invoke(vk) == true) return 1;
            if (!SuspendHotkey)
            {
                if (Matches(_hotkey, vk)) { HotkeyTriggered?.Invoke(this, EventArgs.Empty); return 1; }
                if (Matches(_captureHotkey, vk)) { CaptureHotkeyTriggered?.Invoke(this, EventArgs.Empty); return 1; }
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private static bool Matches(HotkeyDefinition? def, int vk) =>
        def is { } d && d.VkCode == vk
        && d.Ctrl == IsDown(VK_CONTROL) && d.Alt == IsDown(VK_MENU) && d.Shift == IsDown(VK_SHIFT)
        && d.Win == (IsDown(VK_LWIN) || IsDown(VK_RWIN));

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    public void Dispose()
    {
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }
}
