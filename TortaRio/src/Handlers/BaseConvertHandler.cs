/*
 * Turns the text after the "base" prefix into result rows that show one integer in decimal, hex,
 * binary and octal, or that convert between ASCII codes and characters. GetItemsAsync picks a mode
 * from the tokens. A leading "ascii" sends the rest to BuildAsciiItems. A second token "to"
 * formats one target through ConvertToBase. Otherwise TryParseNumber reads the first token for
 * BuildConversionItems, and short ASCII text is the fallback. Copyable rows carry a ("copy", text)
 * tuple in Data, which ExecuteAsync puts on the clipboard.
 */
using System.Windows;

namespace TortaRio.Handlers;

/// <summary>
/// 진수 변환기 핸들러 — 2/8/10/16진수 변환 + ASCII 코드 변환.
///
/// 트리거: "base "
///   base 255              → 10진수 255의 2/8/16진수 표시
///   base 0xFF             → 16진수 0xFF의 10/2/8진수 표시
///   base 0b11111111       → 2진수의 10/8/16진수 표시
///   base 0o377            → 8진수의 10/2/16진수 표시
///   base ascii 65         → 코드 65 → 문자 'A'
///   base ascii A          → 문자 'A' → 코드 65 (HEX/BIN/OCT)
///   base 255 to hex       → 255 → 0xFF
///   base 0xFF to dec      → 0xFF → 255
/// </summary>
public class BaseConvertHandler : IActionHandler
{
    public string? Prefix => "base";

    public PluginMetadata Metadata => new(
        "BaseConvert",
        "진수 변환기 — 2 · 8 · 10 · 16진수 · ASCII",
        "1.0",
        "AX");

