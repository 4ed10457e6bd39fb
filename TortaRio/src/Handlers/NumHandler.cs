/*
 * Parses the number typed after the "num" prefix and returns launcher items that show it in other
 * forms: digit grouping, Korean units and reading, English reading, hex/octal/binary, scientific
 * notation and Roman numerals. GetItemsAsync sends the first token through TryParseNumber, which
 * gives back a double and the base it was read in, then builds the list from the static formatting
 * helpers. A second token of ko or en narrows the list to one reading. Most results carry ("copy",
 * text) data, which ExecuteAsync puts on the clipboard.
 */
using System.Globalization;
using System.Text;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// num 핸들러 — 숫자 포맷(천단위), 진수 변환, 한글/영어 숫자 읽기.
/// 사용법: num 1234567, num 0xff, num 0b1010, num 0o17 → 8진수, num 42 ko → 한국어, num 42 en → 영어
/// </summary>
public class NumHandler : IActionHandler
{
    public string Prefix => "num";
    public PluginMetadata Metadata => new("Num", "숫자 포맷·읽기 변환 — 한글·영어·진수·천단위·과학표기", "1.0", "AX");

    /// <summary>
    /// Indexed by digit value; KoUnder1만 only reads it for nonzero digits, so the empty first entry
    /// is never appended.
    /// </summary>
    private static readonly string[] KoOnes = { "", "일", "이", "삼", "사", "오", "육", "칠", "팔", "구" };
    private static readonly string[] KoTens = { "", "십", "이십", "삼십", "사십", "오십", "육십", "칠십", "팔십", "구십" };
    private static readonly string[] KoHundreds = { "", "백", "이백", "삼백", "사백", "오백", "육백", "칠백", "팔백", "구백" };

