/*
 * Expands text snippets as the user types, anywhere in Windows. App hands HandleKey to the global
 * keyboard hook as its KeyFilter. Letters and digits typed after ";" (the launcher's snippet
 * prefix) are gathered; a Space right after ";key" of a saved snippet is swallowed, the typed
 * trigger is erased with Backspaces and the snippet's text, with {{date}} and {{time}} filled in,
 * is typed in its place. Any other key ends the trigger. Launcher setting SnippetAutoExpand turns it
 * off.
 */
using System.Runtime.InteropServices;
using System.Text;
using TortaRio.Handlers;
using TortaRio.Services;

namespace TortaRio.Core;

public class SnippetExpander
{
    private const int VK_BACK = 0x08, VK_RETURN = 0x0D, VK_SPACE = 0x20, VK_OEM_1 = 0xBA;
    private readonly SettingsService _settings;
    private readonly StringBuilder _typed = new();

    public SnippetExpander(SettingsService settings) => _settings = settings;

    /// <summary>Sees each key-down's virtual-key code; true swallows the key.</summary>
    public bool HandleKey(int vk)
    {
        if (!_settings.Settings.Launcher.SnippetAutoExpand) { _typed.Clear(); return false; }
        switch (vk)
        {
            case VK_OEM_1: _typed.Clear().Append(';'); return false;
            case VK_BACK: if (_typed.Length > 0) _typed.Length--; return false;
            case >= 0x10 and <= 0x14 or >= 0xA0 and <= 0xA5: return false;   // Shift, Ctrl, Alt, Caps Lock
            case (>= 0x30 and <= 0x39) or (>= 0x41 and <= 0x5A):
                if (_typed.Length > 0) _typed.Append(char.ToLowerInvariant((char)vk));
                return false;
            case VK_SPACE when _typed.Length > 1:
                var key = _typed.ToString(1, _typed.Length - 1);
                var trigger = _typed.Length;
                _typed.Clear();
                var snippet = _settings.Settings.Snippets
                    .FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (snippet == null) return false;
                var text = SnippetHandler.Expand(snippet.Content, DateTime.Now);
                // Typed after the hook returns: the injected keys pass through this hook again.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Type(trigger, text));
                return true;
            default: _typed.Clear(); return false;
        }
    }

    private static void Type(int erase, string text)
    {
        var inputs = new List<NativeMethods.INPUT>();
        void Key(ushort vk, ushort scan, uint flags)
        {
            inputs.Add(new() { type = 1, u = new() { ki = new() { wVk = vk, wScan = scan, dwFlags = flags } } });
            inputs.Add(new() { type = 1, u = new() { ki = new() { wVk = vk, wScan = scan, dwFlags = flags | 0x0002 } } });
        }
        for (var i = 0; i < erase; i++) Key(VK_BACK, 0, 0);
        foreach (var c in text.Replace("\r\n", "\n"))
        {
            if (c == '\n') Key(VK_RETURN, 0, 0);
            else Key(0, c, 0x0004);   // KEYEVENTF_UNICODE
        }
        var sent = NativeMethods.SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<NativeMethods.INPUT>());
        if (sent != inputs.Count) LogService.Warn($"스니펫 확장 입력 실패 ({sent}/{inputs.Count})");
    }

    private static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT { public uint type; public InputUnion u; }

        /// <summary>The mouse member is the union's largest, so INPUT has the size SendInput expects.</summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT { public int dx; public int dy; public uint mouseData; public uint dwFlags; public uint time; public nint dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        public struct KEYBDINPUT { public ushort wVk; public ushort wScan; public uint dwFlags; public uint time; public nint dwExtraInfo; }
    }
}
