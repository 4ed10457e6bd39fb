/*
 * Parses the text after the rand prefix into a subcommand and builds lists of random results,
 * where main rows carry a ("copy", text) tuple in Data that ExecuteAsync puts on the clipboard.
 * GetItemsAsync tries the named subcommands first, then treats a numeric first word as a range,
 * and otherwise returns an unknown-subcommand row. Every generator except token and uuid draws
 * from the shared Random; token fills bytes from RandomNumberGenerator and uuid uses Guid.NewGuid.
 * Rows without copy data, such as headings and some previews, do nothing when executed.
 */
using System.Text;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 랜덤 생성기.
///
/// 사용법:
///   rand              → 1~100 임의 숫자
///   rand 50           → 1~50 임의 숫자
///   rand 1 100        → 1~100 범위 숫자
///   rand str          → 12자 영숫자 (alnum)
///   rand str 32       → 32자 영숫자
///   rand str 16 hex   → 16자 hex
///   rand color        → #RRGGBB 랜덤 색상
///   rand dice         → 1d6
///   rand dice 2d10    → 2d10
///   rand pick a b c   → 후보 중 랜덤 선택
///   rand uuid         → UUID v4 생성
///   rand pin 4        → 4~12자리 PIN
///   rand token        → 32바이트 보안 토큰 (hex)
///   rand shuffle a b c → 셔플
/// </summary>
public class RandHandler : IActionHandler
{
    /// <summary>
    /// Random.Shared can be used from several threads at once, so concurrent queries share this one
    /// instance without locking.
    /// </summary>
    private static readonly Random _rng = Random.Shared;

    public string Prefix => "rand";

