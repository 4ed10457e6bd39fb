/*
 * Turns a color string such as "#3B82F6" into a SolidColorBrush for WPF bindings. A null, empty,
 * non-string or unparseable value falls back to a fixed gray brush, and converting back is not
 * supported.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
namespace TortaRio.Themes;

public class HexToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string hex && !string.IsNullOrEmpty(hex))
        {
            try
            {
                var brush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
                // Freezing makes the brush read-only, so it can be shared across threads.
                brush.Freeze();
                return brush;
            }
            catch { }
        }
        // 기본값: Gray 500
        return new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128));
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => throw new NotSupportedException();
}
