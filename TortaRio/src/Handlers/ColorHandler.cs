/*
 * Turns one colour, typed as a hex code, an rgb or rgba triple, an hsl triple or a known colour
 * name, into four launcher items that give the same colour as HEX, RGB, HSL and HSV. Each item
 * carries its text in Data, so ExecuteAsync can copy it. GetItemsAsync tries the formats in a
 * fixed order and returns at the first one that yields a colour. Every path reduces the input to
 * integer red, green and blue plus an alpha byte and passes them to AddColorItems. Text that fits
 * no format is matched against parts of colour names, and if nothing matches, a single hint item
 * is returned.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 색상 코드 변환기. ax color #FF5500 → RGB/HSL/HSV 변환.
/// </summary>
public class ColorHandler : IActionHandler
{
    public string Prefix => "color";

    public PluginMetadata Metadata => new(
        Name: "Color",
        Description: "색상 변환기 — color #FF5500 · color 255,85,0 · color red",
        Version: "1.0",
        Author: "AX");

    /// <summary>주요 색상 이름 → HEX 매핑.</summary>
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
    /// Accepts 3, 6 or 8 hex digits with an optional leading '#'. Because it is tested first, a
    /// bare three-digit number such as "255" is read as the short hex code #225555, not as a
    /// number.
    /// </summary>
    private static readonly Regex _hexRe = new(@"^#?([0-9A-Fa-f]{3}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$");
    /// <summary>
    /// Both "rgb(" and ")" are optional, so a plain "255,85,0" matches. The digit groups allow up
    /// to 999, and the range is checked after parsing.
    /// </summary>
    private static readonly Regex _rgbRe = new(@"^(?:rgb\s*\()?\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*\)?$", RegexOptions.IgnoreCase);
    private static readonly Regex _rgbaRe = new(@"^rgba\s*\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*([\d.]+)\s*\)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// The percent signs are optional, and s and l are always divided by 100 later, so
    /// "hsl(20,100,50)" means the same as "hsl(20,100%,50%)".
    /// </summary>
    private static readonly Regex _hslRe = new(@"^hsl\s*\(\s*([\d.]+)\s*,\s*([\d.]+)%?\s*,\s*([\d.]+)%?\s*\)$", RegexOptions.IgnoreCase);

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Empty or whitespace input returns only a usage hint, which has no Data, so ExecuteAsync
        // copies nothing for it.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(
            [
                new LauncherItem("색상 코드를 입력하세요",
                    "예: #FF5500  ·  255,85,0  ·  red  ·  hsl(20,100%,50%)",
                    Symbol: "\uE771")
            ]);
        }

        var q = query.Trim();
        var results = new List<LauncherItem>();

        // ── HEX 입력: #RGB / #RRGGBB / #AARRGGBB ──
        if (_hexRe.IsMatch(q))
        {
            var hex = q.TrimStart('#');
            // Expands the short form by doubling each digit, for example "F50" becomes "FF5500",
            // so the code below only handles six or eight digits.
            if (hex.Length == 3) hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";

            byte a = 255;
            int r, g, b;

            // Eight digits are read as alpha first (AARRGGBB). Six digits keep the default alpha
            // of 255, which AddColorItems treats as opaque.
            if (hex.Length == 8)
            {
                a = Convert.ToByte(hex[..2], 16);
                r = Convert.ToInt32(hex[2..4], 16);
                g = Convert.ToInt32(hex[4..6], 16);
                b = Convert.ToInt32(hex[6..8], 16);
            }
            else
            {
                r = Convert.ToInt32(hex[..2], 16);
                g = Convert.ToInt32(hex[2..4], 16);
                b = Convert.ToInt32(hex[4..6], 16);
            }

            AddColorItems(results, r, g, b, a, $"#{hex.ToUpperInvariant()}");
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // ── RGB 입력: rgb(r,g,b) 또는 r,g,b ──
        var rgbMatch = _rgbRe.Match(q);
        if (rgbMatch.Success)
        {
            int r = int.Parse(rgbMatch.Groups[1].Value);
            int g = int.Parse(rgbMatch.Groups[2].Value);
            int b = int.Parse(rgbMatch.Groups[3].Value);
            // If a channel is above 255, this branch does not return and the text falls through to
            // the later checks. For example, "300,0,0" matches no name and ends in the
            // "unrecognized" item.
            if (r <= 255 && g <= 255 && b <= 255)
            {
                AddColorItems(results, r, g, b, 255, $"rgb({r},{g},{b})");
                return Task.FromResult<IEnumerable<LauncherItem>>(results);
            }
        }

        // ── RGBA 입력 ──
        var rgbaMatch = _rgbaRe.Match(q);
        if (rgbaMatch.Success
            && double.TryParse(rgbaMatch.Groups[4].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double alpha))
        {
            int r = int.Parse(rgbaMatch.Groups[1].Value);
            int g = int.Parse(rgbaMatch.Groups[2].Value);
            int b = int.Parse(rgbaMatch.Groups[3].Value);
            // Alpha is a 0–1 fraction scaled to a byte by truncation. For example, 0.5 gives
            // 127.5, which becomes 127, and AddColorItems then shows it as 0.498. Values above 1
            // are clamped to 255.
            byte a = (byte)Math.Clamp((int)(alpha * 255), 0, 255);
            if (r <= 255 && g <= 255 && b <= 255)
            {
                AddColorItems(results, r, g, b, a, $"rgba({r},{g},{b},{alpha:G3})");
                return Task.FromResult<IEnumerable<LauncherItem>>(results);
            }
        }

        // ── HSL 입력: hsl(h, s%, l%) ──
        var hslMatch = _hslRe.Match(q);
        if (hslMatch.Success
            && double.TryParse(hslMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double h)
            && double.TryParse(hslMatch.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double sPct) && sPct <= 100
            && double.TryParse(hslMatch.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lPct) && lPct <= 100)
        {
            // Invariant culture is used so that '.' is always the decimal separator, whatever the
            // user's locale.
            double s = sPct / 100;
            double l = lPct / 100;
            h %= 360;
            // For hsl(20,100%,50%), HslToRgb returns (255, 85, 0), the same colour as #FF5500.
            var (r, g, b) = HslToRgb(h, s, l);
            AddColorItems(results, r, g, b, 255, $"hsl({h:G},{s * 100:G}%,{l * 100:G}%)");
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // ── 색상 이름 ──
        if (_namedColors.TryGetValue(q, out var hexVal))
        {
            var hex = hexVal.TrimStart('#');
            byte a = 255;
            // Only the "transparent" entry is eight digits long. Its first two digits become
            // alpha, and the rest are read like a six-digit code.
            if (hex.Length == 8)
            {
                a = Convert.ToByte(hex[..2], 16);
                hex = hex[2..];
            }
            int r = Convert.ToInt32(hex[..2], 16);
            int g = Convert.ToInt32(hex[2..4], 16);
            int b = Convert.ToInt32(hex[4..6], 16);
            AddColorItems(results, r, g, b, a, hexVal.ToUpperInvariant());
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // ── 부분 매칭 색상 이름 ──
        var searchQ = q.ToLowerInvariant();
        // Returns at most eight names whose key contains the query, in the dictionary's
        // enumeration order. For example, "bl" can list blue, black, lightblue and others.
        var match = _namedColors
            .Where(kv => kv.Key.Contains(searchQ, StringComparison.OrdinalIgnoreCase))
            .Take(8);
        foreach (var kv in match)
        {
            // These items show only the name and its hex value, with no conversion. Enter copies
            // the upper-case hex in Data.
            results.Add(new LauncherItem(
                $"{kv.Key}  →  {kv.Value.ToUpperInvariant()}",
                "Enter로 HEX 복사",
                Data: kv.Value.ToUpperInvariant(),
                Symbol: "\uE771"));
        }

        // This is reached only when no format matched and no name contained the query.
        if (!results.Any())
        {
            results.Add(new LauncherItem(
                "인식할 수 없는 색상",
                "#RRGGBB · RGB(r,g,b) · hsl(h,s%,l%) · red 등 색상 이름",
                Symbol: "\uEA39"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(results);
    }

    /// <summary>
    /// Appends exactly four items, in the order HEX, RGB, HSL, HSV. Each has its display text in
    /// Data, and each subtitle repeats the source text the input was read as.
    /// </summary>
    private static void AddColorItems(List<LauncherItem> items, int r, int g, int b, byte a, string source)
    {
        // Alpha shows up only in the HEX and RGB forms, as #AARRGGBB and rgba. The HSL and HSV
        // strings are computed from r, g and b alone, so they ignore alpha.
        var hex = a == 255 ? $"#{r:X2}{g:X2}{b:X2}" : $"#{a:X2}{r:X2}{g:X2}{b:X2}";
        var rgbStr = a == 255 ? $"rgb({r}, {g}, {b})" : FormattableString.Invariant($"rgba({r}, {g}, {b}, {a / 255.0:G3})");

        var (hh, ss, ll) = RgbToHsl(r, g, b);
        // The conversions return s and l as 0–1 fractions, which are multiplied by 100 for
        // display. G3 keeps at most three significant digits, so 20, 100 and 50 print without
        // decimals.
        var hslStr = FormattableString.Invariant($"hsl({hh:G3}, {ss * 100:G3}%, {ll * 100:G3}%)");

        var (hh2, ss2, vv) = RgbToHsv(r, g, b);
        var hsvStr = FormattableString.Invariant($"hsv({hh2:G3}, {ss2 * 100:G3}%, {vv * 100:G3}%)");

        items.Add(new LauncherItem(
            $"HEX  →  {hex.ToUpperInvariant()}",
            $"{source}  ·  Enter로 복사",
            Data: hex.ToUpperInvariant(),
            Symbol: "\uE771"));

        items.Add(new LauncherItem(
            $"RGB  →  {rgbStr}",
            $"{source}  ·  Enter로 복사",
            Data: rgbStr,
            Symbol: "\uE771"));

        items.Add(new LauncherItem(
            $"HSL  →  {hslStr}",
            $"{source}  ·  Enter로 복사",
            Data: hslStr,
            Symbol: "\uE771"));

        items.Add(new LauncherItem(
            $"HSV  →  {hsvStr}",
            $"{source}  ·  Enter로 복사",
            Data: hsvStr,
            Symbol: "\uE771"));
    }

    /// <summary>RGB → HSL 변환.</summary>
    private static (double h, double s, double l) RgbToHsl(int r, int g, int b)
    {
        // Channels are normalized to 0–1. For (255, 85, 0): max is 1, min is 0, so l is 0.5, d is
        // 1 and s is 1. Red is the largest channel, so h = (0.333 − 0) / 1 = 0.333, then /6 gives
        // 0.0556, and ×360 gives 20°.
        double rn = r / 255.0, gn = g / 255.0, bn = b / 255.0;
        double max = Math.Max(rn, Math.Max(gn, bn));
        double min = Math.Min(rn, Math.Min(gn, bn));
        double l = (max + min) / 2;
        double h = 0, s = 0;

        // For greys, max equals min, so h and s stay 0. This also avoids dividing by zero in both
        // formulas.
        if (max != min)
        {
            double d = max - min;
            s = l > 0.5 ? d / (2 - max - min) : d / (max + min);

            // The hue is found in sixths by which channel is largest. Adding 6 when g < b turns
            // the negative result of the red sector into the range 0–6 before dividing by 6.
            h = max == rn ? (gn - bn) / d + (gn < bn ? 6 : 0)
              : max == gn ? (bn - rn) / d + 2
              : (rn - gn) / d + 4;
            h /= 6;
        }

        // The hue is rounded to 0.1 degree, while s and l stay fractions rounded to four places.
        return (Math.Round(h * 360, 1), Math.Round(s, 4), Math.Round(l, 4));
    }

    /// <summary>RGB → HSV 변환.</summary>
    private static (double h, double s, double v) RgbToHsv(int r, int g, int b)
    {
        double rn = r / 255.0, gn = g / 255.0, bn = b / 255.0;
        double max = Math.Max(rn, Math.Max(gn, bn));
        double min = Math.Min(rn, Math.Min(gn, bn));
        double v = max;
        double h = 0, s = 0;
        double d = max - min;
        // For black, max is 0, so s stays 0 instead of dividing by zero. For (255, 85, 0), v is 1
        // and s is 1.
        if (max != 0) s = d / max;

        if (d != 0)
        {
            // Uses the same sector formula as RgbToHsl, so both give the same hue for one colour.
            h = max == rn ? (gn - bn) / d + (gn < bn ? 6 : 0)
              : max == gn ? (bn - rn) / d + 2
              : (rn - gn) / d + 4;
            h /= 6;
        }

        return (Math.Round(h * 360, 1), Math.Round(s, 4), Math.Round(v, 4));
    }

    /// <summary>HSL → RGB 변환.</summary>
    private static (int r, int g, int b) HslToRgb(double h, double s, double l)
    {
        double r, g, b;

        // With zero saturation, all three channels equal the lightness, for example l = 0.5 gives
        // (128, 128, 128).
        if (s == 0)
        {
            r = g = b = l;
        }
        else
        {
            // For hsl(20, 1, 0.5): q = 0.5 + 1 − 0.5 = 1, p = 0, and h becomes 0.0556. Red uses t
            // = 0.389, which gives q = 1 and so 255. Green uses t = 0.0556, which gives 6 × 0.0556
            // = 0.333 and so 85. Blue uses t = −0.278, which wraps to 0.722 and gives p = 0.
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            h /= 360;

            r = Hue2Rgb(p, q, h + 1.0 / 3);
            g = Hue2Rgb(p, q, h);
            b = Hue2Rgb(p, q, h - 1.0 / 3);
        }

        return ((int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
    }

    /// <summary>
    /// Only one wrap is applied, which is enough for t within −1 to 2. The three sloped and flat
    /// pieces follow the usual HSL-to-RGB curve.
    /// </summary>
    private static double Hue2Rgb(double p, double q, double t)
    {
        if (t < 0) t += 1;
        if (t > 1) t -= 1;
        if (t < 1.0 / 6) return p + (q - p) * 6 * t;
        if (t < 1.0 / 2) return q;
        if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
        return p;
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Prompt and hint items carry no Data, so Enter on them does nothing. Clipboard failures
        // are swallowed.
        if (item.Data is string hex)
        {
            try { Clipboard.SetText(hex); }
            catch (Exception) { }
        }
        return Task.CompletedTask;
    }
}
