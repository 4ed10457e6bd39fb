/*
 * Value converters for WPF bindings turn a bool or an int count into Visibility. They use
 * Collapsed rather than Hidden, so a hidden element takes no layout space.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TortaRio.Themes;

/// <summary>
/// bool 값을 WPF Visibility로 변환합니다.
/// true → Visible, false → Collapsed.
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Anything other than a boxed true, including null, gives Collapsed.
    /// </summary>
    public object Convert(object value, Type t, object? p, CultureInfo c)
        => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Only Visible converts back to true; Hidden and Collapsed both give false.
    /// </summary>
    public object ConvertBack(object v, Type t, object? p, CultureInfo c)
        => v is Visibility vis && vis == Visibility.Visible;
}

/// <summary>
/// bool 값을 WPF Visibility로 반전 변환합니다.
/// true → Collapsed, false → Visible.
/// </summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Mirrors the forward inversion: Visible converts back to false, and anything else to true.
    /// </summary>
    public object ConvertBack(object v, Type t, object? p, CultureInfo c)
        => !(v is Visibility vis && vis == Visibility.Visible);
}

/// <summary>
/// 컬렉션 개수(int)를 Visibility로 변환합니다.
/// 개수 > 0 → Visible, 0 또는 이하 → Collapsed.
/// </summary>
public class CountToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed int counts; null, long or other numeric types give Collapsed.
    /// </summary>
    public object Convert(object value, Type t, object? p, CultureInfo c)
        => value is int n && n > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Works for one-way bindings only; any attempt to convert back throws.
    /// </summary>
    public object ConvertBack(object v, Type t, object? p, CultureInfo c)
        => throw new NotSupportedException();
}