    /// <summary>
    /// Builds the whole list synchronously and returns it as an already completed task; the token
    /// is not consulted. In the plain numeric path only the first token is parsed, so "base 255
    /// xyz" shows the same rows as "base 255".
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("진수 변환기", "예: base 255  /  base 0xFF  /  base 0b1010  /  base ascii 65", Symbol: "\uE8C4"));
            items.Add(new LauncherItem("base 255",    "10진수 → 2/8/16진수", Symbol: "\uE8C4"));
            items.Add(new LauncherItem("base 0xFF",   "16진수 → 10/2/8진수", Symbol: "\uE8C4"));
            items.Add(new LauncherItem("base 0b1111", "2진수  → 10/8/16진수", Symbol: "\uE8C4"));
            items.Add(new LauncherItem("base ascii 65", "ASCII 코드 변환", Symbol: "\uE8C4"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Runs of spaces collapse. Because q is non-blank, parts always has at least one element,
        // so reading parts[0] is safe.
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // ── ascii 모드 ─────────────────────────────────────────────────────────
        if (parts[0].Equals("ascii", StringComparison.OrdinalIgnoreCase) && parts.Length >= 2)
        {
            // The remaining tokens are rejoined with single spaces, so "ascii hi there" also lists
            // the space as code 32. A lone "ascii" has no second token and falls through to the
            // plain path, where its letters are listed one by one.
            var rest = string.Join(" ", parts.Skip(1));
            items.AddRange(BuildAsciiItems(rest));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 기본 입력 파싱 ──────────────────────────────────────────────────────

        // "255 to hex" / "255 to 16" 패턴
        if (parts.Length >= 3 && parts[1].Equals("to", StringComparison.OrdinalIgnoreCase))
        {
            // If the source does not parse, the list stays empty and no error row is shown. An
            // unknown target such as "to base5" makes ConvertToBase return null, which gives the
            // error row.
            if (TryParseNumber(parts[0], out long srcVal))
            {
                var result = ConvertToBase(srcVal, parts[2].ToLowerInvariant());
                if (result != null)
                    items.Add(new LauncherItem(result, $"{parts[0]} → {parts[2].ToLowerInvariant()}", Symbol: "\uE8C4", Data: ("copy", result)));
                else
                    items.Add(new LauncherItem("알 수 없는 진수", "bin/oct/dec/hex 중 하나를 지정하세요", Symbol: "\uE783"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 단순 숫자/접두사 입력
        if (TryParseNumber(parts[0], out long val))
        {
            // A token like "cafe" counts as bare hex and gives 51966. "A" is too short for that
            // rule, so it fails here and reaches the ASCII branch, giving code 65.
            items.AddRange(BuildConversionItems(val, parts[0]));
        }
        else
        {
            // ASCII 문자 입력 시도
            if (q.Length <= 8 && q.All(c => c >= 32 && c < 128))
                items.AddRange(BuildAsciiItems(q));
            else
                items.Add(new LauncherItem("파싱 실패", $"'{q}'을(를) 숫자로 해석할 수 없습니다", Symbol: "\uE783"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only rows whose Data is the ("copy", text) tuple act; help and error rows carry no Data
        // and do nothing. The clipboard is set on the WPF dispatcher thread, and any exception
        // there becomes a failure notification instead of propagating.
        if (item.Data is ("copy", string text))
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text));
                Services.NotificationService.Notify("BaseConvert", "클립보드에 복사했습니다.");
            }
            catch
            {
                Services.NotificationService.Notify("BaseConvert", "클립보드에 복사하지 못했습니다.");
            }
        }
        return Task.CompletedTask;
    }

    // ────────────────────────────────────────────────────────────────────────────
    // 파서
    // ────────────────────────────────────────────────────────────────────────────

    private static IEnumerable<LauncherItem> BuildConversionItems(long val, string inputStr)
    {
        var srcBase = DetectBase(inputStr);
        // 입력 표시
        yield return new LauncherItem(
            $"{val}",
            $"10진수 (입력: {inputStr})",
            Symbol: "\uE8C4",
            Data: ("copy", val.ToString()));

        // Negatives print in two's-complement form here (-1 gives 0xFFFFFFFFFFFFFFFF), while the
        // binary and octal rows below use a minus sign and the magnitude.
        var hexStr = $"0x{val:X}";
        yield return new LauncherItem(hexStr, "16진수 (HEX)",
            Symbol: "\uE8C4", Data: ("copy", hexStr));

        var binStr = val >= 0 ? "0b" + Convert.ToString(val, 2) : "-0b" + Convert.ToString(-val, 2);
        yield return new LauncherItem(binStr, "2진수 (BIN)",
            Symbol: "\uE8C4", Data: ("copy", binStr));

        var octStr = val >= 0 ? "0o" + Convert.ToString(val, 8) : "-0o" + Convert.ToString(-val, 8);
        yield return new LauncherItem(octStr, "8진수 (OCT)",
            Symbol: "\uE8C4", Data: ("copy", octStr));

        // 32bit/64bit 포맷
        if (val >= 0 && val <= 0xFFFFFFFF)
        {
            // Pads the binary text to the next multiple of four so every group is full. 5 gives
            // "101", padded to "0101"; 255 gives "1111 1111"; 0 gives "0000". The range check
            // above limits this to at most eight groups.
            var binRaw = Convert.ToString(val, 2).PadLeft((Convert.ToString(val, 2).Length + 3) / 4 * 4, '0');
            var grouped = string.Join(" ", Enumerable.Range(0, binRaw.Length / 4).Select(i => binRaw.Substring(i * 4, 4)));
            yield return new LauncherItem(grouped, "2진수 (4비트 그룹)",
                Symbol: "\uE8C4", Data: ("copy", grouped));
        }

        // ASCII 코드
        if (val >= 32 && val <= 126)
        {
            var ch = (char)val;
            yield return new LauncherItem(
                $"'{ch}'",
                $"ASCII 문자 (코드 {val})",
                Symbol: "\uE8C4",
                Data: ("copy", ch.ToString()));
        }
    }

    /// <summary>
    /// A whole integer from 0 to 127 becomes its character plus two-digit hex and eight-bit binary
    /// (65 gives 'A', 0x41, 01000001). Any other integer yields one range-error row. Anything else,
    /// including "1 2" with an inner space, is listed one row per character with its code.
    /// Characters at 128 or above are skipped, so text with no ASCII characters yields no rows.
    /// </summary>
    private static IEnumerable<LauncherItem> BuildAsciiItems(string input)
    {
        // 숫자 → 문자
        if (long.TryParse(input, out long code) && code >= 0 && code <= 127)
        {
            var ch = (char)code;
            yield return new LauncherItem($"'{ch}'", $"ASCII {code} = '{ch}'",
                Symbol: "\uE8C4", Data: ("copy", ch.ToString()));
            yield return new LauncherItem($"HEX: 0x{code:X2}", $"16진수",
                Symbol: "\uE8C4", Data: ("copy", $"0x{code:X2}"));
            yield return new LauncherItem($"BIN: {Convert.ToString(code, 2).PadLeft(8,'0')}", $"2진수",
                Symbol: "\uE8C4", Data: ("copy", Convert.ToString(code,2).PadLeft(8,'0')));
        }
        else if (long.TryParse(input, out _))
        {
            yield return new LauncherItem("범위 초과", "ASCII 코드는 0~127 사이여야 합니다", Symbol: "\uE783");
        }
        else
        {
            // 문자열 → 코드
            foreach (char c in input.Where(ch => ch < 128))
            {
                int ascii = c;
                yield return new LauncherItem(
                    $"'{c}'  =  {ascii}",
                    $"HEX: 0x{ascii:X2}  BIN: {Convert.ToString(ascii,2).PadLeft(8,'0')}",
                    Symbol: "\uE8C4",
                    Data: ("copy", ascii.ToString()));
            }
        }
    }

    /// <summary>
    /// The prefix checks come first and return directly, so "0b" or "0o" text with a bad digit
    /// fails rather than trying the later rules. Convert.ToInt64 throws on an invalid or empty
    /// digit string, and that maps to false.
    /// </summary>
    private static bool TryParseNumber(string s, out long result)
    {
        result = 0;
        if (string.IsNullOrEmpty(s)) return false;

        // 접두사 감지
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || s.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
            return long.TryParse(s[2..], System.Globalization.NumberStyles.HexNumber, null, out result);

        if (s.StartsWith("0b", StringComparison.OrdinalIgnoreCase))
        {
            try { result = Convert.ToInt64(s[2..], 2); return true; } catch { return false; }
        }

        if (s.StartsWith("0o", StringComparison.OrdinalIgnoreCase))
        {
            try { result = Convert.ToInt64(s[2..], 8); return true; } catch { return false; }
        }

        // 명시적 16진수 표시 (A-F 포함)
        if (s.Length >= 2 && s.All(c => "0123456789ABCDEFabcdef".Contains(c)) && !s.All(char.IsDigit))
            return long.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out result);

        // 일반 10진수
        return long.TryParse(s, out result);
    }

    /// <summary>
    /// Expects lower-case names because the caller lowercases them. Decimal output has no prefix,
    /// and negative binary and octal use the same sign-and-magnitude form as BuildConversionItems.
    /// </summary>
    private static string? ConvertToBase(long val, string targetBase) => targetBase switch
    {
        "hex" or "16" or "h" => $"0x{val:X}",
        "bin" or "2"  or "b" => val >= 0 ? "0b" + Convert.ToString(val, 2) : "-0b" + Convert.ToString(-val, 2),
        "oct" or "8"  or "o" => val >= 0 ? "0o" + Convert.ToString(val, 8) : "-0o" + Convert.ToString(-val, 8),
        "dec" or "10" or "d" => val.ToString(),
        _ => null,
    };

    /// <summary>
    /// Labels a literal by its prefix alone, ignoring case, so bare hex such as "FF" is labelled
    /// DEC.
    /// </summary>
    private static string DetectBase(string s)
    {
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return "HEX";
        if (s.StartsWith("0b", StringComparison.OrdinalIgnoreCase)) return "BIN";
        if (s.StartsWith("0o", StringComparison.OrdinalIgnoreCase)) return "OCT";
        return "DEC";
    }
}
