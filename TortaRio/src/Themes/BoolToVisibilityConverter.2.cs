/*
 * Maps bound booleans to WPF Visibility for XAML. Only a boxed true counts as true, so null or
 * non-bool values collapse the element, or show it in the inverse converter. Converting back
 * treats Hidden like Collapsed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TortaRio.Themes;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => v is Visibility.Visible;
}

public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => v is not Visibility.Visible;
}
