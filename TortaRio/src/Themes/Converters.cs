/*
 * Value converters for WPF bindings that turn counts, strings, hex colours, clipboard entries and
 * list containers into Visibility values, brushes, colours, images or number labels. Each class is
 * independent and keeps no per-call state; only SymbolToBackgroundConverter holds static, frozen
 * brushes shared by all its instances. Most ConvertBack methods throw, so those converters only
 * support one-way bindings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace TortaRio.Themes;

public class CountToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed int above zero shows the target; 0, negatives, null and other numeric types
    /// such as long all give Collapsed.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is int i && i > 0 ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => throw new NotImplementedException();
}

/// <summary>
/// 결과 항목의 Symbol(Segoe MDL2 glyph code point)에 매핑되는 배경 브러시를 제공한다.
/// 매핑 없는 glyph 는 DefaultBrush 로 폴백된다.
/// 미인식 glyph 를 명시하려면 SymbolColors 사전에 항목을 추가한다.
/// </summary>
public class SymbolToBackgroundConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Lookup is an exact, case-sensitive key match, so a null, non-string or unmapped glyph
        // falls through to DefaultBrush.
        if (value is string s && SymbolColors.TryGetValue(s, out var brush)) return brush;
        return DefaultBrush;
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => throw new NotImplementedException();

    private static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, so the single static instance can be shared by every
        // bound element and used from any thread.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Built once per type; the collection initializer calls Add, so a duplicated key would throw
    /// during type initialisation.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> SymbolColors = new()
    {
        { "\uE774", Brush("#0078D4") },
        { "\uE8B7", Brush("#107C10") },
        { "\uE756", Brush("#1B1B1B") },
        { "\uE77F", Brush("#8764B8") },
        { "\uE8A1", Brush("#C50F1F") },
        { "\uE82D", Brush("#0099BC") },
        { "\uECCA", Brush("#C239B3") },
        { "\uECAA", Brush("#4B5EFC") },
        { "\uE8A5", Brush("#605E5C") },
        { "\uE74E", Brush("#107C10") },
        { "\uE74D", Brush("#C50F1F") },
        { "\uE8AC", Brush("#CA5010") },
        { "\uE72C", Brush("#0078D4") },
        { "\uE946", Brush("#4B5EFC") },
        { "\uE7BA", Brush("#CA5010") },
        { "\uEA39", Brush("#C50F1F") },
    };

    private static readonly SolidColorBrush DefaultBrush = Brush("#4B5EFC");
}

/// <summary>
/// 문자열 값이 파라미터와 일치하는지 확인하는 컨버터.
/// </summary>
public class StringEqualConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is string s && p is string ps && s == ps;
    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => v is bool b && b ? p : Binding.DoNothing;
}

/// <summary>
/// HEX 색상 문자열(#RRGGBB) → Color 변환.
/// </summary>
public class HexToColorConverter : IValueConverter
{
    /// <summary>
    /// Shared stateless instance for use from code without declaring a resource.
    /// </summary>
    public static readonly HexToColorConverter Instance = new();

    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        if (value is string hex)
        {
            // ConvertFromString also accepts named colours and #AARRGGBB, not just #RRGGBB; any
            // parse failure is caught.
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch { /* 파싱 실패 시 투명으로 폴백 */ }
        }
        return Colors.Transparent;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => throw new NotImplementedException();
}

/// <summary>
/// null 또는 빈 문자열이면 Collapsed, 값이 있으면 Visible 반환.
/// </summary>
public class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is string s && !string.IsNullOrEmpty(s) ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => throw new NotImplementedException();
}

/// <summary>
/// ClipboardEntry → 이미지 BitmapSource 변환. 텍스트 항목은 null 반환.
/// </summary>
public class ClipboardThumbnailConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is TortaRio.Services.ClipboardEntry { Image: not null } entry ? entry.Image : null!;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}

/// <summary>
/// ClipboardEntry → 이미지 있음 여부 Visibility 변환.
/// </summary>
public class ClipboardHasImageConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is TortaRio.Services.ClipboardEntry { Image: not null }
            ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}

/// <summary>
/// 서브타이틀 문자열에 ⚠ 포함 시 Visible, 아니면 Collapsed 반환.
/// </summary>
public class WarningSubtitleColorConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is string s && s.Contains('⚠') ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}

/// <summary>
/// ListViewItem 인덱스를 숫자 문자열(1~9)로 변환. 10번째 항목부터는 빈 문자열.
/// </summary>
public class IndexToNumberConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // The binding must supply the container itself, not the data item, or the result is always
        // empty.
        if (value is ListViewItem item)
        {
            var itemsControl = ItemsControl.ItemsControlFromItemContainer(item);
            if (itemsControl != null)
            {
                // IndexFromContainer returns -1 for an unknown container; index 0 becomes "1" and
                // index 8 becomes "9", while 9 and above give "".
                int idx = itemsControl.ItemContainerGenerator.IndexFromContainer(item);
                if (idx >= 0 && idx < 9) return $"{idx + 1}";
            }
        }
        return "";
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}
