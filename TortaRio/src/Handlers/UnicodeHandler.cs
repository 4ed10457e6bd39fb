/*
 * Turns a lookup query into launcher result rows that describe Unicode code points, and copies a
 * chosen row's value to the clipboard. GetItemsAsync sorts the trimmed query into one of four
 * forms: empty, U+ or 0x hex, decimal, or literal text. It turns the query into code points and
 * passes each one to BuildCodePointItems, which yields rows for the glyph, hex, decimal, HTML
 * entities, UTF-8 and UTF-16 LE bytes, category and block, plus jamo rows for precomposed Hangul
 * syllables. ExecuteAsync acts only on rows whose data is a ("copy", text) tuple; the other rows
 * are for display. The static tables UnicodeBlocks and QuickChars are read-only lookup data shared
 * by every call.
 */
using System.Text;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 유니코드 문자 조회 핸들러.
/// 코드포인트·UTF-8·UTF-16·HTML 엔티티·카테고리·블록 정보를 런처 결과로 표시하고 클립보드에 복사한다.
///
/// 진입 방법:
///   "unicode A"        → 'A'의 코드포인트 정보
///   "unicode U+1F600"  → 😀의 정보
///   "unicode 가"       → '가'의 정보 (UTF-16 코드포인트 AC00)
///   "unicode 0x2665"   → ♥ 정보
/// </summary>
public class UnicodeHandler : IActionHandler
{
    public string Prefix => "unicode";
    public PluginMetadata Metadata => new(
        "Unicode",
        "유니코드 문자 조회 — 코드포인트 · 카테고리 · 블록",
        "1.0", "AX", null);

    // ── 유니코드 블록 정보 ────────────────────────────────────────────────────
    private static readonly (int Start, int End, string Name)[] UnicodeBlocks =
    {
        (0x0000, 0x007F, "Basic Latin"),
        (0x0080, 0x00FF, "Latin-1 Supplement"),
        (0x0100, 0x017F, "Latin Extended-A"),
        (0x0370, 0x03FF, "Greek and Coptic"),
        (0x0400, 0x04FF, "Cyrillic"),
        (0x0600, 0x06FF, "Arabic"),
        (0x0900, 0x097F, "Devanagari"),
        (0x1100, 0x11FF, "Hangul Jamo"),
        (0x2000, 0x206F, "General Punctuation"),
        (0x2100, 0x214F, "Letterlike Symbols"),
        (0x2200, 0x22FF, "Mathematical Operators"),
        (0x2300, 0x23FF, "Miscellaneous Technical"),
        (0x2600, 0x26FF, "Miscellaneous Symbols"),
        (0x2700, 0x27BF, "Dingbats"),
        (0x3000, 0x303F, "CJK Symbols and Punctuation"),
        (0x3040, 0x309F, "Hiragana"),
        (0x30A0, 0x30FF, "Katakana"),
        (0x4E00, 0x9FFF, "CJK Unified Ideographs"),
        (0xAC00, 0xD7AF, "Hangul Syllables"),
        (0xF000, 0xF0FF, "Segoe MDL2 Assets (PUA)"),
        (0xE000, 0xF8FF, "Private Use Area"),
        (0x1F300, 0x1F5FF, "Miscellaneous Symbols and Pictographs"),
        (0x1F600, 0x1F64F, "Emoticons"),
        (0x1F680, 0x1F6FF, "Transport and Map Symbols"),
        (0x1F900, 0x1F9FF, "Supplemental Symbols and Pictographs"),
    };

    // ── 자주 쓰는 특수문자 ────────────────────────────────────────────────────
    private static readonly (string Char, string Desc)[] QuickChars =
    {
        ("©", "Copyright Sign (U+00A9)"),
        ("®", "Registered Sign (U+00AE)"),
        ("™", "Trade Mark Sign (U+2122)"),
        ("•", "Bullet (U+2022)"),
        ("→", "Rightwards Arrow (U+2192)"),
        ("←", "Leftwards Arrow (U+2190)"),
        ("✓", "Check Mark (U+2713)"),
        ("✗", "Ballot X (U+2717)"),
        ("★", "Black Star (U+2605)"),
        ("♥", "Black Heart Suit (U+2665)"),
        ("😀", "Grinning Face (U+1F600)"),
        ("한", "Korean Syllable (AC00~D7AF)"),
    };

    // ── GetItemsAsync ────────────────────────────────────────────────────────

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Tries the query forms in a fixed order and returns at the first match: empty, U+ hex, 0x
        // hex, decimal, then literal text. Results are wrapped in an already-completed task, so no
        // asynchronous work happens and the token is not consulted.
        var input = query.Trim();
        var items = new List<LauncherItem>();