    public PluginMetadata Metadata => new(
        "Rand",
        "랜덤 생성기 — 숫자·문자열·색상·주사위·UUID·토큰·PIN·셔플",
        "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();

        // 기본 서브커맨드만 입력한 경우 — 빠른 사용법 표시
        if (string.IsNullOrWhiteSpace(q))
        {
            // An empty query still gives a result: Next's upper bound is exclusive, so 101 yields
            // a number in 1..100, shown beside a usage row.
            var n = _rng.Next(1, 101);
            return Task.FromResult<IEnumerable<LauncherItem>>([
                new LauncherItem($"{n}", $"1~100 랜덤 숫자  · Enter 복사", Data: ("copy", n.ToString()), Symbol: "\uE8D0"),
                new LauncherItem("사용법", "rand <max>  /  rand <min> <max>  /  rand str  /  rand color  /  rand dice  /  rand pick …", Symbol: "\uE8D0"),
            ]);
        }

        // Removing empty entries tolerates repeated spaces, and the lowered first word picks the
        // case, so "STR" and "str" behave alike.
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sub   = parts[0].ToLowerInvariant();

        switch (sub)
        {
            // ── 문자열 ────────────────────────────────────────────────────────
            case "str":
            case "string":
            case "문자열":
            {
                int len = 12;
                // Length defaults to 12 and is clamped to 1..256, so "rand str 999" gives 256
                // characters and "rand str 0" gives one.
                if (parts.Length >= 2 && int.TryParse(parts[1], out var l)) len = Math.Clamp(l, 1, 256);

                // charset 파싱 (두 번째 인자가 숫자가 아닌 경우에도 처리)
                var charsetArg = parts.Length >= 3 ? parts[2].ToLowerInvariant() : "alnum";
                // With exactly two words and a non-numeric second, that word becomes the charset,
                // so "rand str hex" gives 12 hex characters; with three words the third is the
                // charset.
                if (parts.Length == 2 && !int.TryParse(parts[1], out _))
                    charsetArg = parts[1].ToLowerInvariant();
                var charset = GetCharset(charsetArg);

                // GetCharset returns an empty string for unknown names, which triggers the error
                // row; without this check RandStr would index into an empty charset.
                if (string.IsNullOrEmpty(charset)) return Task.FromResult<IEnumerable<LauncherItem>>([
                    ErrorItem($"charset: alpha/num/alnum/hex/special")
                ]);

                // 당첨 문자열 + 3개 추가 생성
                var main = RandStr(len, charset);
                var items = new List<LauncherItem>
                {
                    new($"{main}", $"{len}자 랜덤 문자열 ({charsetArg})  · Enter 복사", Data: ("copy", main), Symbol: "\uE8D0"),
                };
                // Extra samples come in lengths 8, 16 and 32, skipping any that equals the
                // requested length, so a 16-character request adds only 8 and 32.
                foreach (var extra in new[] { 8, 16, 32 }.Where(e => e != len))
                {
                    var extraStr = RandStr(extra, charset);
                    items.Add(new LauncherItem($"{extraStr}", $"{extra}자  ({charsetArg})", Data: ("copy", extraStr), Symbol: "\uE8D0"));
                }
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // ── 색상 ──────────────────────────────────────────────────────────
            case "color":
            case "색상":
            case "colour":
            {
                // 랜덤 색상 5개 생성
                var items = new List<LauncherItem>();
                for (int n = 0; n < 5; n++)
                {
                    // Each channel is drawn from 0..255 and printed as two uppercase hex digits,
                    // e.g. 255, 0, 128 becomes #FF0080; only the hex form is copied.
                    var cr = _rng.Next(256); var cg = _rng.Next(256); var cb = _rng.Next(256);
                    var hex = $"#{cr:X2}{cg:X2}{cb:X2}";
                    var rgb = $"rgb({cr}, {cg}, {cb})";
                    var hsl = RgbToHsl(cr, cg, cb);
                    items.Add(new($"{hex}", $"{rgb}  {hsl}  · Enter 복사", Data: ("copy", hex), Symbol: "\uE8D0"));
                }
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // ── 주사위 ────────────────────────────────────────────────────────
            case "dice":
            case "주사위":
            {
                var diceArg = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "1d6";
                if (!TryParseDice(diceArg, out var diceCount, out var diceSides))
                    return Task.FromResult<IEnumerable<LauncherItem>>([ErrorItem("형식: 1d6 / 2d10 / 1d20")]);

                // Next(1, sides + 1) yields 1..sides inclusive; e.g. 2d6 rolling 3 and 5 shows a
                // total of 8 with detail "3 + 5".
                var rolls = Enumerable.Range(0, diceCount).Select(_ => _rng.Next(1, diceSides + 1)).ToList();
                var total = rolls.Sum();
                var detail = string.Join(" + ", rolls);
                var result = new List<LauncherItem>
                {
                    new($"{diceCount}d{diceSides}  →  {total}", $"각 주사위: {detail}  · Enter 복사",
                        Data: ("copy", total.ToString()), Symbol: "\uE8D0")
                };
                // Sum, detail, minimum and maximum rows are added only for more than one die,
                // where they differ from the single roll.
                if (diceCount > 1)
                {
                    result.Add(CopyItem("합계", total.ToString()));
                    result.Add(CopyItem("상세", detail));
                    result.Add(CopyItem("최솟값", rolls.Min().ToString()));
                    result.Add(CopyItem("최댓값", rolls.Max().ToString()));
                }
                result.Add(new LauncherItem("── 다시 굴리기 (미리보기) ──", "", Symbol: "\uE8D0"));
                // Three fresh rolls of the same dice follow, each copyable by its sum.
                for (int n = 0; n < 3; n++)
                {
                    var more  = Enumerable.Range(0, diceCount).Select(_ => _rng.Next(1, diceSides + 1)).ToList();
                    result.Add(new($"{more.Sum()}", $"{string.Join(" + ", more)}", Data: ("copy", more.Sum().ToString()), Symbol: "\uE8D0"));
                }
                return Task.FromResult<IEnumerable<LauncherItem>>(result);
            }

            // ── 동전 ──────────────────────────────────────────────────────────
            case "coin":
            case "동전":
            {
                // Next(2) returns 0 or 1, each mapped to a side; the five follow-up flips are
                // display rows with no copy data.
                var first = _rng.Next(2) == 0 ? "앞면 (Head)" : "뒷면 (Tail)";
                var items = new List<LauncherItem>
                {
                    new(first, "동전 던지기  · Enter 복사", Data: ("copy", first), Symbol: "\uE8D0"),
                    new("── 연속 5회 ──", "", Symbol: "\uE8D0"),
                };
                for (int n = 0; n < 5; n++)
                {
                    var side = _rng.Next(2) == 0 ? "앞면 ⬤" : "뒷면 ○";
                    items.Add(new(side, $"#{n + 1}", Symbol: "\uE8D0"));
                }
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // ── 선택 (pick) ───────────────────────────────────────────────────
            case "pick":
            case "선택":
            {
                // Every word after the subcommand is a candidate, so because words split on spaces
                // a candidate cannot contain a space.
                if (parts.Length < 2) return Task.FromResult<IEnumerable<LauncherItem>>([ErrorItem("예: rand pick 치킨 피자 짜장면")]);
                var options = parts[1..];
                var chosen = options[_rng.Next(options.Length)];
                var items = new List<LauncherItem>
                {
                    new($"{chosen}", $"{options.Length}개 중 선택  · Enter 복사", Data: ("copy", chosen), Symbol: "\uE8D0"),
                    new("── 다시 선택 ──", "", Symbol: "\uE8D0"),
                };
                // Extra picks are drawn independently, so they may repeat each other or the main
                // choice; at most three are shown, fewer when there are fewer candidates.
                for (int n = 0; n < Math.Min(3, options.Length); n++)
                {
                    var pick = options[_rng.Next(options.Length)];
                    items.Add(new($"{pick}", $"후보 {n + 1}", Symbol: "\uE8D0"));
                }
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // ── 셔플 ──────────────────────────────────────────────────────────
            case "shuffle":
            case "섞기":
            {
                if (parts.Length < 2) return Task.FromResult<IEnumerable<LauncherItem>>([ErrorItem("예: rand shuffle a b c d e")]);
                var shuffled = parts[1..].ToList();
                // Fisher–Yates shuffle: walking from the last slot down, slot n swaps with a
                // random index in 0..n, e.g. for three items n takes 2 then 1.
                for (int n = shuffled.Count - 1; n > 0; n--)
                {
                    int j = _rng.Next(n + 1);
                    (shuffled[n], shuffled[j]) = (shuffled[j], shuffled[n]);
                }
                // The order is offered joined by two spaces (main row) and comma-separated,
                // followed by numbered rows for reading.
                var joined = string.Join("  ", shuffled);
                var csv    = string.Join(", ", shuffled);
                var items = new List<LauncherItem>
                {
                    new($"{joined}", $"{shuffled.Count}개 셔플  · Enter 복사", Data: ("copy", joined), Symbol: "\uE8D0"),
                    CopyItem("쉼표 구분", csv),
                };
                for (int n = 0; n < shuffled.Count; n++)
                    items.Add(new($"#{n + 1}  {shuffled[n]}", "", Symbol: "\uE8D0"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // ── UUID ──────────────────────────────────────────────────────────
            case "uuid":
            {
                var items = new List<LauncherItem>();
                for (int n = 0; n < 5; n++) {
                    // Guid.NewGuid gives version 4 random GUIDs, and ToString gives the hyphenated
                    // 36-character form.
                    var u = Guid.NewGuid().ToString();
                    items.Add(new($"{u}", "UUID v4  · Enter 복사", Data: ("copy", u), Symbol: "\uE8D0"));
                }
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // ── 보안 토큰 ─────────────────────────────────────────────────────
            case "token":
            case "secret":
            case "key":
            {
                int bytes = 32;
                // Byte count defaults to 32 and is clamped to 8..128; hex doubles the length, so
                // 32 bytes give 64 hex digits.
                if (parts.Length >= 2 && int.TryParse(parts[1], out var b)) bytes = Math.Clamp(b, 8, 128);
                var raw  = new byte[bytes];
                System.Security.Cryptography.RandomNumberGenerator.Fill(raw);
                // BitConverter.ToString emits uppercase pairs separated by hyphens, so the hyphens
                // are removed and the result lowered.
                var hex  = BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
                var b64  = Convert.ToBase64String(raw);
                return Task.FromResult<IEnumerable<LauncherItem>>([
                    new($"{hex}", $"{bytes}바이트 보안 토큰 (hex)  · Enter 복사", Data: ("copy", hex), Symbol: "\uE8D0"),
                    CopyItem("Hex", hex),
                    CopyItem("Base64", b64),
                ]);
            }

            // ── PIN ───────────────────────────────────────────────────────────
            case "pin":
            {
                int len = 6;
                // Length defaults to 6 and is clamped to 4..12; digits are concatenated as text,
                // so leading zeros are kept.
                if (parts.Length >= 2 && int.TryParse(parts[1], out var pl)) len = Math.Clamp(pl, 4, 12);
                var pin = string.Concat(Enumerable.Range(0, len).Select(_ => _rng.Next(10)));
                var items = new List<LauncherItem>
                {
                    new($"{pin}", $"{len}자리 PIN  · Enter 복사", Data: ("copy", pin), Symbol: "\uE8D0"),
                    new("── 추가 PIN ──", "", Symbol: "\uE8D0"),
                };
                for (int n = 0; n < 4; n++)
                    items.Add(new(string.Concat(Enumerable.Range(0, len).Select(_ => _rng.Next(10))), $"{len}자리", Symbol: "\uE8D0"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
        }

        // 숫자만 입력한 경우 (rand 50 = 1~50, rand 1 50 = 범위)
        if (int.TryParse(sub, out var maxVal))
        {
            int minV = 1;
            if (parts.Length >= 2 && int.TryParse(parts[1], out var hi)) { minV = maxVal; maxVal = hi; }
            if (minV > maxVal) { (minV, maxVal) = (maxVal, minV); }
            // The upper bound is widened to long before adding one, so it stays inclusive even at
            // int.MaxValue, where int addition would overflow; the result never exceeds maxVal, so
            // the cast back to int fits.
            var n = (int)_rng.NextInt64(minV, (long)maxVal + 1);
            return Task.FromResult<IEnumerable<LauncherItem>>([
                new($"{n}", $"{minV}~{maxVal} 랜덤 숫자  · Enter 복사", Data: ("copy", n.ToString()), Symbol: "\uE8D0"),
                new("── 추가 결과 ──", "", Symbol: "\uE8D0"),
                new($"{(int)_rng.NextInt64(minV, (long)maxVal + 1)}", $"{minV}~{maxVal}", Symbol: "\uE8D0"),
                new($"{(int)_rng.NextInt64(minV, (long)maxVal + 1)}", $"{minV}~{maxVal}", Symbol: "\uE8D0"),
                new($"{(int)_rng.NextInt64(minV, (long)maxVal + 1)}", $"{minV}~{maxVal}", Symbol: "\uE8D0"),
                new($"{(int)_rng.NextInt64(minV, (long)maxVal + 1)}", $"{minV}~{maxVal}", Symbol: "\uE8D0"),
            ]);
        }

        // Any other first word, numeric or not recognised, ends here with a hint listing the
        // supported forms.
        return Task.FromResult<IEnumerable<LauncherItem>>([
            new($"알 수 없는 서브커맨드: '{sub}'", "rand / rand <n> / rand str / rand color / rand dice / rand pick / rand uuid / rand token / rand pin", Symbol: "\uE783")
        ]);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // The positional pattern matches a tuple whose first element is "copy" and whose second is
        // a string; any other Data is ignored.
        if (item.Data is ("copy", string text))
        {
            try
            {
                // Clipboard access has to run on the WPF UI thread, so it goes through the
                // application dispatcher; if it throws, the exception is swallowed and the
                // notification is skipped.
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("Rand", "클립보드에 복사했습니다.");
            }
            catch { /* silent */ }
        }
        return Task.CompletedTask;
    }

    // ── 헬퍼 ──────────────────────────────────────────────────────────────────

    private static string GetCharset(string name) => name switch
    {
        "alpha" or "알파"               => "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ",
        "num"   or "숫자"               => "0123456789",
        "alnum" or "영숫자"             => "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789",
        "hex"                           => "0123456789abcdef",
        "lower"                         => "abcdefghijklmnopqrstuvwxyz",
        "upper"                         => "ABCDEFGHIJKLMNOPQRSTUVWXYZ",
        "special"                       => "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*",
        _                               => "",
    };

    /// <summary>
    /// Each character is chosen independently from charset, so the caller must pass a non-empty
    /// charset.
    /// </summary>
    private static string RandStr(int len, string charset)
    {
        var sb = new StringBuilder(len);
        for (int n = 0; n < len; n++) sb.Append(charset[_rng.Next(charset.Length)]);
        return sb.ToString();
    }

    /// <summary>
    /// Splits at the first 'd': the part before is the count, defaulting to 1 when empty so "d20"
    /// means 1d20, and the part after is the sides. Counts 1..100 and sides 2..10000 pass; "2x10"
    /// has no 'd' and fails.
    /// </summary>
    private static bool TryParseDice(string s, out int count, out int sides)
    {
        count = sides = 0;
        var d = s.IndexOf('d');
        if (d < 0) return false;
        var c = d == 0 ? "1" : s[..d];
        var sv = s[(d + 1)..];
        return int.TryParse(c, out count) && count >= 1 && count <= 100
            && int.TryParse(sv, out sides) && sides >= 2 && sides <= 10000;
    }

    /// <summary>
    /// RGB-to-HSL conversion on channels scaled to 0..1: lightness is the mean of max and min,
    /// saturation depends on which half lightness falls in, and hue on which channel is largest.
    /// For 255, 0, 0: l 0.5, s 1, h 0, giving hsl(0, 100%, 50%).
    /// </summary>
    private static string RgbToHsl(int r, int g, int b)
    {
        double rd = r / 255.0, gd = g / 255.0, bd = b / 255.0;
        var max = Math.Max(rd, Math.Max(gd, bd));
        var min = Math.Min(rd, Math.Min(gd, bd));
        var l = (max + min) / 2.0;
        // When max equals min the colour is grey, so hue and saturation are zero and the division
        // by d below is never reached.
        if (max == min) return $"hsl(0, 0%, {l:P0})";
        var d = max - min;
        var s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        // Adding 6 when green is below blue moves a negative red-sector hue into 0..6 before the
        // division by 6.
        double h = max == rd ? (gd - bd) / d + (gd < bd ? 6 : 0)
                 : max == gd ? (bd - rd) / d + 2
                             : (rd - gd) / d + 4;
        h /= 6;
        return $"hsl({h * 360:F0}, {s:P0}, {l:P0})";
    }

    /// <summary>
    /// The value appears as the subtitle and is also what Enter copies.
    /// </summary>
    private static LauncherItem CopyItem(string label, string value) =>
        new(label, value, Data: ("copy", value), Symbol: "\uE8D0");

    private static LauncherItem ErrorItem(string msg) =>
        new(msg, "올바른 입력 형식을 확인하세요", Symbol: "\uE783");
}
