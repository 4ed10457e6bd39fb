/*
 * Three WPF value converters. The first maps a symbol string to a shared, frozen brush from a
 * fixed table and falls back to a default brush. The second compares a string with the converter
 * parameter and can write that parameter back. The third parses a color string and returns
 * Transparent when parsing fails.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace TortaRio.Themes;

/// <summary>심볼 문자열 → Brush 변환기. 우클릭 메뉴 등 정적 심볼에 색상 적용.</summary>
public class SymbolToBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Keys must match exactly, and several symbols share one color. Any symbol not in the table,
    /// and any non-string value, gets DefaultBrush.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> SymbolColors = new()
    {
        ["\uE774"] = Brush("#0078D4"),
        ["\uE8B7"] = Brush("#107C10"),
        ["\uE756"] = Brush("#1B1B1B"),
        ["\uE77F"] = Brush("#8764B8"),
        ["\uE8A1"] = Brush("#C50F1F"),
        ["\uE82D"] = Brush("#0099BC"),
        ["\uECCA"] = Brush("#C239B3"),
        ["\uECAA"] = Brush("#4B5EFC"),
        ["\uE8A5"] = Brush("#605E5C"),
        ["\uE74E"] = Brush("#107C10"),
        ["\uE74D"] = Brush("#C50F1F"),
        ["\uE8AC"] = Brush("#CA5010"),
        ["\uE72C"] = Brush("#0078D4"),
        ["\uE946"] = Brush("#4B5EFC"),
        ["\uE7BA"] = Brush("#CA5010"),
        ["\uEA39"] = Brush("#C50F1F"),
    };

    private static readonly SolidColorBrush DefaultBrush = Brush("#4B5EFC");

    public object Convert(object value, Type t, object? p, CultureInfo c)
    {
        var sym = value as string;
        if (sym != null && SymbolColors.TryGetValue(sym, out var brush))
            return brush;
        return DefaultBrush;
    }

    public object ConvertBack(object v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();

    /// <summary>
    /// Freezing makes each brush immutable, so one static instance can be shared by every binding,
    /// including bindings on other threads.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        var color = (Color)ColorConverter.ConvertFromString(hex);
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

/// <summary>값이 ConverterParameter 문자열과 같으면 true 반환.</summary>
public class StringEqualConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
        => value is string v && p is string ps && v == ps;

    /// <summary>
    /// Only true writes the parameter back as the source value. False or a non-bool returns
    /// Binding.DoNothing, so unchecking leaves the source unchanged.
    /// </summary>
    public object ConvertBack(object v, Type t, object? p, CultureInfo c)
        => v is bool b && b ? p! : Binding.DoNothing;
}

/// <summary>16진 색상 문자열을 Color로 변환. 실패 시 Transparent.</summary>
public class HexToColorConverter : IValueConverter
{
    public static readonly HexToColorConverter Instance = new();

    public object Convert(object value, Type t, object? p, CultureInfo c)
    {
        // A parse exception is swallowed on purpose, so bad input, null and non-strings all end in
        // Transparent.
        if (value is string hex)
            try { return (Color)ColorConverter.ConvertFromString(hex); } catch { }
        return Colors.Transparent;
    }

    public object ConvertBack(object v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}