        // With nothing typed, returns a usage hint plus the first eight QuickChars entries only,
        // each copying its character when executed.
        if (string.IsNullOrWhiteSpace(input))
        {
            items.Add(new LauncherItem("유니코드 문자 조회",
                "예: unicode A  /  unicode U+1F600  /  unicode 가  /  unicode 0x2665",
                null, null, null, Symbol: "\uE8D2"));

            // 자주 쓰는 문자 빠른 접근
            foreach (var (ch, desc) in QuickChars.Take(8))
            {
                items.Add(new LauncherItem(ch, desc, null,
                    ("copy", ch), null, Symbol: "\uE8D2"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // U+XXXX 또는 0xXXXX 또는 순수 숫자 처리
        if (input.StartsWith("U+", StringComparison.OrdinalIgnoreCase) ||
            input.StartsWith("u+", StringComparison.OrdinalIgnoreCase))
        {
            // Strips the two-character prefix, so "U+1F600" leaves "1F600", which HexNumber parses
            // to 128512; a value too large for int fails TryParse and shows the format error row.
            var hex = input[2..];
            if (int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var cp))
                items.AddRange(BuildCodePointItems(cp));
            else
                items.Add(new LauncherItem("형식 오류", "예: U+1F600", null, null, null, Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Works like the U+ branch but for a 0x prefix, so "0x2665" becomes 9829, the heart suit.
        if (input.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ||
            input.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
        {
            var hex = input[2..];
            if (int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var cp))
                items.AddRange(BuildCodePointItems(cp));
            else
                items.Add(new LauncherItem("형식 오류", "예: 0x1F600", null, null, null, Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 순수 숫자 — 10진수 코드포인트로 처리
        if (int.TryParse(input, out var decimalCp) && decimalCp >= 0)
        {
            // This runs before the literal-text branch, so a query of digits such as "65" is read
            // as decimal code point 65 ('A'), and typing "1" looks up U+0001 rather than the digit
            // one.
            items.AddRange(BuildCodePointItems(decimalCp));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 일반 문자 조회 (서로게이트 페어 포함)
        var codePoints = GetCodePoints(input);
        // Code points are counted, not UTF-16 chars, so an emoji typed as a surrogate pair still
        // takes this single-character branch.
        if (codePoints.Count == 1)
        {
            items.AddRange(BuildCodePointItems(codePoints[0]));
        }
        else if (codePoints.Count > 1 && codePoints.Count <= 6)
        {
            // For two to six code points, a header row comes first, followed by the full set of
            // rows for each code point in order; "가나" yields a header and two complete groups.
            items.Add(new LauncherItem(
                $"'{input}'  {codePoints.Count}개 코드포인트",
                "전체 분석",
                null, null, null, Symbol: "\uE8D2"));

            foreach (var cp in codePoints)
                items.AddRange(BuildCodePointItems(cp));
        }
        else if (codePoints.Count > 0)
        {
            // Longer text gets one summary row instead. The title keeps the first ten chars plus
            // an ellipsis, the subtitle shows the smallest and largest code points, and executing
            // the row copies every code point as space-separated U+XXXX values.
            items.Add(new LauncherItem(
                $"'{(input.Length > 10 ? input[..10] + "…" : input)}'  {codePoints.Count}개 코드포인트",
                $"범위: U+{codePoints.Min():X4} ~ U+{codePoints.Max():X4}",
                null, ("copy", string.Join(" ", codePoints.Select(c => $"U+{c:X4}"))), null, Symbol: "\uE8D2"));
        }
        else
        {
            items.Add(new LauncherItem("조회 실패", $"'{input}'을(를) 인식할 수 없습니다. 예: unicode A / unicode U+1F600",
                null, null, null, Symbol: "\uE783"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    // ── ExecuteAsync ──────────────────────────────────────────────────────────

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only rows whose data is a two-element tuple that starts with "copy" and holds a string
        // are acted on; rows with null data, such as category and block, fall through and do
        // nothing.
        if (item.Data is ("copy", string text))
        {
            try
            {
                // The WPF clipboard has to be used from the UI thread, so the call is marshalled
                // through the application dispatcher; any exception it throws is caught and
                // reported as a failure notice.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("Unicode", "클립보드에 복사했습니다.");
            }
            catch { NotificationService.Notify("Unicode", "클립보드에 복사하지 못했습니다."); }
        }
        // Completes synchronously whether or not anything was copied.
        return Task.CompletedTask;
    }

    // ── 코드포인트 정보 빌드 ──────────────────────────────────────────────────

    private static IEnumerable<LauncherItem> BuildCodePointItems(int codePoint)
    {
        // Rejects negatives, values above U+10FFFF and the surrogate range D800–DFFF before
        // calling char.ConvertFromUtf32, which throws for all of these; a hex query such as
        // "FFFFFFFF" parses to -1 and ends here. Being an iterator, the method produces rows only
        // as the caller enumerates them.
        if (codePoint < 0 || codePoint > 0x10FFFF || (codePoint >= 0xD800 && codePoint <= 0xDFFF))
        {
            yield return new LauncherItem("범위 초과",
                $"유효한 유니코드 범위: U+0000 ~ U+10FFFF",
                null, null, null, Symbol: "\uE783");
            yield break;
        }

        // 문자 자체 렌더링
        var charStr = char.ConvertFromUtf32(codePoint);
        // Treats C0 controls (below 0x20), DEL (0x7F) and C1 controls (0x80–0x9F) as
        // non-printable. For 0x0A the title becomes "(제어문자 U+000A)", but the copy action still
        // copies the raw character.
        var isPrintable = codePoint >= 0x20 && (codePoint < 0x7F || codePoint >= 0xA0);
        var displayChar = isPrintable ? charStr : $"(제어문자 U+{codePoint:X4})";

        // The X4 format pads to at least four hex digits, so 0x41 shows as U+0041 while 0x1F600
        // keeps all five digits.
        yield return new LauncherItem(displayChar,
            $"U+{codePoint:X4}  ·  {GetCharName(codePoint)}",
            null, ("copy", charStr), null, Symbol: "\uE8D2");

        // 코드포인트
        yield return new LauncherItem($"코드포인트",
            $"U+{codePoint:X4}",
            null, ("copy", $"U+{codePoint:X4}"), null, Symbol: "\uE8D2");

        // 10진수
        yield return new LauncherItem($"10진수",
            $"{codePoint}",
            null, ("copy", codePoint.ToString()), null, Symbol: "\uE8D2");

        // HTML 엔티티 (10진수)
        yield return new LauncherItem($"HTML 엔티티",
            $"&#{codePoint};",
            null, ("copy", $"&#{codePoint};"), null, Symbol: "\uE8D2");

        // HTML 엔티티 (16진수)
        yield return new LauncherItem($"HTML Hex",
            $"&#x{codePoint:X};",
            null, ("copy", $"&#x{codePoint:X};"), null, Symbol: "\uE8D2");

        // UTF-8 바이트
        var utf8Bytes = Encoding.UTF8.GetBytes(charStr);
        // Bytes are shown as two-digit uppercase hex joined by spaces; '가' (U+AC00) gives "EA B0
        // 80".
        var utf8Hex = string.Join(" ", utf8Bytes.Select(b => $"{b:X2}"));
        yield return new LauncherItem($"UTF-8",
            utf8Hex,
            null, ("copy", utf8Hex), null, Symbol: "\uE8D2");

        // UTF-16
        var utf16Bytes = Encoding.Unicode.GetBytes(charStr);
        // Encoding.Unicode is little-endian UTF-16, so '가' gives "00 AC" and U+1F600 gives its
        // surrogate pair as "3D D8 00 DE".
        var utf16Hex = string.Join(" ", utf16Bytes.Select(b => $"{b:X2}"));
        yield return new LauncherItem($"UTF-16 LE",
            utf16Hex,
            null, ("copy", utf16Hex), null, Symbol: "\uE8D2");

        // 유니코드 카테고리
        var category = GetCategoryName(charStr);
        // The category and block rows carry no copy data, so executing them does nothing.
        yield return new LauncherItem("카테고리", category, null, null, null, Symbol: "\uE8D2");

        // 유니코드 블록
        var block = GetBlock(codePoint);
        yield return new LauncherItem("블록", block, null, null, null, Symbol: "\uE8D2");

        // 한글 분해 (가~힣 범위)
        if (codePoint >= 0xAC00 && codePoint <= 0xD7A3)
        {
            // Only the 11,172 precomposed syllables from 가 to 힣 are decomposed. The
            // final-consonant row is skipped when the syllable has none, as with '가'.
            var (cho, vowel, final) = DecomposeHangul(codePoint);
            yield return new LauncherItem("초성", cho, null, ("copy", cho), null, Symbol: "\uE8D2");
            yield return new LauncherItem("중성", vowel, null, ("copy", vowel), null, Symbol: "\uE8D2");
            if (!string.IsNullOrEmpty(final))
                yield return new LauncherItem("종성", final, null, ("copy", final), null, Symbol: "\uE8D2");
        }
    }

    // ── 유틸 ──────────────────────────────────────────────────────────────────

    private static List<int> GetCodePoints(string s)
    {
        // Walks the string by UTF-16 index, turning a high-low surrogate pair into one code point
        // and advancing two chars, and otherwise advancing one; "a😀" yields [0x61, 0x1F600].
        var result = new List<int>();
        var i = 0;
        while (i < s.Length)
        {
            var cp = char.ConvertToUtf32(s, i);
            result.Add(cp);
            i += char.IsSurrogatePair(s, i) ? 2 : 1;
        }
        return result;
    }

    /// <summary>
    /// Maps the category of the first code point to a Korean label with its two-letter
    /// abbreviation; categories not listed, such as PrivateUse for U+E000, fall back to the enum
    /// name.
    /// </summary>
    private static string GetCategoryName(string charStr)
    {
        if (string.IsNullOrEmpty(charStr)) return "Unknown";
        var cat = char.GetUnicodeCategory(charStr, 0);
        return cat switch
        {
            System.Globalization.UnicodeCategory.UppercaseLetter => "대문자 (Lu)",
            System.Globalization.UnicodeCategory.LowercaseLetter => "소문자 (Ll)",
            System.Globalization.UnicodeCategory.TitlecaseLetter => "타이틀케이스 (Lt)",
            System.Globalization.UnicodeCategory.ModifierLetter => "수정 문자 (Lm)",
            System.Globalization.UnicodeCategory.OtherLetter => "기타 문자 (Lo)",
            System.Globalization.UnicodeCategory.DecimalDigitNumber => "10진수 숫자 (Nd)",
            System.Globalization.UnicodeCategory.LetterNumber => "문자 숫자 (Nl)",
            System.Globalization.UnicodeCategory.OtherNumber => "기타 숫자 (No)",
            System.Globalization.UnicodeCategory.SpaceSeparator => "공백 (Zs)",
            System.Globalization.UnicodeCategory.LineSeparator => "줄 구분자 (Zl)",
            System.Globalization.UnicodeCategory.ParagraphSeparator => "단락 구분자 (Zp)",
            System.Globalization.UnicodeCategory.Control => "제어 문자 (Cc)",
            System.Globalization.UnicodeCategory.MathSymbol => "수학 기호 (Sm)",
            System.Globalization.UnicodeCategory.CurrencySymbol => "통화 기호 (Sc)",
            System.Globalization.UnicodeCategory.ModifierSymbol => "수정 기호 (Sk)",
            System.Globalization.UnicodeCategory.OtherSymbol => "기타 기호 (So)",
            System.Globalization.UnicodeCategory.OpenPunctuation => "여는 구두점 (Ps)",
            System.Globalization.UnicodeCategory.ClosePunctuation => "닫는 구두점 (Pe)",
            System.Globalization.UnicodeCategory.DashPunctuation => "대시 구두점 (Pd)",
            System.Globalization.UnicodeCategory.ConnectorPunctuation => "연결 구두점 (Pc)",
            System.Globalization.UnicodeCategory.OtherPunctuation => "기타 구두점 (Po)",
            _ => cat.ToString()
        };
    }

    /// <summary>
    /// Scans the table linearly and the first matching range wins, so the order of UnicodeBlocks
    /// matters: U+F000–F0FF is listed before the wider E000–F8FF range and reports the narrower
    /// name. Unlisted code points at or above 0x10000 are labelled supplementary; lower ones, such
    /// as U+0180, get the unknown-range text.
    /// </summary>
    private static string GetBlock(int cp)
    {
        foreach (var (start, end, name) in UnicodeBlocks)
        {
            if (cp >= start && cp <= end)
                return $"{name} (U+{start:X4}~U+{end:X4})";
        }
        if (cp >= 0x10000) return $"Supplementary Planes (U+{cp:X4})";
        return $"U+{cp:X4} 범위 불명";
    }

    /// <summary>
    /// Switch arms are tested top to bottom. Digits and ASCII letters build their names by casting
    /// the code point back to char, so 0x41 gives "Latin Capital Letter A", and anything unmatched
    /// returns its plain U+ form.
    /// </summary>
    private static string GetCharName(int cp)
    {
        // 주요 문자 이름 (UnicodeData.txt 없이 기본 매핑)
        return cp switch
        {
            0x0020 => "Space",
            0x0021 => "Exclamation Mark",
            0x0022 => "Quotation Mark",
            0x0023 => "Number Sign",
            0x0024 => "Dollar Sign",
            0x0025 => "Percent Sign",
            0x0026 => "Ampersand",
            0x0027 => "Apostrophe",
            0x0028 => "Left Parenthesis",
            0x0029 => "Right Parenthesis",
            0x002A => "Asterisk",
            0x002B => "Plus Sign",
            0x002C => "Comma",
            0x002D => "Hyphen-Minus",
            0x002E => "Full Stop",
            0x002F => "Solidus",
            >= 0x30 and <= 0x39 => $"Digit {(char)cp}",
            >= 0x41 and <= 0x5A => $"Latin Capital Letter {(char)cp}",
            >= 0x61 and <= 0x7A => $"Latin Small Letter {(char)cp}",
            0x00A9 => "Copyright Sign",
            0x00AE => "Registered Sign",
            0x2122 => "Trade Mark Sign",
            0x2022 => "Bullet",
            0x2192 => "Rightwards Arrow",
            0x2190 => "Leftwards Arrow",
            0x2191 => "Upwards Arrow",
            0x2193 => "Downwards Arrow",
            0x2713 => "Check Mark",
            0x2717 => "Ballot X",
            0x2605 => "Black Star",
            0x2606 => "White Star",
            0x2665 => "Black Heart Suit",
            0x2764 => "Heavy Black Heart",
            0x1F600 => "Grinning Face",
            0x1F601 => "Grinning Face With Smiling Eyes",
            0x1F602 => "Face With Tears of Joy",
            0x1F603 => "Smiling Face With Open Mouth",
            0x1F609 => "Winking Face",
            0x1F60D => "Smiling Face With Heart-Eyes",
            0x1F620 => "Pouting Face",
            0x1F625 => "Disappointed but Relieved Face",
            >= 0xAC00 and <= 0xD7A3 => "Hangul Syllable",
            >= 0x1100 and <= 0x11FF => "Hangul Jamo",
            >= 0x3131 and <= 0x318E => "Hangul Compatibility Jamo",
            >= 0x4E00 and <= 0x9FFF => "CJK Unified Ideograph",
            >= 0x3040 and <= 0x309F => "Hiragana",
            >= 0x30A0 and <= 0x30FF => "Katakana",
            _ => $"U+{cp:X4}"
        };
    }

    /// <summary>
    /// Expects a code point in AC00–D7A3, which the caller checks. The three tables hold 19
    /// initial, 21 medial and 28 final jamo in composition order; the empty first final entry means
    /// no final consonant.
    /// </summary>
    private static (string Cho, string Vowel, string Final) DecomposeHangul(int cp)
    {
        var chosung = new[] { "ㄱ", "ㄲ", "ㄴ", "ㄷ", "ㄸ", "ㄹ", "ㅁ", "ㅂ", "ㅃ", "ㅅ", "ㅆ", "ㅇ", "ㅈ", "ㅉ", "ㅊ", "ㅋ", "ㅌ", "ㅍ", "ㅎ" };
        var jungseong = new[] { "ㅏ", "ㅐ", "ㅑ", "ㅒ", "ㅓ", "ㅔ", "ㅕ", "ㅖ", "ㅗ", "ㅘ", "ㅙ", "ㅚ", "ㅛ", "ㅜ", "ㅝ", "ㅞ", "ㅟ", "ㅠ", "ㅡ", "ㅢ", "ㅣ" };
        var jongseong = new[] { "", "ㄱ", "ㄲ", "ㄳ", "ㄴ", "ㄵ", "ㄶ", "ㄷ", "ㄹ", "ㄺ", "ㄻ", "ㄼ", "ㄽ", "ㄾ", "ㄿ", "ㅀ", "ㅁ", "ㅂ", "ㅄ", "ㅅ", "ㅆ", "ㅇ", "ㅈ", "ㅊ", "ㅋ", "ㅌ", "ㅍ", "ㅎ" };

        // Syllables are numbered ((initial × 21) + medial) × 28 + final from 0xAC00. For '한'
        // (U+D55C), idx is 10588: 10588 / 588 = 18 (ㅎ), 10588 / 28 % 21 = 0 (ㅏ) and 10588 % 28 = 4
        // (ㄴ).
        var idx = cp - 0xAC00;
        var cho = idx / 21 / 28;
        var jung = idx / 28 % 21;
        var jong = idx % 28;
        return (chosung[cho], jungseong[jung], jongseong[jong]);
    }
}