    /// <summary>
    /// Covers 0 to 19 so EnNumber can look up every value below twenty, teens included, directly.
    /// EnTens is indexed by the tens digit, and its first two entries are empty because EnOnes
    /// already handles those values.
    /// </summary>
    private static readonly string[] EnOnes = { "", "one","two","three","four","five","six","seven","eight","nine","ten",
        "eleven","twelve","thirteen","fourteen","fifteen","sixteen","seventeen","eighteen","nineteen" };
    private static readonly string[] EnTens = { "", "", "twenty","thirty","forty","fifty","sixty","seventy","eighty","ninety" };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // A blank query shows the usage items instead of parsing anything.
        var args = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(args))
        {
            items.Add(new LauncherItem("숫자 포맷·읽기 변환기", "예: num 1234567  /  num 0xff  /  num 42 ko  /  num 42 en", null, null, Symbol: "\uE8EF"));
            items.Add(new LauncherItem("num <숫자>",     "천단위·한글·영어·진수 변환",   null, null, Symbol: "\uE8EF"));
            items.Add(new LauncherItem("num 0xff",      "16진수 입력",                null, null, Symbol: "\uE8EF"));
            items.Add(new LauncherItem("num 0b1010",    "2진수 입력",                 null, null, Symbol: "\uE8EF"));
            items.Add(new LauncherItem("num 0o17",      "8진수 입력",                 null, null, Symbol: "\uE8EF"));
            items.Add(new LauncherItem("num 42 ko",     "한국어로 읽기",               null, null, Symbol: "\uE8EF"));
            items.Add(new LauncherItem("num 42 en",     "영어로 읽기",                null, null, Symbol: "\uE8EF"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 파싱: "1234567" / "0xff" / "042" + 옵션 ko/en
        var tokens = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // tokens[0] always exists here because args is non-blank. Tokens after the second are
        // ignored.
        var numStr = tokens[0];
        var langArg = tokens.Length > 1 ? tokens[1].ToLowerInvariant() : null;

        // A parse failure produces one error item and no results.
        if (!TryParseNumber(numStr, out var value, out var inputBase))
        {
            items.Add(new LauncherItem("숫자 형식 오류", "정수 또는 0x/0b/0o 접두사 숫자를 입력하세요", null, null, Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // A language option returns early and skips every other item. For example, "num 42 ko"
        // gives "사십이" and "사십이 원".
        if (langArg is "ko" or "kr" or "한국어" or "한글")
        {
            var koText = ToKorean(value);
            items.Add(new LauncherItem(koText, $"{value:N0} 한국어 읽기", null, ("copy", koText), Symbol: "\uE8EF"));
            var koMoney = ToKoreanMoney(value);
            items.Add(new LauncherItem(koMoney, "금액 읽기 (원)", null, ("copy", koMoney), Symbol: "\uE8EF"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        if (langArg is "en" or "english" or "영어")
        {
            var enText = ToEnglish(value);
            items.Add(new LauncherItem(enText, $"{value:N0} 영어 읽기", null, ("copy", enText), Symbol: "\uE8EF"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 기본 포맷 결과
        items.Add(new LauncherItem($"{value:N0}", $"입력값 ({inputBase}진수 → 10진수)", null, ("copy", $"{value}"), Symbol: "\uE8EF"));

        // 천단위 구분
        var withComma = $"{value:N0}";
        // The same N0 string as the first item, offered as its own copyable entry.
        items.Add(new LauncherItem(withComma, "천단위 구분", null, ("copy", withComma), Symbol: "\uE8EF"));

        // 한글 단위 표기
        var koUnit = ToKoreanUnit(value);
        items.Add(new LauncherItem(koUnit, "한글 단위", null, ("copy", koUnit), Symbol: "\uE8EF"));

        // 한국어 읽기
        var koR = ToKorean(value);
        items.Add(new LauncherItem(koR, "한국어 읽기", null, ("copy", koR), Symbol: "\uE8EF"));

        // 영어 읽기 (절댓값 1조 미만)
        if (Math.Abs(value) < 1e12)
        {
            // The default list shows English only below 10^12 in absolute value, which EnNumber
            // reads up to the billions.
            var enR = ToEnglish(value);
            items.Add(new LauncherItem(enR, "영어 읽기", null, ("copy", enR), Symbol: "\uE8EF"));
        }

        // 진수 변환 (정수)
        if (value >= 0 && value <= long.MaxValue && value == Math.Floor(value))
        {
            // The guard above makes this cast in range. For example, 255 gives 0xFF, 377 and
            // 11111111.
            var lv = (long)value;
            var hex  = $"0x{lv:X}";
            var bin  = Convert.ToString(lv, 2);
            var oct  = Convert.ToString(lv, 8);
            items.Add(new LauncherItem("── 진수 변환 ──", "", null, null, Symbol: "\uE8EF"));
            items.Add(new LauncherItem($"16진수  {hex}",  "Hex",         null, ("copy", hex),  Symbol: "\uE8EF"));
            items.Add(new LauncherItem($"8진수   0o{oct}", "Octal",       null, ("copy", "0o" + oct), Symbol: "\uE8EF"));
            // bin has no leading zeros, so the bit count is the minimum width. An input of 0 gives
            // "0", shown as 1bit.
            items.Add(new LauncherItem($"2진수   {bin}",  $"Binary ({bin.Length}bit)", null, ("copy", bin), Symbol: "\uE8EF"));
        }

        // 과학 표기법
        var sci = $"{value:E4}";
        items.Add(new LauncherItem($"과학 표기  {sci}", "Scientific Notation", null, ("copy", sci), Symbol: "\uE8EF"));

        // 로마 숫자 (1~3999)
        if (value >= 1 && value <= 3999)
        {
            // The cast truncates any fraction, so 12.7 shows as XII.
            var roman = ToRoman((int)value);
            items.Add(new LauncherItem($"로마 숫자  {roman}", "Roman Numerals", null, ("copy", roman), Symbol: "\uE8EF"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items without copy data, such as the help and header rows, do nothing when executed.
        if (item.Data is ("copy", string text))
        {
            try
            {
                // Invoke runs the clipboard call synchronously on the application's UI dispatcher.
                // Any exception from it or from the notification is swallowed, so the task still
                // completes.
                System.Windows.Application.Current.Dispatcher.Invoke(
                    () => System.Windows.Clipboard.SetText(text));
                TortaRio.Services.NotificationService.Notify("Num", "클립보드에 복사했습니다.");
            }
            catch { }
        }
        return Task.CompletedTask;
    }

    // ─── 파싱 ───────────────────────────────────────────────

    private static bool TryParseNumber(string s, out double value, out int inputBase)
    {
        value = 0;
        inputBase = 10;

        // Removing commas lets "1,234,567" parse. Decimal parsing uses the invariant culture, so
        // '.' is the decimal separator.
        s = s.Replace(",", "").Trim();

        // 0x, 0X, &H
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("&H", StringComparison.OrdinalIgnoreCase))
        {
            inputBase = 16;
            // The "0x" and "&H" prefixes are both two characters long. A 16-digit value with the
            // top bit set parses as a negative long, so "0xFFFFFFFFFFFFFFFF" becomes -1, and the
            // base-conversion items are then skipped.
            var hex = s[2..];
            if (long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hexVal))
            { value = hexVal; return true; }
            return false;
        }

        // 0b, 0B
        if (s.StartsWith("0b", StringComparison.OrdinalIgnoreCase))
        {
            inputBase = 2;
            var bin = s[2..];
            // Convert.ToInt64 throws on digits that are invalid for base 2, and the catch turns
            // that into a failed parse.
            try { value = Convert.ToInt64(bin, 2); return true; }
            catch { return false; }
        }

        // 0o, 0O
        if (s.StartsWith("0o", StringComparison.OrdinalIgnoreCase))
        {
            inputBase = 8;
            var oct = s[2..];
            try { value = Convert.ToInt64(oct, 8); return true; }
            catch { return false; }
        }

        // 일반 10진수
        if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            return true;

        return false;
    }

    // ─── 한글 단위 ───────────────────────────────────────────

    private static string ToKoreanUnit(double value)
    {
        var abs = Math.Abs(value);
        var sign = value < 0 ? "-" : "";
        // Only the largest unit is shown, with two decimals. For example, 123456789 gives 1.23억.
        // Values below 10^4 are only grouped.
        if (abs >= 1e12) return $"{sign}{abs / 1e12:N2}조";
        if (abs >= 1e8)  return $"{sign}{abs / 1e8:N2}억";
        if (abs >= 1e4)  return $"{sign}{abs / 1e4:N2}만";
        return $"{sign}{abs:N0}";
    }

    // ─── 한국어 숫자 읽기 ─────────────────────────────────────

    private static string ToKorean(double value)
    {
        // Fractions are truncated, so 3.7 reads "삼". A nonzero value between -1 and 1 truncates to
        // 0, and KoNumber then returns an empty string.
        if (value == 0) return "영";
        var neg = value < 0;
        var n = (long)Math.Abs(value);
        return (neg ? "마이너스 " : "") + KoNumber(n);
    }

    private static string KoNumber(long n)
    {
        if (n == 0) return "";
        var sb = new StringBuilder();
        // Splits n into four-digit groups under 경 (10^16), 조, 억 and 만. For example, 123456789
        // gives 억=1, 만=2345, 일=6789, which reads "일억 이천삼백사십오만 육천칠백팔십구". Zero groups are skipped,
        // and Trim drops the trailing space left when the last group is zero.
        long 경 = n / 10_000_000_000_000_000L;
        long 조 = (n % 10_000_000_000_000_000L) / 1_000_000_000_000L;
        long 억 = (n % 1_000_000_000_000L) / 100_000_000L;
        long 만 = (n % 100_000_000L) / 10_000L;
        long 일 = n % 10_000L;

        if (경 > 0) { sb.Append(KoUnder1만(경)); sb.Append("경 "); }
        if (조 > 0) { sb.Append(KoUnder1만(조)); sb.Append("조 "); }
        if (억 > 0) { sb.Append(KoUnder1만(억)); sb.Append("억 "); }
        if (만 > 0) { sb.Append(KoUnder1만(만)); sb.Append("만 "); }
        if (일 > 0) { sb.Append(KoUnder1만(일)); }

        return sb.ToString().Trim();
    }

    private static string KoUnder1만(long n)
    {
        var sb = new StringBuilder();
        int 천 = (int)(n / 1000);
        int 백 = (int)((n % 1000) / 100);
        int 십 = (int)((n % 100) / 10);
        int 일 = (int)(n % 10);

        // A leading 1 before 천, 백 or 십 is not spoken, while a ones digit of 1 keeps "일". For
        // example, 1111 reads "천백십일".
        if (천 > 0) sb.Append(천 == 1 ? "천" : KoOnes[천] + "천");
        if (백 > 0) sb.Append(백 == 1 ? "백" : KoOnes[백] + "백");
        if (십 > 0) sb.Append(십 == 1 ? "십" : KoOnes[십] + "십");
        if (일 > 0) sb.Append(KoOnes[일]);

        return sb.ToString();
    }

    private static string ToKoreanMoney(double value)
    {
        var text = ToKorean(value);
        // Covers the empty string that ToKorean returns for fractions that truncate to zero, such
        // as 0.5.
        return string.IsNullOrEmpty(text) ? "영 원" : text + " 원";
    }

    // ─── 영어 숫자 읽기 ─────────────────────────────────────

    private static string ToEnglish(double value)
    {
        // Fractions are truncated as in ToKorean, so 0.5 yields an empty string.
        if (value == 0) return "zero";
        var neg = value < 0;
        var n = (long)Math.Abs(value);
        return (neg ? "negative " : "") + EnNumber(n);
    }

    private static string EnNumber(long n)
    {
        if (n == 0) return "";
        if (n < 20) return EnOnes[n];
        if (n < 100)
        {
            int t = (int)(n / 10);
            int r = (int)(n % 10);
            return EnTens[t] + (r > 0 ? $"-{EnOnes[r]}" : "");
        }
        if (n < 1000)
        {
            int h = (int)(n / 100);
            int r = (int)(n % 100);
            // "and" is added only after hundreds, so 342 reads "three hundred and forty-two",
            // while 1005 reads "one thousand five".
            return EnOnes[h] + " hundred" + (r > 0 ? " and " + EnNumber(r) : "");
        }
        if (n < 1_000_000)
        {
            int th = (int)(n / 1000);
            int r = (int)(n % 1000);
            return EnNumber(th) + " thousand" + (r > 0 ? " " + EnNumber(r) : "");
        }
        if (n < 1_000_000_000)
        {
            int m = (int)(n / 1_000_000);
            int r = (int)(n % 1_000_000);
            return EnNumber(m) + " million" + (r > 0 ? " " + EnNumber(r) : "");
        }
        // Nothing larger than billion exists, so under the en option 10^12 reads "one thousand
        // billion".
        long billions = n / 1_000_000_000L;
        long rest = n % 1_000_000_000L;
        return EnNumber(billions) + " billion" + (rest > 0 ? " " + EnNumber(rest) : "");
    }

    // ─── 로마 숫자 ───────────────────────────────────────────

    private static string ToRoman(int n)
    {
        // Greedy subtraction over the value and subtractive-pair table. For example, 1994 yields
        // M, CM, XC and IV, which gives MCMXCIV.
        int[] vals = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        string[] syms = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
        var sb = new StringBuilder();
        for (int i = 0; i < vals.Length; i++)
        {
            while (n >= vals[i]) { sb.Append(syms[i]); n -= vals[i]; }
        }
        return sb.ToString();
    }
}
