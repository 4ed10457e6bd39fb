/*
 * Converts between text shortcuts like "Ctrl+Shift+X" and a HotkeyDefinition of four modifier
 * flags plus a Windows virtual-key code. A case-insensitive table from names to codes, partly
 * filled by the static constructor, drives parsing. Format reverses it and always writes the
 * modifiers in Ctrl, Alt, Shift, Win order before the key name.
 */
namespace TortaRio.Core;

/// <summary>
/// 사용자가 설정한 핫키 문자열(예: "Alt+Space", "Ctrl+Shift+X")을 
/// 수정자 키와 Virtual Key Code로 파싱합니다.
/// </summary>
public static class HotkeyParser
{
    /// <summary>
    /// Several aliases share one code, such as Enter/Return and Del/Delete; parsing accepts any of
    /// them and formatting picks the longest.
    /// </summary>
    private static readonly Dictionary<string, int> _keyMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Space"]  = 0x20,
        ["Enter"]  = 0x0D,
        ["Return"] = 0x0D,
        ["Tab"]    = 0x09,
        ["Esc"]    = 0x1B,
        ["Escape"] = 0x1B,
        ["Backspace"] = 0x08,
        ["Back"]   = 0x08,
        ["Delete"] = 0x2E,
        ["Del"]    = 0x2E,
        ["Insert"] = 0x2D,
        ["Ins"]    = 0x2D,
        ["Home"]   = 0x24,
        ["End"]    = 0x23,
        ["PageUp"] = 0x21,
        ["PgUp"]   = 0x21,
        ["PageDown"] = 0x22,
        ["PgDn"]   = 0x22,
        ["PrintScreen"] = 0x2C,
        ["PrtSc"]  = 0x2C,
        ["Snapshot"] = 0x2C,
        ["Pause"]  = 0x13,
        ["Break"]  = 0x13,
        ["ScrollLock"] = 0x91,
        ["Left"]   = 0x25,
        ["Up"]     = 0x26,
        ["Right"]  = 0x27,
        ["Down"]   = 0x28,
        // 특수 문자
        ["`"]      = 0xC0,
        ["Grave"]  = 0xC0,
        ["-"]      = 0xBD,
        ["="]      = 0xBB,
        ["["]      = 0xDB,
        ["]"]      = 0xDD,
        ["\\"]     = 0xDC,
        [";"]      = 0xBA,
        ["'"]      = 0xDE,
        [","]      = 0xBC,
        ["."]      = 0xBE,
        ["/"]      = 0xBF,
    };

    /// <summary>
    /// Letters and digits map to their own character code, so "A" (or "a") is 0x41 and "7" is 0x37.
    /// F keys start at 0x70 (F3 is 0x72) and keypad digits start at 0x60.
    /// </summary>
    static HotkeyParser()
    {
        // A-Z
        for (char c = 'A'; c <= 'Z'; c++)
            _keyMap[c.ToString()] = (int)c;

        // 0-9
        for (char c = '0'; c <= '9'; c++)
            _keyMap[c.ToString()] = (int)c;

        // F1-F24
        for (int i = 1; i <= 24; i++)
            _keyMap[$"F{i}"] = 0x6F + i;

        // Num0-Num9 (키패드)
        for (int i = 0; i <= 9; i++)
            _keyMap[$"Num{i}"] = 0x60 + i;
    }

    /// <summary>
    /// 핫키 문자열을 파싱합니다.
    /// 예: "Alt+Space" -> (Ctrl=false, Alt=true, Shift=false, Win=false, VkCode=0x20)
    /// </summary>
    public static bool TryParse(string? hotkey, out HotkeyDefinition result)
    {
        // result stays default whenever false is returned.
        result = default;
        if (string.IsNullOrWhiteSpace(hotkey)) return false;

        // Pieces are trimmed, so "Ctrl + X" works. Because '+' is the separator and empty pieces
        // are dropped, "Ctrl++" leaves no main key and fails.
        var parts = hotkey.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var ctrl = false;
        var alt = false;
        var shift = false;
        var win = false;
        int? mainKey = null;

        foreach (var part in parts)
        {
            if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || part.Equals("Control", StringComparison.OrdinalIgnoreCase))
                ctrl = true;
            else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase))
                alt = true;
            else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase))
                shift = true;
            else if (part.Equals("Win", StringComparison.OrdinalIgnoreCase) || part.Equals("Windows", StringComparison.OrdinalIgnoreCase))
                win = true;
            else
            {
                // Any piece that is not a modifier must be a known key name or the whole string is
                // rejected. When several keys appear the last one wins, so "Ctrl+A+B" gives B.
                if (_keyMap.TryGetValue(part, out var vk))
                    mainKey = vk;
                else
                    return false;
            }
        }

        // Modifiers alone, such as "Ctrl+Shift", are rejected.
        if (mainKey == null) return false;

        result = new HotkeyDefinition(mainKey.Value, ctrl, alt, shift, win);
        return true;
    }

    /// <summary>
    /// 핫키 정의를 표시용 문자열로 변환합니다.
    /// 예: (Ctrl=false, Alt=true, Shift=false, Win=false, VkCode=0x20) -> "Alt+Space"
    /// </summary>
    public static string Format(HotkeyDefinition def)
    {
        // The output order is fixed, so "Shift+Ctrl+x" formats as "Ctrl+Shift+X".
        var parts = new List<string>(5);
        if (def.Ctrl) parts.Add("Ctrl");
        if (def.Alt) parts.Add("Alt");
        if (def.Shift) parts.Add("Shift");
        if (def.Win) parts.Add("Win");

        parts.Add(VkToName(def.VkCode));
        return string.Join("+", parts);
    }

    private static string VkToName(int vk)
    {
        // A-Z, 0-9는 직접 변환
        if (vk >= 0x41 && vk <= 0x5A) return ((char)vk).ToString();
        // Letters, digits, F keys and keypad digits are named by arithmetic that mirrors the
        // static constructor's loops; for example 0x72 gives "F3".
        if (vk >= 0x30 && vk <= 0x39) return ((char)vk).ToString();
        // F1-F24
        if (vk >= 0x70 && vk <= 0x87) return $"F{vk - 0x6F}";
        // Num0-9
        if (vk >= 0x60 && vk <= 0x69) return $"Num{vk - 0x60}";

        // 일반 키 (가장 긴 이름을 선호)
        string? best = null;
        // Any other code scans the whole table for its longest alias, so 0x0D yields "Return" and
        // 0x2C yields "PrintScreen".
        foreach (var (name, code) in _keyMap)
        {
            if (code == vk)
            {
                if (best == null || name.Length > best.Length)
                    best = name;
            }
        }

        // A code with no name comes back as hex, for example 7 as "0x07", which TryParse does not
        // accept.
        return best ?? $"0x{vk:X2}";
    }
}

/// <summary>핫키 정의 구조체</summary>
public record struct HotkeyDefinition(int VkCode, bool Ctrl, bool Alt, bool Shift, bool Win);
