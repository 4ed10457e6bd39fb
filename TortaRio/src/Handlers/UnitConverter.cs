/*
 * Converts text of the form "number unit in|to unit" into a formatted string for the calculator
 * handler. TryConvert parses the text with one regex and tries temperature first, because its
 * scales need offsets. It then looks for a multiplicative table that holds both units and converts
 * through that table's base unit. When nothing matches it returns false, leaving result null, so
 * the caller can move on to other parsers.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 단위 변환기: "100km in miles", "72°F to °C", "100kg to lb", "1024 MB to GB"
/// </summary>
internal static class UnitConverter
{
    // 단위 쌍: from in to to  (to = inches, from = yards 등)
    private static readonly Regex Pattern = new(
        @"^(-?\d+(?:\.\d+)?)\s*([a-z°/²³µ][a-z0-9°/²³µ]*)\s+(?:in|to)\s+([a-z°/²³µ][a-z0-9°/²³µ]*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 기본 단위 → 기준단위 배수 테이블 (각 카테고리별)
    private static readonly Dictionary<string, double> _length = new()
    {
        ["km"] = 1000.0, ["m"] = 1.0, ["cm"] = 0.01, ["mm"] = 0.001,
        ["mi"] = 1609.344, ["mile"] = 1609.344, ["miles"] = 1609.344,
        ["ft"] = 0.3048, ["feet"] = 0.3048, ["foot"] = 0.3048,
        ["in"] = 0.0254, ["inch"] = 0.0254, ["inches"] = 0.0254,
        ["yd"] = 0.9144, ["yard"] = 0.9144, ["yards"] = 0.9144,
        ["nm"] = 1e-9,
    };
    private static readonly Dictionary<string, double> _weight = new()
    {
        ["t"] = 1000.0, ["ton"] = 1000.0, ["tonnes"] = 1000.0,
        ["kg"] = 1.0, ["g"] = 0.001, ["mg"] = 1e-6,
        ["lb"] = 0.453592, ["lbs"] = 0.453592, ["pound"] = 0.453592, ["pounds"] = 0.453592,
        ["oz"] = 0.0283495, ["ounce"] = 0.0283495, ["ounces"] = 0.0283495,
    };
    private static readonly Dictionary<string, double> _speed = new()
    {
        ["m/s"] = 1.0, ["mps"] = 1.0,
        ["km/h"] = 0.2777777777777778, ["kmh"] = 0.2777777777777778, ["kph"] = 0.2777777777777778,
        ["mph"] = 0.44704, ["kn"] = 0.514444, ["knot"] = 0.514444, ["knots"] = 0.514444,
    };
    private static readonly Dictionary<string, double> _data = new()
    {
        ["b"] = 1.0, ["byte"] = 1.0, ["bytes"] = 1.0,
        ["kb"] = 1024.0, ["kib"] = 1024.0,
        ["mb"] = 1048576.0, ["mib"] = 1048576.0,
        ["gb"] = 1073741824.0, ["gib"] = 1073741824.0,
        ["tb"] = 1099511627776.0, ["tib"] = 1099511627776.0,
        ["pb"] = 1125899906842624.0,
    };
    private static readonly Dictionary<string, double> _area = new()
    {
        ["m²"] = 1.0, ["m2"] = 1.0, ["km²"] = 1e6, ["km2"] = 1e6,
        ["cm²"] = 1e-4, ["cm2"] = 1e-4, ["ha"] = 10000.0,
        ["acre"] = 4046.86, ["acres"] = 4046.86,
        ["ft²"] = 0.092903, ["ft2"] = 0.092903,
    };

    // 온도는 별도 처리
    private static readonly List<Dictionary<string, double>> _tables = new()
    {
        _length, _weight, _speed, _data, _area,
    };

    public static bool TryConvert(string input, out string result)
    {
        result = null!;
        // The pattern accepts an optional minus sign and decimals, but no exponent or leading dot.
        // Units may contain letters, °, /, ², ³ or µ. "100km in miles" yields 100, km and miles,
        // while "1e3 m to km" fails and returns false.
        var m = Pattern.Match(input.Trim());
        if (!m.Success) return false;

        if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            return false;

        // Units are lower-cased after matching, and the lower-cased target unit becomes the output
        // label. "1024 MB to GB" therefore prints "1 gb".
        var from = m.Groups[2].Value.ToLowerInvariant();
        var to   = m.Groups[3].Value.ToLowerInvariant();

        // 온도 변환 우선
        if (TryConvertTemperature(value, from, to, out var temp))
        {
            result = $"{FormatNum(temp)} {TemperatureLabel(to)}";
            return true;
        }

        // 각 단위 테이블에서 검색
        foreach (var table in _tables)
        {
            // Both units must sit in the same table, so km to kg matches none and returns false.
            // Tables are tried in _tables order, and the first that holds both units wins. For
            // example, 100 km in miles is 100 × 1000 / 1609.344 ≈ 62.1371, printed "62.1371
            // miles".
            if (table.TryGetValue(from, out var fromFactor) && table.TryGetValue(to, out var toFactor))
            {
                double converted = value * fromFactor / toFactor;
                result = $"{FormatNum(converted)} {to}";
                return true;
            }
        }

        return false;
    }

    private static bool TryConvertTemperature(double v, string from, string to, out double r)
    {
        r = 0;
        // 먼저 섭씨로 정규화
        double celsius = from switch
        {
            "c" or "°c" or "celsius" => v,
            "f" or "°f" or "fahrenheit" => (v - 32) * 5.0 / 9.0,
            "k" or "kelvin" => v - 273.15,
            _ => double.NaN,
        };
        // Celsius is the pivot. An unknown source unit stops here, while an unknown target gives
        // NaN and false, so TryConvert goes on to the tables. For example, 72 f to c is (72 − 32)
        // × 5 / 9 ≈ 22.2222, labelled °C.
        if (double.IsNaN(celsius)) return false;

        r = to switch
        {
            "c" or "°c" or "celsius" => celsius,
            "f" or "°f" or "fahrenheit" => celsius * 9.0 / 5.0 + 32,
            "k" or "kelvin" => celsius + 273.15,
            _ => double.NaN,
        };
        return !double.IsNaN(r);
    }

    private static string TemperatureLabel(string unit) => unit switch
    {
        "c" or "°c" or "celsius" => "°C",
        "f" or "°f" or "fahrenheit" => "°F",
        "k" or "kelvin" => "K",
        _ => unit,
    };

    /// <summary>
    /// Whole values under 1e12 in magnitude use N0 in the current culture, which adds group
    /// separators such as 1,000,000 under en-US. Other values use invariant G6, six significant
    /// digits, so 62.137119 becomes 62.1371.
    /// </summary>
    private static string FormatNum(double v) =>
        v == Math.Floor(v) && Math.Abs(v) < 1e12
            ? ((long)v).ToString("N0", CultureInfo.CurrentCulture)
            : v.ToString("G6", CultureInfo.InvariantCulture);
}
