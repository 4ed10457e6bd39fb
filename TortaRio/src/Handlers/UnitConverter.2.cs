/*
 * Converts "amount unit in/to unit" queries between units of length, weight, speed, data size,
 * area and temperature. TryConvert parses the query with a regex, tries temperature first because
 * it needs offsets and not just ratios, then scans the ratio tables in order. Each table maps a
 * unit to how many base units one of it equals, so a conversion is value × source factor ÷ target
 * factor within a single table. Results are formatted as text, and a query that does not match
 * returns false so other parsers can try it.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TortaRio.Handlers;

/// <summary>
/// 단위 간 환산 — Calculator의 "N [단위]" 패턴 처리.
/// 길이·무게·시간·온도·속도·데이터크기 등의 자주 쓰는 단위.
/// 예: "100km in miles" / "32F to C" / "1.5kg in lb"
/// </summary>
internal static class UnitConverter
{
    // "100 km in miles" / "1G to B"
    private static readonly Regex Pattern = new(
        @"^(-?\d+(?:\.\d+)?)\s*([a-z°/²³µ][a-z°/²³µ0-9]*)\s+(?:in|to)\s+([a-z°/²³µ][a-z°/²³µ0-9]*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 기준 단위(SI). 카테고리별로 1 단위 = N(기준) 의 N 값을 가짐.
    private static readonly Dictionary<string, double> _length = new(StringComparer.OrdinalIgnoreCase)
    {
        ["km"] = 1000,    ["m"] = 1,        ["cm"] = 0.01,    ["mm"] = 0.001,
        ["mi"] = 1609.344, ["mile"] = 1609.344, ["miles"] = 1609.344,
        ["ft"] = 0.3048,   ["feet"] = 0.3048,   ["foot"] = 0.3048,
        ["in"] = 0.0254,   ["inch"] = 0.0254,   ["inches"] = 0.0254,
        ["yd"] = 0.9144,   ["yard"] = 0.9144,   ["yards"] = 0.9144,
        ["nm"] = 1e-9,
    };
    /// <summary>
    /// Kilogram is the base; "t", "ton" and "tonnes" all mean 1000 kg.
    /// </summary>
    private static readonly Dictionary<string, double> _weight = new(StringComparer.OrdinalIgnoreCase)
    {
        ["t"] = 1000,   ["ton"] = 1000,    ["tonnes"] = 1000,
        ["kg"] = 1,     ["g"] = 0.001,     ["mg"] = 1e-6,
        ["lb"] = 0.453592, ["lbs"] = 0.453592, ["pound"] = 0.453592, ["pounds"] = 0.453592,
        ["oz"] = 0.0283495, ["ounce"] = 0.0283495, ["ounces"] = 0.0283495,
    };
    /// <summary>
    /// Metres per second is the base, so km/h is 1000/3600 ≈ 0.2778 and mph is 1609.344/3600 ≈
    /// 0.447.
    /// </summary>
    private static readonly Dictionary<string, double> _speed = new(StringComparer.OrdinalIgnoreCase)
    {
        ["m/s"] = 1,     ["mps"] = 1,
        ["km/h"] = 1000.0/3600.0, ["kmh"] = 1000.0/3600.0, ["kph"] = 1000.0/3600.0,
        ["mph"]  = 1609.344/3600.0, ["kn"] = 0.514444, ["knot"] = 0.514444, ["knots"] = 0.514444,
    };
    /// <summary>
    /// Bytes are the base, and "kb", "mb" and the rest use powers of 1024, the same values as
    /// "kib", "mib" and so on.
    /// </summary>
    private static readonly Dictionary<string, double> _data = new(StringComparer.OrdinalIgnoreCase)
    {
        ["b"] = 1, ["byte"] = 1, ["bytes"] = 1,
        // 1024-base (KiB 등). 1000-base 표기는 드물어 기본은 binary로
        ["kb"]  = 1024, ["kib"]  = 1024,
        ["mb"]  = 1024*1024, ["mib"]  = 1024.0*1024,
        ["gb"]  = 1024*1024*1024, ["gib"]  = 1024.0*1024*1024,
        ["tb"]  = 1024.0*1024*1024*1024, ["tib"]  = 1024.0*1024*1024*1024,
        ["pb"]  = 1024.0*1024*1024*1024*1024,
    };
    /// <summary>
    /// Square metres are the base; superscript and digit spellings such as "m²" and "m2" map to the
    /// same factor.
    /// </summary>
    private static readonly Dictionary<string, double> _area = new(StringComparer.OrdinalIgnoreCase)
    {
        ["m²"] = 1, ["m2"] = 1, ["km²"] = 1e6, ["km2"] = 1e6, ["cm²"] = 1e-4, ["cm2"] = 1e-4,
        ["ha"] = 10000, ["acre"] = 4046.86, ["acres"] = 4046.86,
        ["ft²"] = 0.092903, ["ft2"] = 0.092903,
    };

    // 카테고리 리스트 — 단위 매핑 우선순위
    private static readonly List<Dictionary<string, double>> _tables = new() { _length, _weight, _speed, _data, _area };

    /// <summary>
    /// Example: "100km in miles" gives 100 × 1000 ÷ 1609.344 ≈ 62.1371, shown as "62.1371 miles".
    /// </summary>
    public static bool TryConvert(string input, out string result)
    {
        // On failure the result is null and must not be used.
        result = null!;
        var m = Pattern.Match(input.Trim());
        if (!m.Success) return false;

        // The pattern allows a leading minus, so negative temperatures like "-40 c to f" work.
        if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return false;
        // Lowercasing matches the temperature switch cases, which are all lowercase.
        var fromUnit = m.Groups[2].Value.ToLowerInvariant();
        var toUnit   = m.Groups[3].Value.ToLowerInvariant();

        // 온도는 특수 — 선형 변환이 아님
        if (TryConvertTemperature(value, fromUnit, toUnit, out var temp))
        {
            // Example: "32F to C" gives (32-32)×5/9 = 0 and the text "0 °C".
            result = $"{FormatNum(temp)} {TemperatureLabel(toUnit)}";
            return true;
        }

        // Both units must be in the same table; the first table holding both wins, and units from
        // different categories (km to kg) match none.
        foreach (var table in _tables)
        {
            if (table.TryGetValue(fromUnit, out var fromBase) &&
                table.TryGetValue(toUnit, out var toBase))
            {
                // Dividing by the target factor converts back from the base unit.
                var converted = value * fromBase / toBase;
                result = $"{FormatNum(converted)} {toUnit}";
                return true;
            }
        }

        // False lets the caller fall through to the expression evaluator.
        return false;
    }

    /// <summary>
    /// Celsius is the pivot: the source is converted to Celsius, then Celsius to the target.
    /// </summary>
    private static bool TryConvertTemperature(double v, string from, string to, out double r)
    {
        r = 0;
        // 섭씨 기준으로 양방향 변환
        double c;
        switch (from)
        {
            case "°c": case "celsius": case "c":  c = v; break;
            // Example: 212 F gives (212-32)×5/9 = 100 °C.
            case "°f": case "fahrenheit": case "f": c = (v - 32) * 5.0/9.0; break;
            case "kelvin": case "k":            c = v - 273.15; break;
            default:                            return false;
        }
        // If the source is a temperature but the target is not, this returns false, and the table
        // scan then finds no match either.
        switch (to)
        {
            case "°c": case "celsius": case "c":  r = c; break;
            case "°f": case "fahrenheit": case "f": r = c * 9.0/5.0 + 32; break;
            case "kelvin": case "k":            r = c + 273.15; break;
            default:                            return false;
        }
        return true;
    }

    /// <summary>
    /// Maps any accepted spelling to its standard symbol; other units pass through unchanged.
    /// </summary>
    private static string TemperatureLabel(string unit) => unit switch
    {
        "°c" or "celsius" or "c" => "°C",
        "°f" or "fahrenheit" or "f" => "°F",
        "kelvin" or "k" => "K",
        _ => unit,
    };

    /// <summary>
    /// Whole values below 1e12 get digit grouping, e.g. "1 gb to b" is "1,073,741,824 b". Other
    /// values are shown to six significant digits.
    /// </summary>
    private static string FormatNum(double v)
    {
        if (v == Math.Floor(v) && Math.Abs(v) < 1e12)
            return ((long)v).ToString("N0", CultureInfo.CurrentCulture);
        return v.ToString("G6", CultureInfo.InvariantCulture);
    }
}
