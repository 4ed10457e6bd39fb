/*
 * Converters for list templates that decide visibility and display text. Empty strings and
 * clipboard entries without an image collapse their element, and a subtitle containing the warning
 * sign shows a marker. A list item's container position becomes a shortcut digit. Every converter
 * here is one-way, and ConvertBack throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using TortaRio.Models;

namespace TortaRio.Themes;

/// <summary>null 또는 빈 문자열이면 Collapsed, 아니면 Visible.</summary>
public class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
        => value is string s && !string.IsNullOrEmpty(s) ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>ClipboardEntry에서 이미지가 있으면 ImageSource 반환.</summary>
public class ClipboardThumbnailConverter : IValueConverter
{
    /// <summary>
    /// Returns the entry's own image, or null for anything else, so the bound image stays empty. It
    /// uses the same test that ClipboardHasImageConverter uses for visibility.
    /// </summary>
    public object? Convert(object value, Type t, object? p, CultureInfo c)
    {
        if (value is ClipboardEntry entry && entry.Image is not null)
            return entry.Image;
        return null;
    }
    public object ConvertBack(object v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>ClipboardEntry에 이미지가 있으면 Visible, 아니면 Collapsed.</summary>
public class ClipboardHasImageConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
        => value is ClipboardEntry entry && entry.Image is not null ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// 부제목 텍스트에 경고(⚠) 문자가 포함되면 Visible.
/// </summary>
public class WarningSubtitleColorConverter : IValueConverter
{
    /// <summary>
    /// Returns a Visibility rather than a brush. The exact ⚠ character anywhere in the string is
    /// enough.
    /// </summary>
    public object Convert(object value, Type t, object? p, CultureInfo c)
    {
        if (value is string subtitle && subtitle.Contains('⚠'))
            return Visibility.Visible;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// ListViewItem의 인덱스를 1기반 숫자 문자열로 반환 ("1" ~ "9").
/// 범위 밖이면 빈 문자열.
/// </summary>
public class IndexToNumberConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
    {
        if (value is System.Windows.Controls.ListViewItem item)
        {
            var itemsControl = System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(item);
            if (itemsControl != null)
            {
                // IndexFromContainer gives -1 when the item is not a container of this control.
                // Only indexes 0 to 8 produce text, so index 0 shows "1" and index 9 onward shows
                // an empty string.
                int idx = itemsControl.ItemContainerGenerator.IndexFromContainer(item);
                return idx >= 0 && idx < 9 ? (idx + 1).ToString() : "";
            }
        }
        return "";
    }

    public object ConvertBack(object v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}
