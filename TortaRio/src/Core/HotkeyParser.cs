/*
 * The static constructor fills one case-insensitive table from key names and aliases to
 * virtual-key codes. TryParse turns modifier words into flags and table names into the code.
 * Format writes modifiers in a fixed order, naming letters, digits, F-keys and numpad keys by
 * arithmetic and searching the table backward for the rest.
 */
namespace TortaRio.Core;

/// <summary>핫키 문자열을 Win32 가상 키 코드 + 수정키로 파싱하는 유틸리티.</summary>
public static class HotkeyParser
{
    /// <summary>
    /// OrdinalIgnoreCase lets "space" and "a" find "Space" and "A".
    /// </summary>
    private static readonly Dictionary<string, int> _keyMap;

    static HotkeyParser()
    {
        // The loops below add letters and digits under their own character codes, F1–F24 as
        // 0x70–0x87 and Num0–Num9 as 0x60–0x69.
        _keyMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Space"] = 0x20,
            ["Enter"] = 0x0D,
            ["Return"] = 0x0D,
            ["Tab"] = 0x09,
            ["Esc"] = 0x1B,
            ["Escape"] = 0x1B,
            ["Backspace"] = 0x08,
            ["Back"] = 0x08,
            ["Delete"] = 0x2E,
            ["Del"] = 0x2E,
            ["Insert"] = 0x2D,
            ["Ins"] = 0x2D,
            ["Home"] = 0x24,
            ["End"] = 0x23,
            ["PageUp"] = 0x21,
            ["PgUp"] = 0x21,
            ["PageDown"] = 0x22,
            ["PgDn"] = 0x22,
            ["PrintScreen"] = 0x2C,
            ["PrtSc"] = 0x2C,
            ["Snapshot"] = 0x2C,
            ["Pause"] = 0x13,
            ["Break"] = 0x13,
            ["ScrollLock"] = 0x91,
            ["Left"] = 0x25,
            ["Up"] = 0x26,
            ["Right"] = 0x27,
            ["Down"] = 0x28,
            ["`"] = 0xC0,
            ["Grave"] = 0xC0,
            ["-"] = 0xBD,
            ["="] = 0xBB,
            ["["] = 0xDB,
            ["]"] = 0xDD,
            ["\\"] = 0xDC,
            [";"] = 0xBA,
            ["'"] = 0xDE,
            [","] = 0xBC,
            ["."] = 0xBE,
            ["/"] = 0xBF,
        };

        // A-Z
        for (char c = 'A'; c <= 'Z'; c++)
            _keyMap[c.ToString()] = c;

        // 0-9
        for (char c = '0'; c <= '9'; c++)
            _keyMap[c.ToString()] = c;

        // F1-F24
        for (int i = 1; i <= 24; i++)
            _keyMap[$"F{i}"] = 0x6F + i;

        // Numpad0-9
        for (int i = 0; i <= 9; i++)
            _keyMap[$"Num{i}"] = 0x60 + i;
    }

    /// <summary>핫키 문자열을 파싱하여 수정키 플래그와 VK 코드를 반환한다.</summary>
    public static bool TryParse(string hotkey, out HotkeyDefinition result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(hotkey)) return false;

        // Empty parts are removed, so "Ctrl++" leaves only "Ctrl" and fails. Trimming lets "Ctrl +
        // A" parse.
        var parts = hotkey.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        bool ctrl = false, alt = false, shift = false, win = false;
        int? vk = null;

        // Modifiers may repeat in any order; among key names the last wins, so "A+B" gives B.
        foreach (var part in parts)
        {
            if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ||
                part.Equals("Control", StringComparison.OrdinalIgnoreCase))
            {
                ctrl = true;
            }
            else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase))
            {
                alt = true;
            }
            else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase))
            {
                shift = true;
            }
            else if (part.Equals("Win", StringComparison.OrdinalIgnoreCase) ||
                     part.Equals("Windows", StringComparison.OrdinalIgnoreCase))
            {
                win = true;
            }
            else if (_keyMap.TryGetValue(part, out int code))
            {
                vk = code;
            }
            else
            {
                return false; // Unknown key
            }
        }

        // Modifiers alone, such as "Ctrl+Alt", fail; result stays default.
        if (vk is null) return false;

        result = new HotkeyDefinition(vk.Value, ctrl, alt, shift, win);
        return true;
    }

    /// <summary>현재 핫키 정의를 사용자에게 표시하기 위한 문자열로 포맷한다.</summary>
    public static string Format(HotkeyDefinition def)
    {
        // "alt+ctrl+space" formats as "Ctrl+Alt+Space".
        var parts = new List<string>(5);
        if (def.Ctrl) parts.Add("Ctrl");
        if (def.Alt) parts.Add("Alt");
        if (def.Shift) parts.Add("Shift");
        if (def.Win) parts.Add("Win");
        parts.Add(VkToName(def.VkCode));
        return string.Join("+", parts);
    }

    /// <summary>
    /// 0x70 gives "F1" and 0x63 gives "Num3" without scanning the table.
    /// </summary>
    private static string VkToName(int vk)
    {
        // A-Z
        if (vk >= 0x41 && vk <= 0x5A) return ((char)vk).ToString();
        // 0-9
        if (vk >= 0x30 && vk <= 0x39) return ((char)vk).ToString();
        // F1-F24
        if (vk >= 0x70 && vk <= 0x87) return $"F{vk - 0x6F}";
        // Numpad
        if (vk >= 0x60 && vk <= 0x69) return $"Num{vk - 0x60}";

        // Search map
        string? found = null;
        // The longest alias wins: 0x0D gives "Return" over "Enter".
        foreach (var kvp in _keyMap)
        {
            if (kvp.Value == vk && (found is null || kvp.Key.Length > found.Length))
                found = kvp.Key;
        }
        // Unlisted codes print as uppercase hex, e.g. 7 gives "0x07".
        return found ?? $"0x{vk:X2}";
    }
}

public record struct HotkeyDefinition(int VkCode, bool Ctrl, bool Alt, bool Shift, bool Win);
