/*
 * Converts one colour query into HEX, RGB, HSL and HSV. The query is tried against a fixed chain
 * of patterns: hex, rgb, rgba, hsl, an exact colour name, then a partial name search. The first
 * pattern that succeeds returns at once. Every successful parse goes through AddColorItems, which
 * uses the conversion helpers at the bottom of the class to build four result items. Each item's
 * Data holds the exact text that ExecuteAsync copies to the clipboard when the user presses Enter.
 */
using System.Windows;
using System.Text.RegularExpressions;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 색상 코드 변환기.
/// 사용법:
///   color #FF5500              → HEX, RGB, HSL, HSV 변환
///   color 255,85,0             → 동일 색상 모든 형식 출력
///   color rgb(255,85,0)        → RGB 형식 입력
///   color rgba(255,85,0,0.5)   → RGBA (알파 채널 포함)
///   color hsl(20,100%,50%)     → HSL 형식 입력
///   color red                  → 색상 이름으로 검색
/// </summary>
public class ColorHandler : IActionHandler
{
    public string? Prefix => "color";
    public PluginMetadata Metadata => new("Color", "색상 변환기 — color #FF5500 · color 255,85,0 · color red", "1.0", "AX");

    /// <summary>
    /// Case-insensitive lookup from English and Korean names to "#"-prefixed hex strings. It is
    /// used both for exact matches and for the substring search.
    /// </summary>
    private static readonly Dictionary<string, string> _namedColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = "#FF0000", ["빨강"] = "#FF0000", ["빨간색"] = "#FF0000",
        ["green"] = "#008000", ["초록"] = "#008000", ["초록색"] = "#008000",
        ["blue"] = "#0000FF", ["파랑"] = "#0000FF", ["파란색"] = "#0000FF",
        ["white"] = "#FFFFFF", ["흰색"] = "#FFFFFF", ["하양"] = "#FFFFFF",
        ["black"] = "#000000", ["검정"] = "#000000", ["검은색"] = "#000000",
        ["yellow"] = "#FFFF00", ["노랑"] = "#FFFF00", ["노란색"] = "#FFFF00",
        ["orange"] = "#FFA500", ["주황"] = "#FFA500", ["주황색"] = "#FFA500",
        ["purple"] = "#800080", ["보라"] = "#800080", ["보라색"] = "#800080",
        ["pink"] = "#FFC0CB", ["분홍"] = "#FFC0CB", ["분홍색"] = "#FFC0CB",
        ["hotpink"] = "#FF69B4", ["핫핑크"] = "#FF69B4",
        ["cyan"] = "#00FFFF", ["시안"] = "#00FFFF",
        ["magenta"] = "#FF00FF", ["마젠타"] = "#FF00FF",
        ["brown"] = "#A52A2A", ["갈색"] = "#A52A2A",
        ["gray"] = "#808080", ["grey"] = "#808080", ["회색"] = "#808080", ["회"] = "#808080",
        ["silver"] = "#C0C0C0", ["은색"] = "#C0C0C0",
        ["gold"] = "#FFD700", ["금색"] = "#FFD700",
        ["navy"] = "#000080", ["남색"] = "#000080",
        ["teal"] = "#008080", ["틸"] = "#008080",
        ["lime"] = "#00FF00", ["라임"] = "#00FF00",
        ["maroon"] = "#800000", ["밤색"] = "#800000",
        ["olive"] = "#808000", ["올리브"] = "#808000",
        ["coral"] = "#FF7F50", ["코랄"] = "#FF7F50",
        ["salmon"] = "#FA8072", ["연어색"] = "#FA8072",
        ["skyblue"] = "#87CEEB", ["하늘색"] = "#87CEEB",
        ["lightblue"] = "#ADD8E6", ["연파랑"] = "#ADD8E6",
        ["darkblue"] = "#00008B", ["진파랑"] = "#00008B",
        ["darkgreen"] = "#006400", ["진초록"] = "#006400",
        ["lightgreen"] = "#90EE90", ["연초록"] = "#90EE90",
        ["indigo"] = "#4B0082", ["인디고"] = "#4B0082",
        ["violet"] = "#EE82EE", ["바이올렛"] = "#EE82EE",
        ["beige"] = "#F5F5DC", ["베이지"] = "#F5F5DC",
        ["ivory"] = "#FFFFF0", ["아이보리"] = "#FFFFF0",
        ["khaki"] = "#F0E68C", ["카키"] = "#F0E68C",
        ["lavender"] = "#E6E6FA", ["라벤더"] = "#E6E6FA",
        ["turquoise"] = "#40E0D0", ["터키옥"] = "#40E0D0",
        ["chocolate"] = "#D2691E", ["초콜릿"] = "#D2691E",
        ["crimson"] = "#DC143C", ["크림슨"] = "#DC143C",
        ["transparent"] = "#00000000",
    };

    /// <summary>
    /// Accepts 3, 6 or 8 hex digits, with or without a leading "#". An 8-digit value is read alpha
    /// first (AARRGGBB).
    /// </summary>
    private static readonly Regex _hexRe   = new(@"^#?([0-9A-Fa-f]{3}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$");
    /// <summary>
    /// The "rgb(" prefix and the closing ")" are both optional, so a bare "255,85,0" also matches.
    /// Components can have up to three digits, so 999 matches here and the range is checked later.
    /// </summary>
    private static readonly Regex _rgbRe   = new(@"^(?:rgb\s*\()?\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*\)?$", RegexOptions.IgnoreCase);
    private static readonly Regex _rgbaRe  = new(@"^rgba\s*\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*([\d.]+)\s*\)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// The "%" signs are optional; saturation and lightness are clamped to 0–100 and the hue is
    /// wrapped at 360 before conversion.
    /// </summary>
    private static readonly Regex _hslRe   = new(@"^hsl\s*\(\s*([\d.]+)\s*,\s*([\d.]+)%?\s*,\s*([\d.]+)%?\s*\)$", RegexOptions.IgnoreCase);

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The hint item has null Data, so pressing Enter on it copies nothing.
        if (string.IsNullOrWhiteSpace(query))
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("색상 코드를 입력하세요", "예: #FF5500  ·  255,85,0  ·  red  ·  hsl(20,100%,50%)", null, null, null, Symbol: "\uE771"),
            });

        var q = query.Trim();
        var items = new List<LauncherItem>();

        // 1) HEX
        if (_hexRe.IsMatch(q))
        {
            var hex = q.TrimStart('#');
            // Three-digit shorthand is widened by doubling each digit, e.g. "F50" becomes
            // "FF5500".
            if (hex.Length == 3)
                hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
            byte a = 255;
            int r, g, b;
            // Alpha comes first in the 8-digit form: "80FF5500" gives a=128, r=255, g=85, b=0.
            if (hex.Length == 8)
            {
                a  = Convert.ToByte(hex[..2], 16);
                r  = Convert.ToInt32(hex[2..4], 16);
                g  = Convert.ToInt32(hex[4..6], 16);
                b  = Convert.ToInt32(hex[6..8], 16);
            }
            else
            {
                r  = Convert.ToInt32(hex[..2], 16);
                g  = Convert.ToInt32(hex[2..4], 16);
                b  = Convert.ToInt32(hex[4..6], 16);
            }
            AddColorItems(items, r, g, b, a, $"#{hex.ToUpperInvariant()}");
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 2) RGB: rgb(r,g,b) or r,g,b
        var rgbM = _rgbRe.Match(q);
        if (rgbM.Success)
        {
            var r = int.Parse(rgbM.Groups[1].Value);
            var g = int.Parse(rgbM.Groups[2].Value);
            var b = int.Parse(rgbM.Groups[3].Value);
            // If any component is above 255, this branch does not return and the query falls
            // through to the later patterns. For "300,0,0" none of them match, so the result ends
            // as the unrecognised-colour item.
            if (r <= 255 && g <= 255 && b <= 255)
            {
                AddColorItems(items, r, g, b, 255, $"rgb({r},{g},{b})");
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
        }

        // 3) RGBA: rgba(r,g,b,a)
        var rgbaM = _rgbaRe.Match(q);
        if (rgbaM.Success && double.TryParse(rgbaM.Groups[4].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var alpha))
        {
            var r = int.Parse(rgbaM.Groups[1].Value);
            var g = int.Parse(rgbaM.Groups[2].Value);
            var b = int.Parse(rgbaM.Groups[3].Value);
            // Alpha is scaled from 0–1 to a byte and truncated: 0.5 gives (int)127.5 = 127 (0x7F).
            // The clamp keeps values above 1 at 255.
            byte a = (byte)Math.Clamp((int)(alpha * 255), 0, 255);
            if (r <= 255 && g <= 255 && b <= 255)
            {
                AddColorItems(items, r, g, b, a, $"rgba({r},{g},{b},{alpha:G3})");
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
        }

        // 4) HSL: hsl(h,s%,l%)
        var hslM = _hslRe.Match(q);
        if (hslM.Success
            && double.TryParse(hslM.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h)
            && double.TryParse(hslM.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sPct)
            && double.TryParse(hslM.Groups[3].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lPct))
        {
            var s = Math.Clamp(sPct / 100.0, 0.0, 1.0);
            var l = Math.Clamp(lPct / 100.0, 0.0, 1.0);
            h %= 360.0;
            // HslToRgb takes the hue in degrees and saturation and lightness as 0–1 fractions,
            // which is why the percentages were divided by 100 above.
            var (r, g, b) = HslToRgb(h, s, l);
            AddColorItems(items, r, g, b, 255, $"hsl({h:G},{s*100:G}%,{l*100:G}%)");
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 5) 색상 이름 (정확히 일치)
        if (_namedColors.TryGetValue(q, out var namedHex))
        {
            // An 8-digit stored hex is read alpha first (AARRGGBB); otherwise alpha is passed as
            // 255.
            var hex = namedHex.TrimStart('#');
            int offset = hex.Length == 8 ? 2 : 0;
            byte a = hex.Length == 8 ? Convert.ToByte(hex[..2], 16) : (byte)255;
            int r = Convert.ToInt32(hex[offset..(offset + 2)], 16);
            int g = Convert.ToInt32(hex[(offset + 2)..(offset + 4)], 16);
            int b = Convert.ToInt32(hex[(offset + 4)..(offset + 6)], 16);
            AddColorItems(items, r, g, b, a, namedHex.ToUpperInvariant());
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 6) 부분 일치 색상 이름 검색
        var searchQ = q.ToLowerInvariant();
        // The substring search returns at most eight name entries. Each one's Data is the
        // uppercased hex, so Enter copies the hex code rather than the name.
        var matches = _namedColors
            .Where(kv => kv.Key.Contains(searchQ, StringComparison.OrdinalIgnoreCase))
            .Take(8);
        foreach (var (name, hex) in matches)
            items.Add(new LauncherItem($"{name}  →  {hex.ToUpperInvariant()}", "Enter로 HEX 복사", null, hex.ToUpperInvariant(), null, Symbol: "\uE771"));

        // This is reached only when no pattern matched and no name contained the query. Its null
        // Data makes Enter a no-op.
        if (!items.Any())
            items.Add(new LauncherItem("인식할 수 없는 색상", "#RRGGBB · RGB(r,g,b) · hsl(h,s%,l%) · red 등 색상 이름", null, null, null, Symbol: "\uEA39"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items whose Data is a string are copied. Any exception from the clipboard is
        // swallowed, and the method still completes normally.
        if (item.Data is string s)
        {
            try { System.Windows.Clipboard.SetText(s); }
            catch { }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds four items in a fixed order: HEX, RGB, HSL, HSV. The source argument is the input
    /// echoed in every subtitle. HSL and HSV are computed from r, g and b only, so alpha never
    /// affects them.
    /// </summary>
    private static void AddColorItems(List<LauncherItem> items, int r, int g, int b, byte a, string source)
    {
        var hex6   = $"#{r:X2}{g:X2}{b:X2}";
        // For a translucent colour, alpha is written first (#AARRGGBB), which matches the order
        // the hex parser reads it. Opaque colours keep the 6-digit form.
        var hex8   = a == 255 ? hex6 : $"#{a:X2}{r:X2}{g:X2}{b:X2}";
        // The byte alpha is mapped back to a fraction: 127 gives 127/255 ≈ 0.498.
        var rgb    = a == 255 ? $"rgb({r}, {g}, {b})" : FormattableString.Invariant($"rgba({r}, {g}, {b}, {a / 255.0:G3})");
        var (hh, hs, hl) = RgbToHsl(r, g, b);
        var hsl    = FormattableString.Invariant($"hsl({hh:G3}, {hs*100:G3}%, {hl*100:G3}%)");
        var (vh, vs, vv) = RgbToHsv(r, g, b);
        var hsv    = FormattableString.Invariant($"hsv({vh:G3}, {vs*100:G3}%, {vv*100:G3}%)");

        items.Add(new LauncherItem($"HEX  →  {hex8.ToUpperInvariant()}", $"{source}  ·  Enter로 복사", null, hex8.ToUpperInvariant(), null, Symbol: "\uE771"));
        items.Add(new LauncherItem($"RGB  →  {rgb}",  $"{source}  ·  Enter로 복사", null, rgb,  null, Symbol: "\uE771"));
        items.Add(new LauncherItem($"HSL  →  {hsl}",  $"{source}  ·  Enter로 복사", null, hsl,  null, Symbol: "\uE771"));
        items.Add(new LauncherItem($"HSV  →  {hsv}",  $"{source}  ·  Enter로 복사", null, hsv,  null, Symbol: "\uE771"));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // 색상 변환 유틸리티
    // ─────────────────────────────────────────────────────────────────────────

    private static (double h, double s, double l) RgbToHsl(int r, int g, int b)
    {
        // Example: (255,85,0) gives rf=1, gf≈0.333, bf=0, so max=1, min=0 and l=0.5.
        double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
        double max = Math.Max(rf, Math.Max(gf, bf));
        double min = Math.Min(rf, Math.Min(gf, bf));
        double l = (max + min) / 2.0;
        double h = 0, s = 0;

        // When max equals min the colour is grey. Hue and saturation stay 0, which also avoids
        // dividing by d=0.
        if (max != min)
        {
            var d = max - min;
            // The saturation denominator depends on which half of the lightness range the colour
            // is in. For the example, l=0.5 is not above 0.5, so s = 1/(1+0) = 1.
            s = l > 0.5 ? d / (2.0 - max - min) : d / (max + min);
            // The hue sector is chosen by the largest channel. Adding 6 when green is below blue
            // keeps the red sector non-negative. For the example, (0.333-0)/1 = 0.333, which
            // divided by 6 and multiplied by 360 gives 20.0°.
            h = max == rf ? (gf - bf) / d + (gf < bf ? 6 : 0)
              : max == gf ? (bf - rf) / d + 2
              :              (rf - gf) / d + 4;
            h /= 6.0;
        }
        // Hue is rounded to 0.1°. Saturation and lightness stay as 0–1 fractions rounded to four
        // places, and AddColorItems multiplies them by 100 for display.
        return (Math.Round(h * 360.0, 1), Math.Round(s, 4), Math.Round(l, 4));
    }

    /// <summary>
    /// Uses the same hue formula as RgbToHsl, but value is the largest channel and saturation is
    /// d/max. For (255,85,0) the result is h=20, s=1, v=1.
    /// </summary>
    private static (double h, double s, double v) RgbToHsv(int r, int g, int b)
    {
        double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
        double max = Math.Max(rf, Math.Max(gf, bf));
        double min = Math.Min(rf, Math.Min(gf, bf));
        double v = max;
        double h = 0, s = 0;
        double d = max - min;

        // Pure black has max=0, so saturation is left at 0 instead of dividing by zero.
        if (max != 0) s = d / max;
        if (d != 0)
        {
            h = max == rf ? (gf - bf) / d + (gf < bf ? 6 : 0)
              : max == gf ? (bf - rf) / d + 2
              :              (rf - gf) / d + 4;
            h /= 6.0;
        }
        return (Math.Round(h * 360.0, 1), Math.Round(s, 4), Math.Round(v, 4));
    }

    /// <summary>
    /// Example: hsl(20,100%,50%) arrives as h=20, s=1, l=0.5. That gives q = 0.5+1-0.5 = 1, p = 0
    /// and h ≈ 0.0556. Red uses t≈0.389, which returns q=1, giving 255. Green uses t≈0.0556, giving
    /// 6·0.0556 ≈ 0.333, which is 85. Blue's t≈-0.278 wraps to 0.722, which returns p=0. The result
    /// is (255,85,0).
    /// </summary>
    private static (int r, int g, int b) HslToRgb(double h, double s, double l)
    {
        double r, g, b;
        // With zero saturation, all three channels equal the lightness.
        if (s == 0) { r = g = b = l; }
        else
        {
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            h /= 360.0;
            r = Hue2Rgb(p, q, h + 1.0 / 3.0);
            g = Hue2Rgb(p, q, h);
            b = Hue2Rgb(p, q, h - 1.0 / 3.0);
        }
        return ((int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
    }

    /// <summary>
    /// Maps a hue offset t to one channel level between p and q. t is first wrapped once into 0–1,
    /// then it ramps up over the first sixth, holds at q until one half, ramps down until two
    /// thirds, and stays at p after that.
    /// </summary>
    private static double Hue2Rgb(double p, double q, double t)
    {
        if (t < 0) t++;
        if (t > 1) t--;
        if (t < 1.0 / 6.0) return p + (q - p) * 6 * t;
        if (t < 1.0 / 2.0) return q;
        if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6;
        return p;
    }
}
